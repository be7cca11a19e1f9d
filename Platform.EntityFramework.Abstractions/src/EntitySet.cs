/*
 * A hash set of concrete entities that can also be used as an ICollection of an interface they
 * implement. Storage stays typed as TEntity, and the interface members convert each item with an
 * as-cast.
 */
using System.Collections;

namespace Platform.EntityFramework;

public class EntitySet<TEntity, TInterface> : HashSet<TEntity>, ICollection<TInterface>
    where TEntity : class, TInterface
{
    public EntitySet()
    {
    }

    public EntitySet(IEnumerable<TEntity> source) : base(source)
    {
    }

    /// <summary>
    /// Cast throws InvalidCastException while the set is being filled if any source item is not a
    /// TEntity.
    /// </summary>
    public EntitySet(IEnumerable<TInterface> source) : base(source.Cast<TEntity>())
    {
    }

    public bool IsReadOnly => false;

    public void Add(TInterface item)
    {
        // An item that is not a TEntity becomes null through the as-cast, and HashSet accepts
        // null.
        base.Add(item as TEntity);
    }

    public bool Contains(TInterface item)
    {
        return base.Contains(item as TEntity);
    }

    public void CopyTo(TInterface[] array, int arrayIndex)
    {
        // The set's items are written into a TEntity copy of the caller's array at arrayIndex, and
        // then those Count items are copied back.
        var entities = array.Cast<TEntity>().ToArray();
        base.CopyTo(entities, arrayIndex);
        Array.Copy(entities, arrayIndex, array, arrayIndex, Count);
    }

    public bool Remove(TInterface item)
    {
        return base.Remove(item as TEntity);
    }

    IEnumerator<TInterface> IEnumerable<TInterface>.GetEnumerator()
    {
        return ((IEnumerable<TEntity>)this).GetEnumerator();
    }
}
