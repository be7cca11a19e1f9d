using System;
using Platform;

namespace Platform.DependencyInjection
{
	/// <summary>
	/// Property accessibility
	/// </summary>
	[Flags()]
	public enum PropertyAccessibility
	{
		/// <summary>
		/// None
		/// </summary>
		None = 0,
		/// <summary>
		/// Private
		/// </summary>
		Private = Public | Protected,
		/// <summary>
		/// Public
		/// </summary>
		Public = 1,
		/// <summary>
		/// Protected
		/// </summary>
		Protected = (1 << 1),
		/// <summary>
		/// Static
		/// </summary>
		Static = (1 << 16),
		/// <summary>
		/// Internal
		/// </summary>
		Internal = (1 << 17),
		/// <summary>
		/// Virtual
		/// </summary>
		Virtual = (1 << 18),
	}

	/// <summary>
	/// Generate type map attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
	public class TypeMapAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.TypeMapAttribute"/> class
		/// </summary>
		public TypeMapAttribute()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.TypeMapAttribute"/> class
		/// </summary>
		public TypeMapAttribute(string format)
		{
			// Format is left null when the parameterless constructor is used.
			Format = format;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.TypeMapAttribute"/> class
		/// </summary>
		public TypeMapAttribute(string format, Type mapType)
		{
			Format = format;
			// MapType is only set here, so the other constructors leave it null.
			MapType = mapType;
		}

		/// <summary>
		/// Format
		/// </summary>
		public string Format
		{
			get;set;
		}

		/// <summary>
		/// Map type
		/// </summary>
		public Type MapType
		{
			get;set;
		}
	}

	/// <summary>
	/// Generate type map attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
	public class TypeMapAttribute<TMapType> : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.TypeMapAttribute"/> class
		/// </summary>
		public TypeMapAttribute()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.TypeMapAttribute"/> class
		/// </summary>
		public TypeMapAttribute(string format)
		{
			Format = format;
		}

