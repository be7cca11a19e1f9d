namespace Platform.ServerSentEvents.Models;

/// <summary>
/// Holds the state of an <see cref="IEntityWithTypeMapping"/>.
/// </summary>
public class ChangedEntityEvent
{
    /// <summary>
    /// Creates a new instance of an <see cref="ChangedEntityEvent"/> object.
    /// </summary>
    /// <param name="state"></param>
    /// <param name="entity"></param>
    public ChangedEntityEvent(EntityChangeState state, IEntityWithTypeMapping entity)
    {
        State = state;
        Entity = entity;
    }

    /// <summary>
    /// Gets the <see cref="EntityChangeState"/> of this object.
    /// </summary>
    public EntityChangeState State { get; }

    /// <summary>
    /// Gets the type of <see cref="IEntity"/> the change state is used for.
    /// </summary>
    public IEntityWithTypeMapping Entity { get; }
}

/// <summary>
/// Holds the state of an <see cref="IEntityWithTypeMapping"/>.
/// </summary>
public class ChangedEntityEvent<T> : ChangedEntityEvent
    where T : class, IEntityWithTypeMapping
{
    /// <summary>
    /// Creates a new instance of an <see cref="ChangedEntityEvent"/> object.
    /// </summary>
    /// <param name="state"></param>
    /// <param name="entity"></param>
    public ChangedEntityEvent(EntityChangeState state, T entity) : base(state, entity)
    {
    }

    /// <summary>
    /// Gets the type of <see cref="IEntity"/> the change state is used for.
    /// </summary>
    public new T Entity => (T) base
        .Entity;

    /// <summary>
    /// Creates a new instance of an <see cref="ChangedEntityEvent"/> object.
    /// </summary>
    /// <param name="state"></param>
    /// <param name="entity"></param>
    public static ChangedEntityEvent Create(EntityChangeState state, IEntityWithTypeMapping entity) => Activator.CreateInstance(
            typeof(ChangedEntityEvent<>)
                .MakeGenericType(entity.GetType()), state, entity)
        as ChangedEntityEvent;
}
