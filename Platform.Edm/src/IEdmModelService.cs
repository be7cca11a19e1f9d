/*
 * Declares a contract that supplies an OData EDM model with its name, route, version, service
 * registration callback, and two-way mappings between EDM entity types and CLR types.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;

namespace Platform.Edm
{
    public interface IEdmModelService
    {
        string Name { get; }

        string Route { get; }

        Version Version { get; }

        Action<IServiceCollection> ConfigureServices { get; }

        IEdmModel Model { get; }

        Func<IEdmEntityType, Type> ResolveEntityType { get; }

        Func<Type, IEdmEntityType> ResolveClrType { get; }

        /// <summary>
        /// Default interface member: implementers that don't override it get 0, and it can only be
        /// read through an IEdmModelService reference.
        /// </summary>
        public int DisplayOrder => 0;
    }
}
