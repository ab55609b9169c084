/*
 * One QC result cell with its name, index and mark flag.
 */
namespace PrilaLix
{
    public class QCControlResultItem
    {
        public string Result { get; set; }
        public bool MarkResult { get; set; }
        public string ResultItemName { get; set; }
        public int Index { get; set; }
    }
}
