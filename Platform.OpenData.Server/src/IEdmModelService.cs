using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;

namespace Platform.OpenData.Server
{
    /// <summary>
    /// Interface for a model service that defines the metadata and structure for Entity Data Models (EDM) in the system.
    /// </summary>
    public interface IEdmModelService
    {
        /// <summary>
        /// Gets the name of the model.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the display order of the model.
        /// </summary>
        int DisplayOrder { get; }

        /// <summary>
        /// Gets the route to identify the model.
        /// </summary>
        string Route { get; }

        /// <summary>
        /// Gets the version of the model.
        /// </summary>
        Version Version { get; }

        /// <summary>
        /// Gets the EDM model instance.
        /// </summary>
        IEdmModel Model { get; }

        /// <summary>
        /// Gets the features associated with the model, keyed by feature name.
        /// </summary>
        IDictionary<string, Version> Features { get; }
    }
}
