/*
 * Holds one set of EF Core options, built for SQL Server from a connection string or passed in
 * ready-made, and gives callers a new context each time, which they must dispose.
 */
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Data;

/// <summary>Creates a new LorveVoDbContext per unit of work.</summary>
public sealed class DbContextFactory
{
    private readonly DbContextOptions<LorveVoDbContext> _options;

    public DbContextFactory(string connectionString)
        : this(new DbContextOptionsBuilder<LorveVoDbContext>()
            .UseSqlServer(connectionString)
            .Options)
    {
    }

    public DbContextFactory(DbContextOptions<LorveVoDbContext> options)
    {
        _options = options;
    }

    public LorveVoDbContext Create() => new(_options);
}
