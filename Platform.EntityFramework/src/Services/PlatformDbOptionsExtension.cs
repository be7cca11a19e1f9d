/*
 * Carries a DbOptions instance inside EF Core's context options so it travels with them. It
 * registers no services and validates nothing, and WithOptions returns a modified copy, leaving
 * the extension it was called on unchanged, which fits EF Core's immutable options.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

using Platform.EntityFramework.Options;


namespace Platform.EntityFramework.Services;


public class PlatformDbOptionsExtension : IDbContextOptionsExtension
{
    public PlatformDbOptionsExtension() { }
    
    protected PlatformDbOptionsExtension( PlatformDbOptionsExtension copyFrom ) => Options = copyFrom.Options;


    public DbOptions Options { get; private set; }


    public PlatformDbOptionsExtension WithOptions( DbOptions options )
    {
        var copy = Clone();
        copy.Options = options;
        return copy;
    }

    #region IDbContextOptionsExtension implementation

    private DbContextOptionsExtensionInfo _info;

    /// <summary>
    /// Created lazily on first access and then reused for this extension instance.
    /// </summary>
    public DbContextOptionsExtensionInfo Info => ( _info ??= new ExtensionInfo( this ) );


    protected PlatformDbOptionsExtension Clone() 
       => new PlatformDbOptionsExtension( this );

    public void ApplyServices( IServiceCollection services )
    {
    }

    public void Validate( IDbContextOptions options )
    {
    }


    sealed class ExtensionInfo : DbContextOptionsExtensionInfo
    {
        public ExtensionInfo( IDbContextOptionsExtension extension ) : base( extension )
        {
        }

        public override bool IsDatabaseProvider => false;

        /// <summary>
        /// Every instance accepts any other ExtensionInfo and reports a hash of zero, so differing
        /// DbOptions never make EF Core build a separate internal service provider.
        /// </summary>
        public override bool ShouldUseSameServiceProvider( DbContextOptionsExtensionInfo other ) => other is ExtensionInfo;

        public override int GetServiceProviderHashCode() => 0;


        public override string LogFragment => "";


        public override void PopulateDebugInfo( IDictionary<string, string> debugInfo )
        {
        }
    }
    #endregion
}
