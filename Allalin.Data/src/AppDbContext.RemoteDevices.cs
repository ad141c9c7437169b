/*
 * Exposes stored shared-connection access records as a set on the context.
 */
using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

public partial class AppDbContext
{
    public DbSet<SharedConnectionAccess> SharedConnectionAccesses => Set<SharedConnectionAccess>();
}
