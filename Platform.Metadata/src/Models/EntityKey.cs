/*
 * Composite key value made of an ordered array of objects, compared element by element with
 * SequenceEqual, so it can serve as a dictionary or set key. An empty array counts as a null key.
 */
namespace Platform.Metadata.Models;

public sealed class EntityKey
{
    public EntityKey( params object[] values )
    {
        // The params array is kept as given, not copied.
        Values = values;
    }

    public EntityKey( IEnumerable<object> values )
    {
        Values = values.ToArray();
    }

    public bool IsNull()
    {
        return Values.Length == 0;
    }

    public bool IsSet()
    {
        if (Values.Length == 0) return false;
        return Values.Any(v => !v.IsNullOrDefault());
    }

    public object[] Values { get; init; }

    public object this[int index] => Values[index];

    public override int GetHashCode()
    {
        // XOR of the element hashes, with a fixed constant for nulls. Order is ignored and equal
        // pairs cancel, so [5, 5] hashes the same as [].
        return Values.Select(v => v?.GetHashCode() ?? 0x55AA55AA).Aggregate(0, (a, b) => a ^ b);
    }

    public bool Equals( EntityKey? obj )
    {

        if ( ReferenceEquals( obj, null ) )
        {
            return false;
        }

        if ( ReferenceEquals( obj, this ) )
        {
            return true;
        }

        return Values.SequenceEqual( obj.Values );
    }

    public override bool Equals( object? obj ) => Equals( obj as EntityKey );

    public static bool operator==( EntityKey? left, EntityKey? right )
    {
        if ( ReferenceEquals( left, right ) )
        {
            return true;
        }

        if ( ReferenceEquals( left, null ) )
        {
            return false;
        }

        if ( ReferenceEquals( right, null ) )
        {
            return false;
        }

        return left.Equals( right );
    }

    public static bool operator!=( EntityKey? left, EntityKey? right ) => !( left == right );

    public override string ToString()
    {
        return Values.ToString( ",", "[{0}]" );
    }
}
