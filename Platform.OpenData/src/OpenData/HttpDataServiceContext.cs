/*
 * Base for generated OData clients that sends every request through a named HttpClient and
 * resolves types against a fixed EDM model. Each constructor calls Initialize, which looks up or
 * creates the model and client for the concrete subclass under a static lock. It then wires name
 * and type resolution, JSON format with the cached model, the base address, and a pipeline hook
 * that wraps each request in HttpClientRequestMessage. Subclasses supply the model, usually
 * through the Load helpers, and the namespace used for name mapping.
 */
using Microsoft.OData.Client;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Platform.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace Platform.OpenData
{
    /// <summary>
    /// Base for generated OData clients; one instance per resolution, but the model and HttpClient
    /// are cached and shared per concrete subclass.
    /// </summary>
    [Transient]
    public abstract class HttpDataServiceContext : DataServiceContext
    {
        public HttpDataServiceContext(IHttpClientFactory httpClientFactory)
        {
            Initialize(httpClientFactory);
        }

        public HttpDataServiceContext(IHttpClientFactory httpClientFactory, Uri uri, ODataProtocolVersion version = ODataProtocolVersion.V4) : base(uri, version)
        {
            Initialize(httpClientFactory);
        }

        private void Initialize(IHttpClientFactory httpClientFactory)
        {
            // The model and client are cached per concrete subclass, so the first context built of
            // a type fixes them for all later ones of that same type.
            lock (Lock)
            {
                if (!EdmModels.TryGetValue(this.GetType(), out EdmModel))
                {
                    // GetEdmModel runs inside the base constructor, before the subclass
                    // constructor body, so it must not depend on state that constructor sets.
                    EdmModel = GetEdmModel();
                    EdmModels[this.GetType()] = EdmModel;
                }

                if (!HttpClients.TryGetValue(this.GetType(), out HttpClient))
                {
                    // The client is created under the subclass's short type name, so the factory's
                    // configuration for that name supplies its BaseAddress and handlers.
                    HttpClient = httpClientFactory.CreateClient(this.GetType().Name);
                    HttpClients[this.GetType()] = HttpClient;
                }
            }

            ResolveName = ResolveNameFromType;
            ResolveType = ResolveTypeFromName;

            Format.LoadServiceModel = () => EdmModel;
            Format.UseJson();

            // Requests resolve against the named client's BaseAddress, which replaces any uri
            // passed to the second constructor.
            BaseUri = HttpClient.BaseAddress;

            Configurations.RequestPipeline.OnMessageCreating = OnMessageCreating;
        }
        private static readonly Dictionary<Type, IEdmModel> EdmModels = new Dictionary<Type, IEdmModel>();
        private static readonly Dictionary<Type, HttpClient> HttpClients = new Dictionary<Type, HttpClient>();
        private IEdmModel EdmModel;
        private HttpClient HttpClient;

        protected IEdmModel LoadEdmFromResource(string filename)
        {
            // GetCallingAssembly returns the assembly of the method calling this one, so a
            // subclass in its own assembly finds its own embedded resources.
            var assembly = Assembly.GetCallingAssembly();

            // Resources are matched by suffix and the first hit wins. If none matches, the name is
            // null and GetManifestResourceStream throws ArgumentNullException.
            var manifestResourceName = assembly.GetManifestResourceNames().FirstOrDefault(str => str.EndsWith(filename));

            return LoadEdmFromStream(assembly.GetManifestResourceStream(manifestResourceName));
        }

        protected IEdmModel LoadEdmFromString(String edm)
        {
            return LoadEdmFromStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(edm)));
        }

        protected IEdmModel LoadEdmFromStream(Stream stream)
        {
            using (var reader = XmlReader.Create(new StreamReader(stream)))
            {
                // Passing false makes unexpected elements errors. All errors are joined with "; "
                // into a single InvalidOperationException message.
                if (!CsdlReader.TryParse(reader, false, out IEdmModel model, out var errors))
                {
                    throw new InvalidOperationException(string.Join("; ", errors.Select(e => e.ToString())));
                }
                return model;
            }
        }

        protected abstract IEdmModel GetEdmModel();

        protected virtual DataServiceClientRequestMessage OnMessageCreating(DataServiceClientRequestMessageArgs args)
        {
            return new HttpClientRequestMessage(HttpClient, args);
        }

        protected abstract String Namespace { get; }

        protected virtual Type ResolveTypeFromName(String typeName)
        {
            return DefaultResolveType(typeName, Namespace, Namespace);
        }

        /// <summary>
        /// With Namespace Shop, a type Shop.Order marked with OriginalName "order" maps to
        /// Shop.order; without the attribute it maps to Shop.Order.
        /// </summary>
        protected virtual String ResolveNameFromType(Type clientType)
        {
            OriginalNameAttribute originalNameAttribute = clientType.GetCustomAttribute<OriginalNameAttribute>();
            if (clientType.Namespace.Equals(Namespace, StringComparison.Ordinal))
            {
                return Namespace + "." + (originalNameAttribute?.OriginalName ?? clientType.Name);
            }

            return clientType.Namespace + "." + (originalNameAttribute?.OriginalName ?? clientType.Name);
        }

        /// <summary>
        /// This single lock is shared by all subclasses and guards both static dictionaries.
        /// </summary>
        private static object Lock = new object();
    }
}
