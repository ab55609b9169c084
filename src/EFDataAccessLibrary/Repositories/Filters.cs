/*
 * Holds the audit log query criteria. Null members are not filtered on, and a PageSize of zero,
 * the default, turns paging off, with PageNumber counted from zero.
 */
namespace EFDataAccessLibrary.Repositories
{
    public class Filters
    {
        public Filters()
        {

        }

        public Filters(int pageSize, int pageNumber)
        {
            PageSize = pageSize;
            PageNumber = pageNumber;
        }

        public int PageSize { get; set; }
        public int PageNumber { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string? Username { get; set; }
        public string? StudyId { get; set; }
        public string? Searchstring { get; set; }
        /// <summary>
        /// Entries are enum names, and names that do not parse are ignored.
        /// </summary>
        public List<string>? AuditEventTypes { get; set; }
        public string? ImportedRunDataId { get; set; }
    }
}
