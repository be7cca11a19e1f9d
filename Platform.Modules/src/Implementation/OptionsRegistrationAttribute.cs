/*
 * Marks a class to be bound to configuration, optionally at a named section, by
 * ConfigureAllOptions.
 */
using System;

namespace Platform.Modules.Implementation;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public class OptionsRegistrationAttribute : Attribute
{
    public OptionsRegistrationAttribute(string section = null)
    {
        Section = section;
    }

    public string Section { get; private set; }
}
