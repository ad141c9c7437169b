using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Allalin.Data;

/// <summary>
/// How the EF Core tools (<c>dotnet ef migrations</c>, <c>dotnet ef dbcontext optimize</c>) make an
/// <see cref="AppDbContext"/>: with the model the entity mappings build, not the compiled model.
/// </summary>
internal sealed class AppDbContextDesignTimeFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<AppDbContext>();
        options.UseAllalinSqliteFile();
        return new AppDbContext(options.Options);
    }
}
