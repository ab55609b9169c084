/*
 * Seeds three Identity roles (Superadmin, Admin and Operator) into the model so that migrations
 * insert them with the schema.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EFDataAccessLibrary.Configurations
{
    public class RoleConfiguration : IEntityTypeConfiguration<IdentityRole>
    {
        public void Configure(EntityTypeBuilder<IdentityRole> builder)
        {
            // Ids and ConcurrencyStamps are constants rather than generated values, because
            // HasData compares seed rows between model snapshots and fresh values would make each
            // new migration update these rows. NormalizedName is the upper-case form of Name,
            // which Identity uses for role lookups.
            builder.HasData(
                new IdentityRole
                {
                    Id = "7932a00c-643e-484a-b5d4-a3ba313b065e",
                    ConcurrencyStamp = "034f1124-c95a-4f69-837d-daa80a2711fd",
                    Name = "Superadmin",
                    NormalizedName = "SUPERADMIN"
                }, 
                new IdentityRole
                {
                    Id = "95e674c8-e8d6-4332-bf81-f4d3dd90930f",
                    ConcurrencyStamp = "918c673e-659d-4fed-99e1-fc519201abf4",
                    Name = "Admin",
                    NormalizedName = "ADMIN"
                },                
                new IdentityRole
                {
                    Id = "e8aba222-5426-4665-bc17-616eafdb9646",
                    ConcurrencyStamp = "ae807698-ede5-400d-a4f9-0d74d84797ee",
                    Name = "Operator",
                    NormalizedName = "OPERATOR"
                }
              );
        }
    }
}
