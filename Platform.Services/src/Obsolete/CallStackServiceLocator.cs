using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;

namespace Platform.Obsolete
{
    [Obsolete("Use Hosting")]
    public class CallStackServiceLocator
    {

        #region Properties

        /// <summary>
        /// Should be set in startup, this is the root level service provider that all requests can be based on. 
        /// </summary>
        public static IServiceProvider ServiceProvider
        {
            get { return _ServiceProvider.Value; }
            set { _ServiceProvider.Value = value; }
        }

        /// <summary>
        /// Each async flow sees the value set in it or in its caller, so a provider set inside a
        /// child task does not reach the parent flow.
        /// </summary>
        private static AsyncLocal<IServiceProvider> _ServiceProvider { get; set; } = new AsyncLocal<IServiceProvider>();


        /// <summary>
        /// Creates a scope based on the service provider, ability to push/pop services and resolve dependencies
        /// in the service provider
        /// </summary>
        public static IServiceScope ServiceScope
        {
            get { return _ServiceScope.Value; }
            set { _ServiceScope.Value = value; }
        }

        private static AsyncLocal<IServiceScope> _ServiceScope { get; set; } = new AsyncLocal<IServiceScope>();

        #endregion
        #region Methods

        /// <summary>
        /// The new scope is stored only for the current async flow and is also returned, so the
        /// caller owns its disposal. This throws if ServiceProvider was never set in this flow.
        /// </summary>
        public static IServiceScope CreateScope()
        {
            var _Scope = ServiceProvider.CreateScope();
            ServiceScope = _Scope;
            return _Scope;
        }

        #endregion

    }
}
