/*
 * Marks a class for DbContextRegistration. It can be repeated and is inherited by subclasses.
 */
using System;

namespace Platform.EntityFramework
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class DbContextRegistrationAttribute : Attribute
	{
		/// <summary>
		/// By default the context gets a factory, no name and the generic configurer.
		/// </summary>
		public DbContextRegistrationAttribute(bool transient = true, string name = null, Type factory = null)
		{
			Name = name;
			Transient = transient;
			Factory = factory;
		}

		public string Name { get; }
		public bool Transient { get; }
		public Type Factory { get; }
	}
}
