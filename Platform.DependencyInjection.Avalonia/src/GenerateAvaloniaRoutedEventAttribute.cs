/*
 * Describes an Avalonia routed event on a class by name, event-args type and routing strategy; a
 * class may carry several.
 */
using System;
using Avalonia.Interactivity;

namespace Platform.DependencyInjection
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class GenerateAvaloniaRoutedEventAttribute<TEventArgsType> : Attribute
    {
        /// <summary>
        /// Name is stored as given, with no null or empty check; routing defaults to Direct.
        /// </summary>
        public GenerateAvaloniaRoutedEventAttribute(string name, RoutingStrategies routingStrategy = RoutingStrategies.Direct)
        {
            Name = name;
            RoutingStrategy = routingStrategy;
        }

        public string Name { get; }

        public RoutingStrategies RoutingStrategy { get; }
    }
}
