using EFDataAccessLibrary.Contexts;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql;
using Pelmemex.Blackberry.ConfigStore;
using Pelmemex.Blackberry.Data;
using Xunit;

namespace Server.Tests;

/// <summary>
/// No licence is stored: the test hands the context its connection string itself
/// (DbContextOptions) and asks it to check its state.
/// Each call of <see cref="CreateDatabase"/> makes a fresh database on the PostgreSQL server that
/// TEST_POSTGRES names (CI sets it after starting one), with the schema of the program's migrations.
/// </summary>
public static class DatabaseFixture
{
    private sealed class MemoryStore<T> : IConfigStore<T>
    {
        public MemoryStore(T data) { Data = data; }
        public T Data { get; }
        public T Load() => Data;
        public void Store() { }
        public bool HasFailure => false;
        public void ClearFailure() { }
    }

    public static string CreateDatabase(string prefix)
    {
        var server = Environment.GetEnvironmentVariable("TEST_POSTGRES");
        if (string.IsNullOrWhiteSpace(server))
        {
            throw new InvalidOperationException("TEST_POSTGRES is not set: the database tests need a PostgreSQL server, "
                + "e.g. TEST_POSTGRES=\"Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres\" (.ci/run starts one).");
        }
        var connectionString = new NpgsqlConnectionStringBuilder(server) { Database = $"{prefix}_{Guid.NewGuid():N}" }.ToString();
        using (var context = NewContext(connectionString))
        {
            context.Database.Migrate();
        }
        return connectionString;
    }

    /// <summary>
    /// A context as the program builds it (empty licence and database settings), given the
    /// connection string by the test; operational once the schema is up to date.
    /// </summary>
    public static EFContext Context(string connectionString)
    {
        var context = NewContext(connectionString);
        Assert.Equal(DbState.Operational, context.UpdateDbState());
        return context;
    }

    private static EFContext NewContext(string connectionString) => new EFContext(
        new DbContextOptionsBuilder<EFContext>().UseNpgsql(connectionString).Options,
        new MemoryStore<DatabaseConfig>(new DatabaseConfig(Path.GetTempPath())),
        new MemoryStore<LicenseConfig>(new LicenseConfig()),
        Options.Create(new IdentityOptions()));
}
