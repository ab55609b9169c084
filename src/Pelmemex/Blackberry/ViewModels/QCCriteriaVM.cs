/*
 * View model for one QC criterion row: name, description, tooltip, result with optional postfix,
 * recommended value with prefix and postfix text, and whether it failed or is assay related.
 */
namespace Pelmemex.Blackberry.ViewModels
{
    public class QCCriteriaVM
    {
        public string TooltipText { get; set; }
        public string Name { get; set; }
        public string Result { get; set; }
        public string? PostfixResult { get; set; }
        public string Description { get; set; }
        public string Recommended { get; set; }
        public string PrefixRecommendedValue { get; set; }
        public string PostfixRecommendedValue { get; set; }
        public bool Failed { get; set; }
        public bool AssayRelated { get; set; }
    }
}
