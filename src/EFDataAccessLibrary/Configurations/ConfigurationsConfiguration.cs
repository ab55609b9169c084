/*
 * Seeds the single default row of the Configuration table, which holds the password and lockout
 * policy settings, through Entity Framework model configuration.
 */
using EFDataAccessLibrary.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EFDataAccessLibrary.Configurations
{
    public class ConfigurationsConfiguration : IEntityTypeConfiguration<Configuration>
    {
        /// <summary>
        /// Seed data needs an explicit key, so Id 1 is fixed here; EFContext.OnOperational reads
        /// the row with the highest Id, which is this one until others are added.
        /// </summary>
        public void Configure(EntityTypeBuilder<Configuration> builder)
        {
            // Seed some initial values
            builder.HasData(new Configuration
            {
                Id = 1,
                MinPasswordLength = 10,
                MinUniqueChars = 7,
                MinCharacterTypes = "1,1,1,1",
                NumberOfRecentPasswords = 0,
                PasswordAgeLimit = 90,
                PasswordAgingEnabled = false,
                FailedAttempts = 5,
                ForcePasswordChangeOnNewOrReset = true
            });
        }
    }
}
