/*
 * Extends IPasswordGenerator with a parameterless Generate method that returns a string.
 */
using Platform.Services;

namespace Platform.Asp.Abstract
{
    public interface IIdentityPasswordGenerator : IPasswordGenerator
    {
        string Generate();
    }
}
