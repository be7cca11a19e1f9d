/*
 * Pairs a discriminator name with a derived type and its base class.
 */
namespace Platform.DependencyInjection;

public record TypeMapInfo(string Name, Type Type, Type BaseClass);
