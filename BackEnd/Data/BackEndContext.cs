using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework;

namespace BackEnd.Data;

/// <summary>
/// The program's context: a PlatformDbContext (interceptors, signals, exception mapping, concurrency
/// processing), created through its factory by the registration the generator writes.
/// </summary>
[Platform.DependencyInjection.DbContextRegistration]
public class BackEndContext : PlatformDbContext<BackEndContext>
{
    public BackEndContext(DbContextOptions<BackEndContext> options) : base(options)
    {
    }

    public DbSet<Note> Notes => Set<Note>();
}
