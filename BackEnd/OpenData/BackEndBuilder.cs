using Microsoft.EntityFrameworkCore;
using Platform.OpenData.Server;
using BackEnd.Data;

namespace BackEnd.OpenData;

/// <summary>
/// The program's context as an OData model (Platform.OpenData.Server): name "BackEnd", route "v1", served at /odata/v1.
/// </summary>
public class BackEndBuilder(IDbContextFactory<BackEndContext> contextFactory) : EdmDbContextModelBuilderBase<BackEndContext>
{
    protected override BackEndContext CreateDbContext() => contextFactory.CreateDbContext();
}
