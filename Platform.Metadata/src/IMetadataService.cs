/*
 * Registry contract for entity metadata, indexed by CLR type, with navigations held by name. Its
 * builder fills the same two dictionaries, runs factories and yields the finished service.
 */
using System.Diagnostics.CodeAnalysis;

namespace Platform.Metadata
{
    public interface IMetadataService
    {
        Dictionary<string, Models.MetadataNavigation> Navigations { get; }
        Dictionary<Type,IMetadataEntity> Entities { get; }

        IMetadataEntity GetMetadata(Type type);
        IMetadataEntity GetMetadata<TEntity>();
        IEnumerable<IMetadataEntity> GetMetadata();
        /// <summary>
        /// MaybeNullWhen(false) tells the compiler that metadata may be null when this returns
        /// false.
        /// </summary>
        bool TryGetMetadata(Type type, [MaybeNullWhen(false)] out IMetadataEntity metadata);
    }
    public interface IMetadataServiceBuilder
    {
        Dictionary<string, Models.MetadataNavigation> Navigations { get; }
        Dictionary<Type,IMetadataEntity> Entities { get; }

        void RunFactories();
        IMetadataService Build();
    }
}
