/*
 * Provides the Identity database context for P11User on PostgreSQL and tracks how ready the
 * database is to use. The constructor sets the connection string only when an active "Data
 * integrity" license exists, then runs UpdateDbState. CheckDbState tests each condition in turn
 * and reports the first one that fails. When the state first becomes Operational, the newest
 * Configuration row is copied into the shared IdentityOptions. The model uses the "public" schema
 * and applies the role and configuration seeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using EFDataAccessLibrary.Configurations;
using EFDataAccessLibrary.Models;
using Pelmemex.Blackberry.ConfigStore;
using Pelmemex.Blackberry.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql;

namespace EFDataAccessLibrary.Contexts
{
    /// <summary>
    /// The values follow the order of the checks in CheckDbState; each one names the first check
    /// that failed.
    /// </summary>
    public enum DbState
    {
        NotConfigured,
        NotConnected,
        NotUpdatedDb,
        /// <summary>
        /// The database has migrations applied that this application does not know.
        /// </summary>
        NotUpdatedApp,
        Operational,
    }
    public class EFContext : IdentityDbContext<P11User>
    {
        private readonly IOptions<IdentityOptions> identityOptions;
        public override DbSet<P11User> Users => Set<P11User>();
        public DbSet<Audit> Audits => Set<Audit>();
        public DbSet<Configuration> Configurations => Set<Configuration>();
        public DbSet<Password> Passwords => Set<Password>();
        public DbSet<Integrity> Integrity => Set<Integrity>();
        public DbSet<TimeZoneIANA> TimeZonesIANA => Set<TimeZoneIANA>();

        public DbState State { get; private set; }

        public EFContext(
            DbContextOptions<EFContext> options,
            IConfigStore<DatabaseConfig> dbConfig,
            IConfigStore<LicenseConfig> licenseConfigStore,
            IOptions<IdentityOptions> identityOptions
        ) : base(options)
        {
            this.identityOptions = identityOptions;
            // Without an active license, no connection string is set and no check runs, so State
            // keeps its default value NotConfigured, the enum's first member.
            if (licenseConfigStore.Data.Licenses.FirstOrDefault(l => l.Purpose == "Data integrity" && l.IsActive) != null)
            {
                Database.SetConnectionString(dbConfig.Data.DbConnectionString);
                UpdateDbState();
            }
        }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.HasDefaultSchema("public");
            modelBuilder.ApplyConfiguration(new RoleConfiguration());
            modelBuilder.ApplyConfiguration(new ConfigurationsConfiguration());
        }

        public bool IsOperational => State == DbState.Operational;

        public DbState UpdateDbState()
        {
            DbState oldState = State;
            State = CheckDbState();
            // Options are applied only on a change into Operational, so repeated calls while
            // Operational do not apply them again.
            if (oldState != DbState.Operational && State == DbState.Operational)
            {
                OnOperational();
            }
            return State;
        }

        public static async Task<bool> TestConnection(string connectionString)
        {
            try
            {
                var connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);
                // Dropping the Database key means the test does not depend on the configured
                // database name.
                connectionStringBuilder.Remove("Database");
                using (var connection = new NpgsqlConnection(connectionStringBuilder.ToString()))
                {
                    connection.Open();
                    connection.Close();
                    return true;
                }
            }
            catch
            {
                // Any exception gives false, including a malformed connection string rejected by
                // the builder.
                return false;
            }
        }

        private void OnOperational()
        {
            // Taking the highest Id selects the newest row; with only the seed present this gives
            // FailedAttempts 5 and MinUniqueChars 7.
            var config = Configurations.OrderByDescending(c => c.Id).FirstOrDefault();
            // These settings are written into the shared options instance, so code that later
            // reads the same IdentityOptions sees the database values.
            identityOptions.Value.Lockout.MaxFailedAccessAttempts = config.FailedAttempts;
            identityOptions.Value.Password.RequiredUniqueChars = config.MinUniqueChars;
        }

        private DbState CheckDbState()
        {
            if (!HasConnectionString())
            {
                return DbState.NotConfigured;
            }
            else if (!CanConnect())
            {
                return DbState.NotConnected;
            }
            else if (!IsDbUpdated())
            {
                return DbState.NotUpdatedDb;
            }
            else if (!IsAppUpdated())
            {
                return DbState.NotUpdatedApp;
            }
            else
            {
                return DbState.Operational;
            }
        }

        private bool HasConnectionString()
        {
            return !string.IsNullOrEmpty(Database.GetConnectionString());
        }

        private bool CanConnect()
        {
            var connectionString = Database.GetConnectionString();
            if (string.IsNullOrEmpty(connectionString))
            {
                return false;
            }
            var canConnect = TestConnection(connectionString);
            return canConnect.Result;
        }

        private bool IsDbUpdated()
        {
            bool migrationResult = false;
            // Tries up to five times and waits 150 ms after each failure except the last. If all
            // five calls throw, migrationResult stays false and the state becomes NotUpdatedDb.
            for (int retry = 5; retry > 0; retry --)
            {
                try
                {
                    migrationResult = !Database.GetPendingMigrations().Any();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error getting pending migrations (retries left: {retry - 1}): {e.Message}");
                    if (retry > 1)
                    {
                        System.Threading.Thread.Sleep(150);
                    }
                    continue;
                }
                // Stops after the first call that does not throw.
                break;
            }
            return migrationResult;
        }

        private bool IsAppUpdated()
        {
            var last = Database.GetAppliedMigrations().LastOrDefault();
            var expectedLast = Database.GetMigrations().LastOrDefault();
            // This runs only after IsDbUpdated has found no pending migrations, so every known
            // migration is applied. The last applied id differs from the last known id only when
            // the database holds later migrations. With no migrations at all, both are null and
            // the result is false.
            return last != null && expectedLast != null && last.Equals(expectedLast);
        }
    }
}
