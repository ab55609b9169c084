/*
 * True only for a Focus panel with at least one assay whose ParameterA is nonzero. Any other panel
 * type, or all-zero parameters, gives false.
 */
namespace PrilaLix
{
    public static class PanelExtensions
    {
        public static bool IsFocusAbsQuant(this Panel panel)
        {
            if (panel.PanelType != PanelType.Focus)
            {
                return false;
            }
            else
            {
                foreach (Assay Assay in panel.Assays)
                {
                    if (Assay.ParameterA != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
