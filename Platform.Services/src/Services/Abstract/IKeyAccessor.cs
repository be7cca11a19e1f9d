/*
 * Declares key extraction from a value, contravariant in the value and covariant in the key.
 */
namespace Platform.Services.Abstract;

public interface IKeyAccessor<in TValue,out TKey>
{
    TKey GetKey(TValue value);
}
