/*
 * Makes six text columns nullable, MinCharacterTypes in Configurations and Username, StudyName,
 * StudyId, ImportedRunIds and FullName in Audits, and adds a nullable integer SaveVersion to
 * Audits. Up changes no stored values. Down drops SaveVersion and makes the six columns NOT NULL
 * again, each with an empty-string default.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EFDataAccessLibrary.Migrations
{
    /// <inheritdoc />
    public partial class AddAuditSaveVersion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the NOT NULL constraint is dropped; the type stays text, so existing values are
            // left as they are.
            migrationBuilder.AlterColumn<string>(
                name: "MinCharacterTypes",
                schema: "public",
                table: "Configurations",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text");

            // The same relaxation is applied to five audit string columns, so audit rows may now
            // leave these fields null.
            migrationBuilder.AlterColumn<string>(
                name: "Username",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text");

            migrationBuilder.AlterColumn<string>(
                name: "StudyName",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text");

            migrationBuilder.AlterColumn<string>(
                name: "StudyId",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text");

            migrationBuilder.AlterColumn<string>(
                name: "ImportedRunIds",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text");

            migrationBuilder.AlterColumn<string>(
                name: "FullName",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text");

            // The new column has no default, so every audit row written before this migration
            // reads back NULL for SaveVersion, and code reading it must accept null.
            migrationBuilder.AddColumn<int>(
                name: "SaveVersion",
                schema: "public",
                table: "Audits",
                type: "integer",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes SaveVersion first, which discards any values already stored in it.
            migrationBuilder.DropColumn(
                name: "SaveVersion",
                schema: "public",
                table: "Audits");

            // Each restore gives the previous nullability with oldNullable true and sets an
            // empty-string default, so new rows that leave the column out get "" instead of
            // failing.
            migrationBuilder.AlterColumn<string>(
                name: "MinCharacterTypes",
                schema: "public",
                table: "Configurations",
                type: "text",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);

            // The five Audits columns are restored the same way, reversing the order Up used;
            // their order among themselves does not matter.
            migrationBuilder.AlterColumn<string>(
                name: "Username",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "StudyName",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "StudyId",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "ImportedRunIds",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "FullName",
                schema: "public",
                table: "Audits",
                type: "text",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);
        }
    }
}
