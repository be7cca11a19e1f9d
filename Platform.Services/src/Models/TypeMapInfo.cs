/*
 * A positional record holding a name, a type and a base-class type, compared by value.
 */
namespace Platform.Models;

public record TypeMapInfo(string Name, Type Type, Type BaseClass);
