/*
 * Parses panel definition XML once, at construction, into a lookup by panel ShortName and then by
 * Version. It also matches a set of assay names to one of those panels. Each child of the root
 * element is a panel, and each of its datafile children builds one Panel version.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;

namespace PrilaLix
{
    public class PanelFactory
    {
        private readonly Dictionary<string, Dictionary<int, Panel>> _panels;

        public PanelFactory(string xmlData)
        {
            this._panels = this.InitializePanels(xmlData);
        }

        public Dictionary<string, Dictionary<int, Panel>> Panels => this._panels;

        public Panel IdentifyPanel(string[] assayNames)
        {
            // Each non-empty name contributes its part before the first '_', and the parts are
            // joined by commas. For example, {"IL6_P05231", "", "TNF_P01375"} gives "IL6,TNF".
            // This is compared exactly, order included, with AssayNames. The first match in
            // dictionary enumeration wins, and null means no panel matched.
            string target = string.Join(",", from str in assayNames where str.Length > 0 select str.Split('_')[0]);

            foreach (Dictionary<int, Panel> dict in this.Panels.Values)
            {
                foreach (KeyValuePair<int, Panel> kVP in dict)
                {
                    if (kVP.Value.AssayNames == target)
                    {
                        return kVP.Value;
                    }
                }
            }

            return null;
        }

        private Dictionary<string, Dictionary<int, Panel>> InitializePanels(string xmlString)
        {
            XmlDocument projectXml = new XmlDocument();
            projectXml.LoadXml(xmlString);

            Dictionary<string, Dictionary<int, Panel>> panels = new Dictionary<string, Dictionary<int, Panel>>();

            foreach (XmlNode panelNode in projectXml.DocumentElement.ChildNodes)
            {
                foreach (XmlNode versionNode in panelNode.SelectNodes("datafile"))
                {
                    Panel panel = new Panel(panelNode, versionNode);

                    Dictionary<int, Panel> panelVersions = null;
                    if (panels.ContainsKey(panel.ShortName))
                    {
                        panelVersions = panels[panel.ShortName];
                    }

                    if (panelVersions == null)
                    {
                        panelVersions = new Dictionary<int, Panel>();
                        panels.Add(panel.ShortName, panelVersions);
                    }

                    // A second datafile with the same Version under one ShortName makes
                    // Dictionary.Add throw an ArgumentException.
                    panelVersions.Add(panel.Version, panel);
                }
            }

            return panels;
        }
    }
}
