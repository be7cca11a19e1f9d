using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework;

/// <summary>
/// A <see cref="DbContext"/> model configuration.
/// </summary> 
public interface IModelConfiguration<TContext> where TContext : DbContext
{
	/// <summary>
	/// The priority.
	/// </summary>
	double Priority { get; }
	/// <summary>
	/// Configures the model.
	/// </summary>
	/// <param name="builder">The model builder to add configurations to.</param>
	/// <param name="context">The database context that is being configured.</param>
	void Configure(ModelBuilder builder, TContext context);
}