		/// <summary>
		/// Format
		/// </summary>
		public string Format
		{
			get;set;
		}
	}

	/// <summary>
	/// Singleton service attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class SingletonAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.SingletonAttribute"/> class
		/// </summary>
		public SingletonAttribute(Type type = null)
		{
			// A null type is the default, so the attribute also works without a service type
			// argument.
			ServiceType = type;
		}

		/// <summary>
		/// Service type
		/// </summary>
		/// <value>The type of the service.</value>
		public Type ServiceType
		{
		    // Set only through the constructor, so it is fixed once the attribute is applied.
		    get; private set;
		}

		/// <summary>
		/// Skip registration: the reflection scan leaves the class out
		/// </summary>
		public bool SkipRegistration
		{
			get;set;
		}
	}

	/// <summary>
	/// Singleton service attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class SingletonAttribute<TServiceType> : SingletonAttribute where TServiceType : class
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.SingletonAttribute`1"/> class
		/// </summary>
		public SingletonAttribute() : base(typeof(TServiceType))
		{
		}
	}

	/// <summary>
	/// Scoped service attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class ScopedAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.ScopedAttribute"/> class
		/// </summary>
		public ScopedAttribute(Type type = null)
		{
			// A null type is the default, as with SingletonAttribute.
			ServiceType = type;
		}

		/// <summary>
		/// Service type
		/// </summary>
		/// <value>The type of the service.</value>
		public Type ServiceType
		{
		    get; private set;
		}

		/// <summary>
		/// Skip registration: the reflection scan leaves the class out
		/// </summary>
		public bool SkipRegistration
		{
			get;set;
		}
	}

	/// <summary>
	/// Scoped service attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class ScopedAttribute<TServiceType> : ScopedAttribute where TServiceType : class
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.ScopedAttribute`1"/> class
		/// </summary>
		public ScopedAttribute() : base(typeof(TServiceType))
		{
		}
	}

	/// <summary>
	/// Transient service attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class TransientAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.TransientAttribute"/> class
		/// </summary>
		public TransientAttribute(Type type = null)
		{
			// A null type is the default, as with SingletonAttribute.
			ServiceType = type;
		}

		/// <summary>
		/// Service type
		/// </summary>
		/// <value>The type of the service.</value>
		public Type ServiceType
		{
		    get; private set;
		}

		/// <summary>
		/// Skip registration: the reflection scan leaves the class out
		/// </summary>
		public bool SkipRegistration
		{
			get;set;
		}
	}

	/// <summary>
	/// Transient service attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class TransientAttribute<TServiceType> : TransientAttribute where TServiceType : class
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.TransientAttribute`1"/> class
		/// </summary>
		public TransientAttribute() : base(typeof(TServiceType))
		{
		}
	}

	/// <summary>
	/// Resolve attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class ResolveAttribute<TServiceType> : ResolveAttribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.ResolveAttribute`1"/> class
		/// </summary>
		public ResolveAttribute() => Type = typeof(TServiceType);
	}

	/// <summary>
	/// Resolve attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class ResolveAttribute : Attribute
	{
		/// <summary>
		/// Service type, null when the class is resolved as itself
		/// </summary>
		public Type? Type
		{
			get; protected set;
		}
	}

	/// <summary>
	/// Options registration attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class OptionsRegistrationAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.OptionsRegistrationAttribute"/> class
		/// </summary>
		public OptionsRegistrationAttribute(string section = null)
		{
			// Several registrations may share one class, since AllowMultiple is true; each can
			// name its own section, and a null section is the default.
			Section = section;
		}
		
		/// <summary>
		/// Section
		/// </summary>
		public string Section
		{
			get;private set;
		}
	}

	/// <summary>
	/// Http client registration attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class HttpClientRegistrationAttribute : Attribute
	{
		/// <summary>
		/// Service type the typed client is registered as
		/// </summary>
		public Type? ServiceAlias
		{
			get; protected set;
		}

		/// <summary>
		/// Registered IHttpMessageHandlerFactory that builds the primary handler
		/// </summary>
		public Type? MessageHandlerFactory
		{
			get; protected set;
		}
	}

	/// <summary>
	/// Http client registration attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class HttpClientRegistrationAttribute<TServiceType> : HttpClientRegistrationAttribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.HttpClientRegistrationAttribute`1"/> class
		/// </summary>
		public HttpClientRegistrationAttribute() => ServiceAlias = typeof(TServiceType);
	}

	/// <summary>
	/// Http client registration attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class HttpClientRegistrationAttribute<TServiceType, TMessageHandlerFactory> : HttpClientRegistrationAttribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Platform.DependencyInjection.HttpClientRegistrationAttribute`2"/> class
		/// </summary>
		public HttpClientRegistrationAttribute()
		{
			ServiceAlias = typeof(TServiceType);
			MessageHandlerFactory = typeof(TMessageHandlerFactory);
		}
	}

	/// <summary>
	/// Db context registration attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class DbContextRegistrationAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.DbContextRegistrationAttribute"/> class
		/// </summary>
		public DbContextRegistrationAttribute(bool transient = true, string name = null)
		{
			// Several of these may be placed on one class, since AllowMultiple is true; the name
			// and lifetime tell them apart.
			Name = name;
			// Defaults to true, so a context is marked transient unless false is passed.
			Transient = transient;
		}
		
		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get;
		}
		
		/// <summary>
		/// Transient
		/// </summary>
		public bool Transient
		{
			get;
		}
	}

	/// <summary>
	/// Db context registration attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class DbContextRegistrationAttribute<TFactory> : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.DbContextRegistrationAttribute`1"/> class
		/// </summary>
		public DbContextRegistrationAttribute(bool transient = true, string name = null)
		{
			// Takes the same arguments as the non-generic form; TFactory is carried only by the
			// type argument.
			Name = name;
			Transient = transient;
		}
		
		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get;
		}
		
		/// <summary>
		/// Transient
		/// </summary>
		public bool Transient
		{
			get;
		}
	}

	/// <summary>
	/// Service alias attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class ServiceAliasAttribute<TServiceType> : ServiceAliasAttribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.ServiceAliasAttribute`1"/> class
		/// </summary>
		public ServiceAliasAttribute() : base(typeof(TServiceType))
		{
		}
	}

	/// <summary>
	/// Service alias attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class ServiceAliasAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.ServiceAliasAttribute"/> class
		/// </summary>
		public ServiceAliasAttribute(Type type)
		{
			// Repeatable on one class, so a class can be aliased as several service types.
			ServiceType = type;
		}
		
		/// <summary>
		/// Service type
		/// </summary>
		public Type ServiceType
		{
			get;
		}
	}

	/// <summary>
	/// Generate service attribute
	/// </summary>
	/// <seealso cref="T:Platform.ServiceHost"/>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class GenerateServiceAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.GenerateServiceAttribute"/> class
		/// </summary>
		public GenerateServiceAttribute(PropertyAccessibility accessibility = PropertyAccessibility.Private, string name = nameof(Platform.ServiceHost.ServiceProvider))
		{
			// The default name is taken from ServiceHost.ServiceProvider by nameof, so renaming
			// that property changes this default.
			this.Name = name;
			// Defaults to Private, which is the combined Public and Protected bits, not a separate
			// flag.
			this.Accessibility = accessibility;
		}
		
		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get;
		}
		
		/// <summary>
		/// Accessibility
		/// </summary>
		public PropertyAccessibility Accessibility
		{
			get;
		}
	}

	/// <summary>
	/// Generate scope service attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class GenerateScopeServiceAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.GenerateScopeServiceAttribute"/>
		/// class
		/// </summary>
		public GenerateScopeServiceAttribute(PropertyAccessibility accessibility = PropertyAccessibility.Private, string name = "ServiceScope")
		{
			// Defaults to the name "ServiceScope" and Private accessibility.
			this.Name = name;
			this.Accessibility = accessibility;
		}
		
		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get;
		}
		
		/// <summary>
		/// Accessibility
		/// </summary>
		public PropertyAccessibility Accessibility
		{
			get;
		}
	}

	/// <summary>
	/// Generate service attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class GenerateServiceAttribute<TServiceType> : Attribute where TServiceType : class
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.GenerateServiceAttribute`1"/>
		/// class
		/// </summary>
		public GenerateServiceAttribute(PropertyAccessibility accessibility, string name = null, bool isOptional = false)
		{
			// Name and IsOptional default to null and false.
			this.Name = name;
			this.IsOptional = isOptional;
			this.Accessibility = accessibility;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.GenerateServiceAttribute`1"/>
		/// class
		/// </summary>
		public GenerateServiceAttribute(string name = null, bool isOptional = false)
		{
			// Accessibility is not set here, so it stays None (0), unlike the scope form, which
			// sets Private.
			this.Name = name;
			this.IsOptional = isOptional;
		}
		
		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get;
		}
		
		/// <summary>
		/// Is optional
		/// </summary>
		public bool IsOptional
		{
			get;
		}
		
		/// <summary>
		/// Accessibility
		/// </summary>
		public PropertyAccessibility Accessibility
		{
			get;
		}
	}

	/// <summary>
	/// Generate scope service attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class GenerateScopeServiceAttribute<TServiceType> : Attribute where TServiceType : class
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.GenerateScopeServiceAttribute`1"/> class
		/// </summary>
		public GenerateScopeServiceAttribute(string name = null, bool isOptional = false)
		{
			this.Name = name;
			this.IsOptional = isOptional;
			// Unlike GenerateServiceAttribute<TServiceType>, this constructor sets Private
			// explicitly when no accessibility is given.
			this.Accessibility = PropertyAccessibility.Private;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.GenerateScopeServiceAttribute`1"/> class
		/// </summary>
		public GenerateScopeServiceAttribute(PropertyAccessibility accessibility, string name = null, bool isOptional = false)
		{
			this.Name = name;
			this.IsOptional = isOptional;
			this.Accessibility = accessibility;
		}
		
		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get;
		}
		
		/// <summary>
		/// Is optional
		/// </summary>
		public bool IsOptional
		{
			get;
		}

		/// <summary>
		/// Accessibility
		/// </summary>
		public PropertyAccessibility Accessibility
		{
			get;
		}
	}

	/// <summary>
	/// Generate registrations attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class GenerateRegistrationsAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.GenerateRegistrationsAttribute"/>
		/// class
		/// </summary>
		public GenerateRegistrationsAttribute(bool registerAllModules = false)
		{
			// Defaults to false; a true value must be passed to set RegisterAllModules.
			this.RegisterAllModules = registerAllModules;
		}
		
		/// <summary>
		/// RegisterAllModules
		/// </summary>
		public bool RegisterAllModules
		{
			get;
		}
	}

	/// <summary>
	/// Observable generate
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class GenerateObservableAttribute : Attribute
	{
	}

	/// <summary>
	/// Generate Observable property
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public class GenerateObservablePropertyAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="T:Platform.DependencyInjection.GenerateObservablePropertyAttribute"/> class
		/// </summary>
		public GenerateObservablePropertyAttribute(string propertyName = null, PropertyAccessibility accessibility = PropertyAccessibility.Public)
		{
			// Defaults to Public accessibility, unlike the service attributes, which default to
			// Private.
			this.Accessibility = accessibility;
			this.PropertyName = propertyName;
		}
		
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="T:Platform.DependencyInjection.GenerateObservablePropertyAttribute"/> class
		/// </summary>
		public GenerateObservablePropertyAttribute(PropertyAccessibility accessibility)
		{
			// PropertyName stays null with this constructor.
			this.Accessibility = accessibility;
		}
		
		/// <summary>
		/// Property name
		/// </summary>
		public string PropertyName
		{
			get;
		}
		
		/// <summary>
		/// Accessibility
		/// </summary>
		public PropertyAccessibility Accessibility
		{
			get;
		}
	}

	/// <summary>
	/// Generate asynchronous disposable attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class GenerateAsyncDisposableAttribute : Attribute
	{
	}

	/// <summary>
	/// Generate disposable attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class GenerateDisposableAttribute : Attribute
	{
	}

	/// <summary>
	/// Generate scope attribute: a lazily created Scope whose [ScopedService] fields become properties
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public class GenerateScopeAttribute : Attribute
	{
	}

	/// <summary>
	/// Scoped service attribute: the field is resolved from the class's Scope
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public class ScopedServiceAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:Platform.DependencyInjection.ScopedServiceAttribute"/> class
		/// </summary>
		public ScopedServiceAttribute(bool isOptional = false)
		{
			this.IsOptional = isOptional;
		}

		/// <summary>
		/// Is optional
		/// </summary>
		public bool IsOptional
		{
			get;
		}
	}

	/// <summary>
	/// Generate enum conversion functions
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum)]
	public class GenerateEnumConversionAttribute : Attribute
	{
	}
}
