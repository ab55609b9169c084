/*
 * Holds the panels, plate-sample templates, IFC plate mappings and QC controls that the
 * application loads from XML and JSON. Each kind is kept in a system list and a user list, and the
 * properties expose them alone or merged. Panels are checked for their panel type and rejected if
 * they duplicate one already held; mappings are rejected on a repeated name, type and IFC. When
 * RnDEnabled is set, Flex panels and Flex mappings also get FlexFootprint copies. RnDEnabled must
 * therefore be set before loading for those copies to appear.
 */
using AuthenticationLibrary.Session;
using Pelmemex.Blackberry.Interfaces;
using PrilaLix;
using PrilaLix.Common;
using PrilaLix.Import;
using PrilaLix.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Pelmemex.Blackberry.Data
{
    // this class contains what should be preloaded at runtime
    public class BlackberryApplicationData : IBlackberryAppData
    {
        public AuthenticationLibrary.Session.IUserSession UserSession => _userSession;
        /// <summary>
        /// Templates from system files; AddSampleTemplate, RemoveSampleTemplate and
        /// LoadSamplePlateTemplates choose between this list and the user list by their user flag.
        /// </summary>
        readonly List<PlateSampleTemplate> _systemPlateSampleTemplates = new List<PlateSampleTemplate>();
        readonly List<PlateSampleTemplate> _userPlateSampleTemplates = new List<PlateSampleTemplate>();
        /// <summary>
        /// Panels loaded with user set to false; DefaultPanels exposes this list directly.
        /// </summary>
        readonly List<Panel> _systemPanels = new List<Panel>();
        readonly List<Panel> _userPanels = new List<Panel>();
        readonly List<IQCControl> _allQcControls = new List<IQCControl>();

        readonly List<IFCMapping> _systemPlateMappings = new List<IFCMapping>();
        readonly List<IFCMapping> _userPlateMappings = new List<IFCMapping>();

        IUserSession _userSession;
        public BlackberryApplicationData(AuthenticationLibrary.Session.IUserSession userSession)
        {
            _userSession = userSession;
        }

        /// <summary>
        /// Filters the merged mappings on the exact string "Samples"; the comparison is
        /// case-sensitive.
        /// </summary>
        public IEnumerable<IFCMapping> SamplePlateMappings => AllIFCMappings.Where(x => x.MappingType == "Samples");
        public IEnumerable<IFCMapping> AssayPlateMappings => AllIFCMappings.Where(x => x.MappingType == "Assays");

        /// <summary>
        /// Union merges system mappings first and then user mappings, and drops items the default
        /// equality comparer treats as equal; it is re-evaluated on every read.
        /// </summary>
        public IEnumerable<IFCMapping> AllIFCMappings => _systemPlateMappings.Union(_userPlateMappings);

        public IEnumerable<Panel> DefaultPanels => _systemPanels;
        public IEnumerable<Panel> UserPanels => _userPanels;
        public IEnumerable<Panel> AllPanels => _systemPanels.Union(_userPanels);

        public IEnumerable<IQCControl> AllQCControls => _allQcControls;

        public IEnumerable<PlateSampleTemplate> SamplePlateTemplates => _systemPlateSampleTemplates;
        public IEnumerable<PlateSampleTemplate> UserPlateSampleTemplates => _userPlateSampleTemplates;
        public IEnumerable<PlateSampleTemplate> AllPlateSampleTemplates => _systemPlateSampleTemplates.Union(_userPlateSampleTemplates);

        public bool OctaveEnabled { get; set; }
        public bool RnDEnabled { get; set; }

        public int MaxPlatesToShowInHeatmap { get; set; }

        /// <summary>
        /// Works as add-or-replace within one list: any template with the same Guid in the chosen
        /// list is removed before the new one is appended. A template with that Guid in the other
        /// list stays.
        /// </summary>
        public void AddSampleTemplate(PlateSampleTemplate template, bool user)
        {
            RemoveSampleTemplate(template.Guid, user);
            if (user)
            {
                _userPlateSampleTemplates.Add(template);
            }
            else
            {
                _systemPlateSampleTemplates.Add(template);
            }
        }

        public void RemoveSampleTemplate(Guid guid, bool user)
        {
            if (user)
            {
                _userPlateSampleTemplates.RemoveAll(x => x.Guid == guid);
            }
            else
            {
                _systemPlateSampleTemplates.RemoveAll(x => x.Guid == guid);
            }
        }

        /// <summary>
        /// For Flex, copies every mapping of mainPanelType, retypes it as subPanelType and appends
        /// " " plus the type name. For example, "Plasma" of type Flex becomes "Plasma
        /// FlexFootprint" of type FlexFootprint. Does nothing unless RnDEnabled is true.
        /// </summary>
        void AddIFCMappingForSubPanelType(List<IFCMapping> mappings, PanelType mainPanelType, PanelType subPanelType)
        {
            if (RnDEnabled && mainPanelType == PanelType.Flex)
            {
                // The deep copy is needed because the lambda below mutates PanelType and Name;
                // without it the original Flex mappings would be renamed too.
                IList<IFCMapping> copy = Common.CreateDeepCopyNoAttr<IList<IFCMapping>>(mappings.Where(x => x.PanelType == mainPanelType).ToList());
                // Copies always go to the system list, whatever list the source mappings went to,
                // and they skip the duplicate check in AddPlateMappings.
                _systemPlateMappings.AddRange(copy.Select(c =>
                {
                    c.PanelType = subPanelType;
                    c.Name += " " + subPanelType;
                    return c;
                }));
            }
        }

        /// <summary>
        /// Parses a JSON array of mappings. A JSON null gives an empty list. Each mapping is added
        /// only after the duplicate check.
        /// </summary>
        public void AddPlateMappings(string jsonText, bool user)
        {
            List<IFCMapping> mappings = (JsonConvert.DeserializeObject<IFCMapping[]>(jsonText) ?? Array.Empty<IFCMapping>()).ToList();
            {
                foreach (IFCMapping mapping in mappings)
                {
                    // AllIFCMappings already contains entries added earlier in this same loop, so
                    // a repeat inside one JSON array also throws. Mappings before the repeat stay
                    // added.
                    if (AllIFCMappings.Any(x => x.Name == mapping.Name && x.MappingType == mapping.MappingType && x.IFCType == mapping.IFCType))
                    {
                        throw new BBInputException("Mapping already exists with name, type and IFC");
                    }
                    if (user)
                        _userPlateMappings.Add(mapping);
                    else
                        _systemPlateMappings.Add(mapping);
                }
            }

            // Receives the freshly parsed list, so only mappings from this call are copied.
            AddIFCMappingForSubPanelType(mappings, PanelType.Flex, PanelType.FlexFootprint); // add Flex footprint if RnD
        }

        public void AddBlackberryQCControl(IQCControl qCControl)
        {
            _allQcControls.Add(qCControl);
        }

        /// <summary>
        /// Builds a Panel from the panel node and one datafile version node, and records the file
        /// name without extension and the full path. It then runs the type-specific checks and the
        /// duplicate check before storing the panel. If either throws, nothing is stored. Otherwise
        /// the method returns the new panel.
        /// </summary>
        Panel LoadPanelXml(XmlNode node, XmlNode versionNode, string sourceFileFullPath, bool user)
        {
            Panel xmlPanel = new Panel(node, versionNode);
            xmlPanel.SourceFileName = Path.GetFileNameWithoutExtension(sourceFileFullPath);
            xmlPanel.SourceFileFullPath = sourceFileFullPath;
            switch (xmlPanel.PanelType)
            {
                case PanelType.Focus:
                    ChecksForFocusPanel(xmlPanel);
                    break;
                case PanelType.Target48:
                    ChecksForTarget48Panel(xmlPanel);
                    break;
                case PanelType.Target96:
                    ChecksForTarget96Panel(xmlPanel);
                    break;
                case PanelType.FlexFootprint:
                case PanelType.Flex:
                    ChecksForFlexPanel(xmlPanel);
                    break;
            }

            // A panel counts as a duplicate only when name, version and type all match, so the
            // same name with a new version is accepted.
            if (AllPanels.Any(x => x.Name == xmlPanel.Name && x.Version == xmlPanel.Version && x.PanelType == xmlPanel.PanelType))
            {
                throw new BBInputException("Panel already exists with name/type and version");
            }
            if (user)
                _userPanels.Add(xmlPanel);
            else
                _systemPanels.Add(xmlPanel);
            return xmlPanel;
        }

        /// <summary>
        /// Only the highest Index among non-null assays is compared with 95, so indexes 0 to 95
        /// pass. The other indexes are not checked. If there are no non-null assays, Max throws
        /// InvalidOperationException.
        /// </summary>
        private static void ChecksForTarget96Panel(Panel xmlPanel)
        {
            if (xmlPanel.PanelType == PanelType.Target96 && xmlPanel.Assays.Where(x => x != null).Max(x => (int)x.Index) != 95)
            {

                throw new BBInputException("Target 96 panels require all 96 assays to be defined in order, even if an assay inlet is empty");
            }
        }

        /// <summary>
        /// Same rule as the Target96 check, with 47 as the required highest index for 48 assays.
        /// </summary>
        void ChecksForTarget48Panel(Panel xmlPanel)
        {
            if (xmlPanel.Assays.Where(x => x != null).Max(x => (int)x.Index) != 47)
            {
                throw new BBInputException("Target 48 panels require all 48 assays to be defined in order, even if an assay inlet is empty");
            }
        }

        /// <summary>
        /// Requires a highest index of 23, which with zero-based indexes means 24 assays.
        /// </summary>
        private static void ChecksForFocusPanel(Panel xmlPanel)
        {
            if (xmlPanel.Assays.Where(x => x != null).Max(x => (int)x.Index) != 23)
            {
                throw new BBInputException("Focus panels require all 24 assays to be defined in order, even if an assay inlet is empty");
            }
        }

        /// <summary>
        /// Applies to both Flex and FlexFootprint. Count includes null entries in Assays.
        /// </summary>
        private static void ChecksForFlexPanel(Panel xmlPanel)
        {
            if (xmlPanel.Assays.Count < 4)
            {
                throw new BBInputException("Flex panels require at least 4 assays");
            }

            int[] IC_indexes = { 6, 19, 29 };
            // make sure there are at least 3 inc for flex
            int num_ics = IC_indexes.Count(pos => xmlPanel.Assays.Any(x => x != null && x.Index == pos && x.InternalControl));
            if (num_ics != 3)
            {
                throw new BBInputException($"Flex panel is missing Internal Control(s)");
            }
        }

        /// <summary>
        /// Parses the XML; LoadXml throws XmlException on malformed text. It returns every panel
        /// loaded, in load order. Any exception from LoadPanelXml stops the loop, but panels
        /// already stored stay stored.
        /// </summary>
        public IEnumerable<Panel> LoadPanelDataFileXML(string xmlString, string sourceFileFullPath, bool user)
        {
            var retVal = new List<Panel>();

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);


            // new format allows multiple datafiles in one file
            if (xmlDoc.DocumentElement != null)
            {
                // process the datafile sub nodes version first
                foreach (XmlNode panelNode in xmlDoc.DocumentElement.SelectNodes("panel"))
                {
                    // Each datafile child of a panel element becomes a separate Panel version, all
                    // sharing that panel node.
                    XmlNodeList versionNodes = panelNode.SelectNodes("datafile");
                    if (versionNodes != null)
                    {
                        foreach (XmlNode versionNode in versionNodes)
                        {
                            Panel panel = LoadPanelXml(panelNode, versionNode, sourceFileFullPath, user);
                            if (panel != null)
                            {
                                retVal.Add(panel);
                            }
                        }
                    }
                }

                // if no datafile node then assume it is a single file datafile element
                foreach (XmlNode versionNode in xmlDoc.DocumentElement.SelectNodes("datafile"))
                {
                    // Only under RnD, a Flex panel also gets a footprint copy, loaded before
                    // the main panel itself.
                    if(xmlDoc.DocumentElement.SelectNodes("paneltype")[0] != null
                        && Enum.TryParse(xmlDoc.DocumentElement.SelectNodes("paneltype")[0].InnerText, true, out PanelType paneltype)
                        && paneltype == PanelType.Flex && RnDEnabled) // re-create Flex footprint
                    {
                        // The clone keeps the original root untouched, so the main panel loaded
                        // afterwards still reads the Flex type, name and sn.
                        var footprintNode = CopyNodeAndChangeToPanelType(xmlDoc.DocumentElement, PanelType.FlexFootprint);
                        // The "-Footprint" suffix on name and on the sn attribute keeps the copy's
                        // name distinct from the main panel. Its type already differs in any case.
                        footprintNode.SelectNodes("name")[0].InnerText = $"{footprintNode.SelectNodes("name")[0].InnerText}-Footprint";
                        footprintNode.SelectNodes("@sn")[0].InnerText = $"{footprintNode.SelectNodes("@sn")[0].InnerText}-Footprint";
                        Panel panel = LoadPanelXml(footprintNode, versionNode, sourceFileFullPath, user);
                        if (panel != null)
                        {
                            retVal.Add(panel);
                        }
                    }

                    Panel panel2 = LoadPanelXml(xmlDoc.DocumentElement, versionNode, sourceFileFullPath, user);
                    if (panel2 != null)
                    {
                        retVal.Add(panel2);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// CloneNode(true) deep-copies the node with its children and attributes. Only the first
        /// paneltype child of the copy is rewritten.
        /// </summary>
        XmlNode CopyNodeAndChangeToPanelType(XmlNode datafileNode, PanelType flexFootprint)
        {
            XmlNode result = datafileNode.CloneNode(true);
            result.SelectNodes("paneltype")[0].InnerText = flexFootprint.ToString();
            return result;
        }

        /// <summary>
        /// Matches on SourceFileName, which holds the file name without extension, with a
        /// case-sensitive comparison, and touches user panels only. Returns the removed panels.
        /// </summary>
        public List<Panel> RemoveUserPanelDataFileXML(string sourceFilename)
        {
            var ret = _userPanels.Where(x => x.SourceFileName == sourceFilename).ToList();
            _userPanels.RemoveAll(x => x.SourceFileName == sourceFilename);

            return ret;
        }


        /// <summary>
        /// Compares file names case-insensitively by upper-casing both sides, unlike the panel
        /// removal above.
        /// </summary>
        public List<IQCControl> RemoveQCControlDataFile(string sourceFilename)
        {
            var ret = _allQcControls.Where(x => x.FileName.ToUpper() == sourceFilename.ToUpper()).ToList();
            _allQcControls.RemoveAll(x => x.FileName.ToUpper() == sourceFilename.ToUpper());

            return ret;
        }


        /// <summary>
        /// Parses a JSON array of templates. It normalizes control well names by panel type and
        /// marks each template as system or user before appending. Unlike AddSampleTemplate, it
        /// does not remove existing templates with the same Guid.
        /// </summary>
        public void LoadSamplePlateTemplates(string jsonText, bool user)
        {
            var data = (JsonConvert.DeserializeObject<PlateSampleTemplate[]>(jsonText) ?? Array.Empty<PlateSampleTemplate>()).ToList();

            // replace old names with the new names
            foreach (var template in data)
            {
                // For these types every control variant collapses to "Control". For example,
                // "control2" becomes "Control".
                if (template.PanelType == PanelType.Target48 || template.PanelType == PanelType.Flex)
                {
                    foreach (var well in template.SampleWells)
                    {
                        if (well.SampleType.ToLower().StartsWith("control"))
                        {
                            well.SampleType = "Control";
                        }
                    }
                }
                else if (template.PanelType == PanelType.Target96)
                {
                    foreach (var well in template.SampleWells)
                    {
                        if (well.SampleType.ToLower().StartsWith("control"))
                        {
                            well.SampleType = "Control";
                        }
                    }
                }
                else if (template.PanelType == PanelType.Focus)
                {
                    foreach (var well in template.SampleWells)
                    {
                        if (well.SampleType.ToLower().StartsWith("control"))
                        {
                            // Focus keeps the control number, case-insensitively. For example,
                            // "CONTROL3" becomes "Control3". Any other "control" name, such as
                            // "control5", throws before any template from this call is stored.
                            switch (well.SampleType.ToLower())
                            {
                                case "control1":
                                    well.SampleType = "Control1";
                                    break;
                                case "control2":
                                    well.SampleType = "Control2";
                                    break;
                                case "control3":
                                    well.SampleType = "Control3";
                                    break;
                                case "control4":
                                    well.SampleType = "Control4";
                                    break;
                                default:
                                    throw new Exception("Invalid sample control name in sample plate template");
                            }
                        }
                    }
                }
            }

            // SystemTemplate is the inverse of the user flag, set on every template from this
            // call.
            data.ForEach(x => x.SystemTemplate = !user);
            if (user)
            {
                _userPlateSampleTemplates.AddRange(data);
            }
            else
            {
                _systemPlateSampleTemplates.AddRange(data);
            }
        }
    }

}
