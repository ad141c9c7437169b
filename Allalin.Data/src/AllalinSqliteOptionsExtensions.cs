/*
 * Sets up Entity Framework Core options to use SQLite at the application's database connection
 * string, with the SqliteWriteTuning interceptor attached. The public overloads also pin the
 * precompiled model, while the internal variant leaves it out. The generic overload forwards to
 * the non-generic one and casts the result back.
 */
using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

public static class AllalinSqliteOptionsExtensions
{
    public static DbContextOptionsBuilder UseAllalinSqlite(this DbContextOptionsBuilder optionsBuilder)
    {
        // Provider and interceptor come from UseAllalinSqliteFile, and UseModel then supplies the
        // precompiled model.
        return optionsBuilder.UseAllalinSqliteFile().UseModel(CompiledModel.AppDbContextModel.Instance);
    }

    /// <summary>
    /// The SQLite provider setup without the compiled model.
    /// </summary>
    internal static DbContextOptionsBuilder UseAllalinSqliteFile(this DbContextOptionsBuilder optionsBuilder)
    {
        ArgumentNullException.ThrowIfNull(optionsBuilder);

        return optionsBuilder
            .UseSqlite(AppDataPaths.GetDatabaseConnectionString())
            .AddInterceptors(SqliteWriteTuning.Instance);
    }

    public static DbContextOptionsBuilder<TContext> UseAllalinSqlite<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder)
        where TContext : DbContext
    {
        return (DbContextOptionsBuilder<TContext>)UseAllalinSqlite((DbContextOptionsBuilder)optionsBuilder);
    }
}
