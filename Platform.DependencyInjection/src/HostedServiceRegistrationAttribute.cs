/*
 * Declares a marker attribute with no members, usable once per class and inherited by derived
 * classes.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Platform.DependencyInjection
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class HostedServiceRegistrationAttribute : Attribute
    {
    }
}
