/*
 * Builds the first PostgreSQL schema. It holds the identity tables for users, roles, claims,
 * external logins, tokens and user-role links, plus a password history, a seeded password-policy
 * row, a table of signing keys and signatures, an IANA time-zone lookup and the audit log. Up
 * creates each table before any table whose foreign key points at it, then seeds three roles and
 * the policy defaults, then adds the indexes. Down drops dependent tables before their principals
 * so no foreign key blocks a drop. Program registers EFContext with AddEntityFrameworkStores, so
 * the AspNet tables back the Identity user and role stores.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace EFDataAccessLibrary.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table below names the "public" schema explicitly, so its tables land there
            // whatever search path the connection uses; EnsureSchema only creates the schema when
            // it is absent.
            migrationBuilder.EnsureSchema(
                name: "public");

            // Role keys are plain text with no generated default, so whoever inserts a role must
            // supply its Id, as the seed rows further down do.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The text Id is the target of the RoleId foreign keys in AspNetRoleClaims and
                    // AspNetUserRoles.
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // Besides the usual Identity columns, each user has City, Company, FirstName and
            // LastName. Each is limited to 100 characters and NOT NULL, so an insert without any
            // of them fails, though an empty string passes. Salt is also NOT NULL, so every row
            // needs a byte array. LastPasswordChange and LockoutEnd may be null.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "integer", nullable: false),
                    City = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Company = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true),
                    Disabled = table.Column<bool>(type: "boolean", nullable: false),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    FirstName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    LastName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    LastPasswordChange = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    NormalizedEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    PasswordHash = table.Column<string>(type: "text", nullable: true),
                    PhoneNumber = table.Column<string>(type: "text", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    ResetRequired = table.Column<bool>(type: "boolean", nullable: false),
                    Salt = table.Column<byte[]>(type: "bytea", nullable: false),
                    SecurityStamp = table.Column<string>(type: "text", nullable: true),
                    TwoFactorEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    UserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // User keys are text supplied by the application rather than drawn from an
                    // identity sequence; five child tables reference this column.
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Holds the password policy. Id is generated BY DEFAULT AS IDENTITY, which still lets
            // the seed below insert Id 1 explicitly. MinCharacterTypes is NOT NULL text here;
            // AddAuditSaveVersion later makes it nullable.
            migrationBuilder.CreateTable(
                name: "Configurations",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    ForcePasswordChangeOnNewOrReset = table.Column<bool>(type: "boolean", nullable: false),
                    MinCharacterTypes = table.Column<string>(type: "text", nullable: false),
                    MinPasswordLength = table.Column<int>(type: "integer", nullable: false),
                    MinUniqueChars = table.Column<int>(type: "integer", nullable: false),
                    NumberOfRecentPasswords = table.Column<int>(type: "integer", nullable: false),
                    PasswordAgeLimit = table.Column<int>(type: "integer", nullable: false),
                    PasswordAgingEnabled = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only the generated Id is constrained, so nothing at database level limits
                    // the table to the one seeded row.
                    table.PrimaryKey("PK_Configurations", x => x.Id);
                });

            // Keys and signatures are stored as raw bytea, all NOT NULL, with a 100-character
            // Organization and a required Timestamp. No row is seeded, so this table starts empty.
            migrationBuilder.CreateTable(
                name: "Integrity",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    LorlemexApprovalSignature = table.Column<byte[]>(type: "bytea", nullable: false),
                    LorlemexPublicKey = table.Column<byte[]>(type: "bytea", nullable: false),
                    Organization = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    PrivateSigningKey = table.Column<byte[]>(type: "bytea", nullable: false),
                    PublicSigningKey = table.Column<byte[]>(type: "bytea", nullable: false),
                    Timestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key, so the database allows any number of rows here.
                    table.PrimaryKey("PK_Integrity", x => x.Id);
                });

            // A lookup from a generated integer key to an IANA zone id. The id text has no unique
            // index, so the same zone could be stored under two keys.
            migrationBuilder.CreateTable(
                name: "TimeZonesIANA",
                schema: "public",
                columns: table => new
                {
                    TimeZoneKey = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TimeZoneIdIANA = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // TimeZoneKey is the column that the Audits foreign key targets.
                    table.PrimaryKey("PK_TimeZonesIANA", x => x.TimeZoneKey);
                });

            // Claims attached to a role; RoleId is required, so a claim cannot exist without a
            // role.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true),
                    RoleId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // With Cascade, deleting a role also deletes all its claims.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "public",
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Claims attached to a single user; UserId is required.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    // With Cascade, deleting a user also deletes all of that user's claims.
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "public",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links an external provider account to a user row.
            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                schema: "public",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    ProviderKey = table.Column<string>(type: "text", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key maps a given provider account to at most one user. UserId
                    // is only indexed, not unique, so one user may have several logins.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "public",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between users and roles, with no columns of its own.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                schema: "public",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "text", nullable: false),
                    RoleId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same role from being assigned to one user twice.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    // Both foreign keys cascade, so removing either a role or a user removes only
                    // the link rows, never the other side.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "public",
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "public",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Named token values per user and provider; Value may be null.
            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                schema: "public",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "text", nullable: false),
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The key allows one row per user, provider and name, so writing the same
                    // token again must update the row, not insert a new one.
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "public",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Earlier password hashes per user, each with the time it was last used. Id is
            // caller-supplied text, like the user key.
            migrationBuilder.CreateTable(
                name: "Passwords",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    UserId = table.Column<string>(type: "text", nullable: false),
                    LastUsed = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Passwords", x => x.Id);
                    // With Cascade, deleting a user removes that user's whole password history.
                    table.ForeignKey(
                        name: "FK_Passwords_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalSchema: "public",
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The audit log. ChangedProperty, OldValue and NewValue are capped at 100 characters
            // and Description at 500, so PostgreSQL rejects a longer value instead of cutting it
            // off. PreviousEntryid is a plain integer with no foreign key, so the database does
            // not check that it names an existing AuditId. In this version every string column is
            // NOT NULL.
            migrationBuilder.CreateTable(
                name: "Audits",
                schema: "public",
                columns: table => new
                {
                    AuditId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TimeZoneKey = table.Column<int>(type: "integer", nullable: false),
                    ChangedProperty = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Checksum = table.Column<string>(type: "text", nullable: false),
                    ChecksumVersion = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    EntryType = table.Column<int>(type: "integer", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    ImportedRunIds = table.Column<string>(type: "text", nullable: false),
                    IsDaylightSavingsTime = table.Column<bool>(type: "boolean", nullable: false),
                    NewValue = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    OldValue = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    PreviousEntryChecksum = table.Column<string>(type: "text", nullable: false),
                    PreviousEntryid = table.Column<int>(type: "integer", nullable: false),
                    SignatureBase58 = table.Column<string>(type: "text", nullable: false),
                    SignatureDBProtectionBase58 = table.Column<string>(type: "text", nullable: false),
                    StudyId = table.Column<string>(type: "text", nullable: false),
                    StudyName = table.Column<string>(type: "text", nullable: false),
                    TimeDiffOffset = table.Column<TimeSpan>(type: "interval", nullable: false),
                    TimeStamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Username = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // AuditId is generated BY DEFAULT AS IDENTITY, so normal inserts leave it out
                    // and get the next number.
                    table.PrimaryKey("PK_Audits", x => x.AuditId);
                    // An audit row can only be inserted with an existing TimeZoneKey. With
                    // Cascade, deleting a time-zone row deletes every audit row that uses it.
                    table.ForeignKey(
                        name: "FK_Audits_TimeZonesIANA_TimeZoneKey",
                        column: x => x.TimeZoneKey,
                        principalSchema: "public",
                        principalTable: "TimeZonesIANA",
                        principalColumn: "TimeZoneKey",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds three roles with fixed Id and ConcurrencyStamp values, so every database built
            // by this migration has the same role keys. Each row of the two-dimensional array
            // follows the column order given. NormalizedName is the upper-case name, which is what
            // the unique RoleNameIndex checks.
            migrationBuilder.InsertData(
                schema: "public",
                table: "AspNetRoles",
                columns: new[] { "Id", "ConcurrencyStamp", "Name", "NormalizedName" },
                values: new object[,]
                {
                    { "7932a00c-643e-484a-b5d4-a3ba313b065e", "034f1124-c95a-4f69-837d-daa80a2711fd", "Superadmin", "SUPERADMIN" },
                    { "95e674c8-e8d6-4332-bf81-f4d3dd90930f", "918c673e-659d-4fed-99e1-fc519201abf4", "Admin", "ADMIN" },
                    { "e8aba222-5426-4665-bc17-616eafdb9646", "ae807698-ede5-400d-a4f9-0d74d84797ee", "Operator", "OPERATOR" }
                });

            // Seeds policy row Id 1; the values match the columns by position: FailedAttempts 5,
            // ForcePasswordChangeOnNewOrReset true, MinCharacterTypes "1,1,1,1", MinPasswordLength
            // 10, MinUniqueChars 7, NumberOfRecentPasswords 0, PasswordAgeLimit 90,
            // PasswordAgingEnabled false.
            migrationBuilder.InsertData(
                schema: "public",
                table: "Configurations",
                columns: new[] { "Id", "FailedAttempts", "ForcePasswordChangeOnNewOrReset", "MinCharacterTypes", "MinPasswordLength", "MinUniqueChars", "NumberOfRecentPasswords", "PasswordAgeLimit", "PasswordAgingEnabled" },
                values: new object[] { 1, 5, true, "1,1,1,1", 10, 7, 0, 90, false });

            // Indexes are built after the tables and seed rows exist. The foreign-key columns are
            // indexed so that lookups by owner and cascade deletes need no full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                schema: "public",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // The unique index rejects a second role whose name normalises to the same text,
            // though PostgreSQL still lets several rows hold NULL here.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                schema: "public",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                schema: "public",
                table: "AspNetUserClaims",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                schema: "public",
                table: "AspNetUserLogins",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                schema: "public",
                table: "AspNetUserRoles",
                column: "RoleId");

            // EmailIndex is not unique, so the database itself allows two users with the same
            // normalised email.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                schema: "public",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // The unique index rejects two users with the same normalised user name; as with
            // roles, several NULLs are still allowed.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                schema: "public",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true);

            // A non-unique index that speeds up finding audit rows by Checksum; equal checksums
            // are not rejected.
            migrationBuilder.CreateIndex(
                name: "IX_Audits_Checksum",
                schema: "public",
                table: "Audits",
                column: "Checksum");

            migrationBuilder.CreateIndex(
                name: "IX_Audits_TimeZoneKey",
                schema: "public",
                table: "Audits",
                column: "TimeZoneKey");

            // Lets a user's password history be read, and cascade-deleted, without scanning the
            // whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Passwords_UserId",
                schema: "public",
                table: "Passwords",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the tables holding foreign keys first; the claim, login, role-link and
            // token tables must go before AspNetRoles and AspNetUsers.
            migrationBuilder.DropTable(
                name: "AspNetRoleClaims",
                schema: "public");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims",
                schema: "public");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins",
                schema: "public");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles",
                schema: "public");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens",
                schema: "public");

            // Audits is dropped before TimeZonesIANA because its TimeZoneKey foreign key points
            // there.
            migrationBuilder.DropTable(
                name: "Audits",
                schema: "public");

            migrationBuilder.DropTable(
                name: "Configurations",
                schema: "public");

            // Configurations and Integrity have no foreign keys, so their place in this order does
            // not matter.
            migrationBuilder.DropTable(
                name: "Integrity",
                schema: "public");

            migrationBuilder.DropTable(
                name: "Passwords",
                schema: "public");

            // Roles can be dropped only now, after AspNetRoleClaims and AspNetUserRoles are gone.
            migrationBuilder.DropTable(
                name: "AspNetRoles",
                schema: "public");

            migrationBuilder.DropTable(
                name: "TimeZonesIANA",
                schema: "public");

            // Users are dropped last because claims, logins, role links, tokens and Passwords all
            // referenced them.
            migrationBuilder.DropTable(
                name: "AspNetUsers",
                schema: "public");
        }
    }
}
