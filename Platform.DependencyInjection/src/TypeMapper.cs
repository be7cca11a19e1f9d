/*
 * Holds process-wide tables from type to TypeMapInfo and from name to TypeMapInfo. Add fills them,
 * and the ITypeMapper instance members read them.
 */
namespace Platform.DependencyInjection
{
	[Singleton(typeof(ITypeMapper))]
	public class TypeMapper : ITypeMapper
	{
		static object lockObject = new object();
		static Dictionary<Type, TypeMapInfo> InfoByType = new Dictionary<Type, TypeMapInfo>();
		static Dictionary<string, TypeMapInfo> InfoByName = new Dictionary<string, TypeMapInfo>();

		public static void Add<TType, TBase>(string? name = null)
		{
			Add(name ?? typeof(TType).Name, typeof(TType), typeof(TBase));
		}

		internal static void Add(string name, Type type, Type baseClass)
		{
			lock (lockObject)
			{
				// Both tables are written under one lock, and a repeated type or name replaces the
				// earlier entry in that table.
				var info = new TypeMapInfo(name, type, baseClass);
				InfoByType[type] = info;
				InfoByName[name] = info;
			}
		}

		public Type this[string name]
		{
			// An unknown name or type gives null rather than throwing.
			get => InfoByName.TryGetValue(name, out var info) ? info.Type : null;
		}

		public string this[Type type]
		{
			get => InfoByType.TryGetValue(type, out var info) ? info.Name : null;
		}

		public TypeMapInfo[] GetTypeMapInfo()
		{
			return InfoByName.Values.ToArray();
		}

		public bool TryGetTypeMapInfo(Type type, out TypeMapInfo info)
		{
			return InfoByType.TryGetValue(type, out info);
		}

		public bool TryGetTypeMapInfo(string name, out TypeMapInfo info)
		{
			return InfoByName.TryGetValue(name, out info);
		}
	}

}
