/*
 * Shared application state for panels, QC controls, plate sample templates and IFC plate mappings,
 * plus feature flags and a heatmap plate limit. TemplateUtils locks an instance of it while
 * reading or changing templates and saves the non-system templates to disk after each change.
 */
using AuthenticationLibrary.Session;
using Pelmemex.Blackberry.BusinessLogic;
using PrilaLix;
using PrilaLix.Import;
using PrilaLix.Interface;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.Interfaces
{
    public interface IBlackberryAppData
    {
        IUserSession UserSession { get; }
        IEnumerable<Panel> DefaultPanels { get; }
        IEnumerable<Panel> UserPanels { get; }
        IEnumerable<Panel> AllPanels { get; }
        IEnumerable<IQCControl> AllQCControls { get; }
        IEnumerable<PlateSampleTemplate> AllPlateSampleTemplates { get; }
        IEnumerable<IFCMapping> AllIFCMappings { get; }
        IEnumerable<IFCMapping> AssayPlateMappings { get; }
        IEnumerable<IFCMapping> SamplePlateMappings { get; }
        bool OctaveEnabled { get; set; }
        bool RnDEnabled { get; set; }
        int MaxPlatesToShowInHeatmap { get; set; }
        /// <summary>
        /// Every call in TemplateUtils passes true for user, and afterwards finds the template
        /// again by Guid through AllPlateSampleTemplates.
        /// </summary>
        void AddSampleTemplate(PlateSampleTemplate template, bool user);
        void RemoveSampleTemplate(System.Guid guid, bool user);
        IEnumerable<Panel> LoadPanelDataFileXML(string xmlString, string filename, bool user);
        List<Panel> RemoveUserPanelDataFileXML(string filename);
        void AddPlateMappings(string jsonText, bool user);
        void AddBlackberryQCControl(IQCControl qCControl);
        List<IQCControl> RemoveQCControlDataFile(string filename);
        void LoadSamplePlateTemplates(string jsonText, bool user);
    }
}
