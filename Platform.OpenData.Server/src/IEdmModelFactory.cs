/*
 * Contract for one publishable OData model: a name, display order, route, model version, the built
 * EDM model, and a map of string-keyed feature versions.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Microsoft.OpenApi.Models;

namespace Platform.OpenData.Server
{
    public interface IEdmModelFactory
    {
        string Name { get; }
        int DisplayOrder { get; }

        string Route { get; }
        /// <summary>
        /// 模型版本,它和API版本似是而非
        /// </summary>
        Version Version { get; }

        IEdmModel Model { get; }

        IDictionary<string, Version> Features { get; }
    }
}
