/*
 * A password generator contract that adds a parameterless Generate method returning a string.
 */
using Platform.Services;

namespace Platform.Asp
{
	public interface IIdentityPasswordGenerator : IPasswordGenerator
	{
        string Generate ();
    }
}
