/*
 * Exposes a versioned, routed EDM model with delegates mapping EDM entity types to CLR types and
 * back.
 */
using Microsoft.OData.Edm;
using System;

namespace Platform.Edm;

public interface IEdmClientModelService
{
    string Name { get; }

    string Route { get; }

    Version Version { get; }

    IEdmModel Model { get; }

    Func<IEdmEntityType, Type> ResolveEntityType { get; }

    Func<Type, IEdmEntityType> ResolveClrType { get; }
}
