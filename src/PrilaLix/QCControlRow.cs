/*
 * One row of QC control results: the value type, sample and run text, the row's result items, and
 * a mark flag and index for the row.
 */
using System.Collections.Generic;

namespace PrilaLix
{
    public class QCControlRow
    {
        public string TypeOfValueText { get; set; }
        public string Sample { get; set; }
        public string Run { get; set; }
        public List<QCControlResultItem> QCControlResultItems { get; set; }
        public bool MarkResult { get; set; }
        public int Index { get; set; }
    }
}
