/*
 * Declares an empty Module class in the Platform.Blazor namespace.
 */
namespace Platform.Blazor;

public class Module {

}
