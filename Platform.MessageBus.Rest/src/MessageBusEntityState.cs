/*
 * Three change states; Added is 0, so it is the enum's default value.
 */
namespace Platform.MessageBus.Rest {
#pragma warning disable CA1027

    public enum MessageBusEntityState {
        Added,
        Modified,
        Deleted
    }
}
