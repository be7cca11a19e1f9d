/*
 * Keeps a service provider and a current scope per async call flow, so values set here reach
 * awaited code started afterwards; CreateScope needs ServiceProvider set first.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
namespace Platform.Services {
    public class CallStackServiceLocator {
        public static IServiceProvider ServiceProvider { get => _ServiceProvider.Value; set => _ServiceProvider.Value = value; }
        static AsyncLocal<IServiceProvider> _ServiceProvider { get; set; } = new AsyncLocal<IServiceProvider>();
        public static IServiceScope ServiceScope { get => _ServiceScope.Value; set => _ServiceScope.Value = value; }
        static AsyncLocal<IServiceScope> _ServiceScope { get; set; } = new AsyncLocal<IServiceScope>();
        public static IServiceScope CreateScope() {
            IServiceScope scope = ServiceProvider.CreateScope();
            // Replaces any earlier scope in this flow without disposing it; the caller owns the
            // returned scope.
            ServiceScope = scope;
            return scope;
        }
    }
}
