/*
 * Holds a panel's short name with its panel version and its control-sample panel version.
 */
using PrilaLix.Interface;

namespace PrilaLix
{
    public class QCControlPanelInfo : IQCControlPanelInfo
    {
        public string PanelShortName { get; set; }
        public int PanelVersion { get; set; }
        public double ControlSamplePanelVersion { get; set; }
    }
}
