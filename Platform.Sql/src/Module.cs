/*
 * Declares the library's partial Module class with an empty public constructor.
 */
using Platform.DependencyInjection;

namespace Platform.Sql;

[GenerateRegistrations(false)]
public partial class Module
{
    public Module()
    {
    }
}
