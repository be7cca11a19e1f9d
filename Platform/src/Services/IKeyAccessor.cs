/*
 * Extracts a key of type TKey from a value of type TValue.
 */
namespace Platform.Services
{
    public interface IKeyAccessor<TValue, TKey>
    {
        TKey GetKey(TValue value);
    }
}
