/*
 * Describes a versioned, routed server EDM model and a hook registering its services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using System;

namespace Platform.Edm;

public interface IEdmServerModelService
{
    string Name { get; }

    string Route { get; }

    Version Version { get; }

    IEdmModel Model { get; }

    Action<IServiceCollection> ConfigureServices { get; }

    /// <summary>
    /// Implementers that don't override this get zero.
    /// </summary>
    int DisplayOrder => 0;
}
