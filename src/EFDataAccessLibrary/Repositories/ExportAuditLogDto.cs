/*
 * Pairs an export file name with the Filters that select audit entries.
 */
namespace EFDataAccessLibrary.Repositories
{
    public class ExportAuditLogDto
    {
        public string FileName { get; set; }
        public Filters Filter { get; set; }
    }
}
