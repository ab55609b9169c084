using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace PrilaLix
{
    /// <summary>Holds information about a panel. Compatible with JSON serialization.</summary>
    /// <seealso cref="System.IComparable" />
    /// <seealso cref="System.IDisposable" />
    /// <seealso cref="System.IEquatable&lt;PrilaLix.Panel&gt;" />
    public class Panel : IComparable, IDisposable, IEquatable<Panel>
    {
        /// <summary>
        /// Keys are lower-cased LorlemexID and ShortName values, filled only by
        /// CreateLookupDictionary; the field is private, so JSON serialization skips it and Clone
        /// must rebuild it.
        /// </summary>
        private Dictionary<string, Assay> AssayDictionary = new Dictionary<string, Assay>();

        /// <summary>Gets or sets the name.</summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>Gets the hash code.</summary>
        /// <value>The hash code.</value>
        public int HashCode { get; private set; }

        /// <summary>Gets the unique id.</summary>
        /// <value>The unique id. Serializable.</value>
        public Guid GUID { get; set; } = Guid.NewGuid();

        /// <summary>Gets or sets the name of the source file.</summary>
        /// <value>The name of the source file.</value>
        public string SourceFileName { get; set; }

        /// <summary>Gets or sets the full path to the source file.</summary>
        /// <value>The source file full path.</value>
        public string SourceFileFullPath { get; set; }

        /// <summary>Returns a comma seperated string of all assays in the panel sorted by index.</summary>
        public string AssayNames
        {
            get
            {
                StringBuilder assayNames = new StringBuilder();
                int i = 0;
                // An assay is listed by LorlemexID when it has one, otherwise by ShortName, and
                // skipped when it has neither. The comma depends on position in Assays, not on
                // whether a later name is written.
                foreach (var assay in Assays)
                {
                    if (!string.IsNullOrEmpty(assay.LorlemexID))
                    {
                        assayNames.Append(assay.LorlemexID);

                        if (i < Assays.Count - 1)
                        {
                            assayNames.Append(",");
                        }
                    }
                    else if(!string.IsNullOrEmpty(assay.ShortName))
                    {
                        assayNames.Append(assay.ShortName);

                        if (i < Assays.Count - 1)
                        {
                            assayNames.Append(",");
                        }
                    }
                    i++;
                }
                return assayNames.ToString();
            }
        }

        /// <summary>Gets or sets the short name.</summary>
        /// <value>The short name.</value>
        public string ShortName { get; set; } // same as panel name

        /// <summary>Gets or sets the version.</summary>
        /// <value>The version.</value>
        public int Version { get; set; }

        /// <summary>Gets or sets the category.</summary>
        /// <value>The category.</value>
        public string Category { get; set; }

        /// <summary>Gets or sets the detection.</summary>
        /// <value>The detection.</value>
        public string Detection { get; set; }

        /// <summary>Gets or sets the assays.</summary>
        /// <value>The assays.</value>
        public List<Assay> Assays { get; set; }

        /// <summary>Gets or sets the name of the plate ANOVA NPX.</summary>
        /// <value>The name of the plate ANOVA NPX.</value>
        public AnovaResult PlateAnovaNPX { get; set; }

        /// <summary>Gets or sets the name of the row ANOVA NPX.</summary>
        /// <value>The name of the row ANOVA NPX.</value>
        public AnovaResult RowAnovaNPX { get; set; }

        /// <summary>Gets or sets the name of the col ANOVA NPX.</summary>
        /// <value>The name of the col ANOVA NPX.</value>
        public AnovaResult ColAnovaNPX { get; set; }

        /// <summary>Gets or sets the name of the plate ANOVA ct.</summary>
        /// <value>The name of the plate ANOVA ct.</value>
        public AnovaResult PlateAnovaCt { get; set; }

        /// <summary>Gets or sets the name of the row ANOVA ct.</summary>
        /// <value>The name of the row ANOVA ct.</value>
        public AnovaResult RowAnovaCt { get; set; }

        /// <summary>Gets or sets the name of the col ANOVA ct.</summary>
        /// <value>The name of the col ANOVA ct.</value>
        public AnovaResult ColAnovaCt { get; set; }

        /// <summary>Gets or sets the type of the panel.</summary>
        /// <value>The type of the panel.</value>
        public PanelType PanelType { get; set; }

        /// <summary>Gets or sets the lot number.</summary>
        /// <value>The lot number.</value>
        public string LotNumber { get; set; }

        /// <summary>Initializes a new instance of the <see cref="Panel"/> class.</summary>
        internal Panel()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="Panel"/> class.</summary>
        /// <param name="name">The name.</param>
        /// <param name="assayNames">The assay names.</param>
        public Panel(string name, string[] assayNames)
        {
            ShortName = name;
            Name = name;
            Version = 1001;

            Category = "";
            Detection = "N/A";

            Assays = new List<Assay>();
            // Indexes start at 0 in list order. DisplayIndex starts at 1 and is assigned later.
            short i = 0;
            bool icFound = false;
            foreach (string assayName in assayNames)
            {
                var curAssay = new Assay(i++, assayName) {Panel = this};
                Assays.Add(curAssay);

                if (!icFound && curAssay.InternalControl)
                {
                    icFound = true;
                }
            }
            // The fallback below runs only when no assay was flagged as an internal control from
            // its name alone. It then matches Name against fixed literals and renames every match.
            if (!icFound) // no ic - try short name
            {
                foreach (Assay curAssay in Assays)
                {
                    // this is PanelGUI panel
                    if (curAssay.Name == "104")
                    {
                        curAssay.Name = "Inc Ctrl 1";
                        curAssay.ShortName = "Inc Ctrl 1";
                        curAssay.InternalControl = true;
                    }

                    // this is PanelGUI panel
                    if (curAssay.Name == "119" || curAssay.Name == "572")
                    {
                        curAssay.Name = "Ext Ctrl";
                        curAssay.ShortName = "Ext Ctrl";
                        curAssay.InternalControl = true;
                    }

                    // this is PanelGUI panel
                    if (curAssay.Name == "146")
                    {
                        curAssay.Name = "Inc Ctrl 2";
                        curAssay.ShortName = "Inc Ctrl 2";
                        curAssay.InternalControl = true;
                    }

                    // this is PanelGUI panel
                    if (curAssay.Name == "147")
                    {
                        curAssay.Name = "Det Ctrl";
                        curAssay.ShortName = "Det Ctrl";
                        curAssay.InternalControl = true;
                        curAssay.InternalControl = true;
                    }

                }
            }

            // This must run after the fallback above, because DisplayName is built from the
            // ShortName that the fallback may overwrite.
            ChangeAssayDisplayName1ToN(Assays);
            // The size guess uses the total count, including controls. For example, 24 assays give
            // Focus, 25 to 48 give Target48, and 49 or more give Target96.
            if (PanelType == PanelType.None)
            {
                if (Assays.Count <= 24)
                {
                    PanelType = PanelType.Focus;
                }
                else if (Assays.Count <= 48)
                {
                    PanelType = PanelType.Target48;
                }
                else
                {
                    PanelType = PanelType.Target96;
                }
            }
            
            // Name and ShortName are the same here, so panels built from the same name and version
            // share this value.
            HashCode = ($"{ShortName} {Name} {Version}").GetHashCode();
        }

        /// <summary>Initializes a new instance of the <see cref="Panel"/> class.</summary>
        /// <param name="panelNode">The panel node.</param>
        /// <param name="versionNode">The version node.</param>
        public Panel(XmlNode panelNode, XmlNode versionNode)
        {
            // Each of these lookups indexes [0] directly, so a missing attribute or element throws
            // rather than leaving a default. A version that is not an integer makes int.Parse
            // throw.
            ShortName = panelNode.SelectNodes("@sn")[0].InnerText;
            Name = panelNode.SelectNodes("name")[0].InnerText;
            Version = int.Parse(versionNode.SelectNodes("@version")[0].InnerText);
            Category = panelNode.SelectNodes("category")[0].InnerText;
            Detection = panelNode.SelectNodes("detection")[0].InnerText;

            // A paneltype element that is present must parse case-insensitively to a PanelType, or
            // loading fails. When the element is absent or repeated, the panel falls back to
            // Focus.
            if (panelNode.SelectNodes("paneltype").Count == 1)
            {
                string paneStr = panelNode.SelectNodes("paneltype")[0].InnerText;
                if (string.IsNullOrEmpty(paneStr))
                {
                    throw new LorlemexException("No valid Paneltype", LorlemexExceptionType.CouldNotLoadPanelError);
                }

                if (Enum.TryParse(paneStr, true, out PanelType type))
                {
                    PanelType = type;
                }
                else
                {
                    throw new LorlemexException("No valid Paneltype", LorlemexExceptionType.CouldNotLoadPanelError);
                }
            }
            else
            {
                PanelType = PanelType.Focus;
            }

            // PanelType must be set before this call, because InitAssays reads it to decide
            // whether to keep assays that have no short name.
            InitAssays(panelNode, versionNode);
            HashCode = ($"{ShortName} {Name} {Version}").GetHashCode();
        }

        /// <summary>Creates a new Panel instance identical to this one.</summary>
        /// <returns>Cloned panel.</returns>
        public Panel Clone()
        {
            // serialize and deserialize to clone all panel data incl assays
            Panel np = JsonConvert.DeserializeObject<Panel>(JsonConvert.SerializeObject(this));
            // Deserialization leaves the lookup dictionary empty, so it is rebuilt from the copied
            // assays.
            np.CreateLookupDictionary();
            // Assigned explicitly so the clone carries the same GUID as the source panel.
            np.GUID = GUID; // preserve the original panels guid
            // Back-references are pointed at the clone, so the assays do not refer to the source
            // panel.
            np.Assays.ForEach(x => x.Panel = np);
            // HashCode has a private setter, which Newtonsoft.Json does not populate by default,
            // so it is copied by hand. The quality-control metrics are private and are not copied,
            // so the clone starts with none.
            np.HashCode = HashCode;
            return np;
        }

        /// <summary>Creates the lookup dictionary.</summary>
        public void CreateLookupDictionary()
        {
            AssayDictionary = new Dictionary<string, Assay>();
            foreach (var assay in Assays)
            {
                // Blank LorlemexIDs get no key. If a ShortName equals another assay's LorlemexID,
                // whichever is written later in list order wins. A null ShortName throws here.
                if (!string.IsNullOrWhiteSpace(assay.LorlemexID))
                {
                    AssayDictionary[assay.LorlemexID.ToLower()] = assay;
                }
                AssayDictionary[assay.ShortName.ToLower()] = assay;
            }
            
        }

        private void InitAssays(XmlNode assaysNode, XmlNode versionNode)
        {
            short i = 0;
            Assays = new List<Assay>();
            // i advances for every assay node, including skipped ones, so kept assays can have
            // gaps in Index. Each assay node must have an sn attribute, or .Value throws.
            foreach (XmlNode tmp2 in assaysNode.SelectSingleNode("assays"))
            {
                XmlNode catNode = versionNode.SelectSingleNode("assay[@sn=" + GetXPathString(tmp2.SelectSingleNode("@sn").Value) + "]");
                var curAssay = new Assay(tmp2, catNode)
                                   {Version = Version, Index = i++, Panel = this};
                // An assay without a ShortName is kept only on FlexFootprint panels.
                if (!string.IsNullOrEmpty(curAssay.ShortName))
                {
                    Assays.Add(curAssay);
                }
                else if (curAssay.Panel.PanelType == PanelType.FlexFootprint)
                {
                    Assays.Add(curAssay);
                }
            }

            ChangeAssayDisplayName1ToN(Assays);
        }

        /// <summary>Gets the XPath string.</summary>
        /// <param name="attributeValue">The attribute value.</param>
        /// <returns>XPath safe string, wraps it in quotes.</returns>
        private static string GetXPathString(string attributeValue)
        {
            // Despite their names, these flags are true when the quote is present. For example, ab
            // gives 'ab', a'b gives "a'b", and a'b"c gives concat("a'",'b"','c').
            var containsNoSingleQuote = attributeValue.Contains("'");
            var containsNoDoubleQuote = attributeValue.Contains("\"");

            // It wasn't obvious from the XPath spec, but you can use either
            // single quote or double quote wrappers around your string. But
            // if your string contains one of the two, you'll have to use
            // the opposite quote to wrap it. If it contains both, you will
            // have to concatenate them using XPath's concat() function.
            if (!containsNoSingleQuote)
            {
                return "'" + attributeValue + "'";
            }
            else if (!containsNoDoubleQuote)
            {
                return "\"" + attributeValue + "\"";
            }
            else
            {
                var sb = new StringBuilder("concat(");
                var token = new StringBuilder();

                foreach (var c in attributeValue)
                {
                    switch (c)
                    {
                        case '"':
                            sb.Append('\'');
                            sb.Append(token.ToString());
                            // Each chunk ends with the quote that closed it, wrapped in the
                            // opposite quote, followed by a comma.
                            sb.Append("\"',");
                            token.Length = 0;
                            break;

                        case '\'':
                            sb.Append('"');
                            sb.Append(token.ToString());
                            sb.Append("'\",");
                            token.Length = 0;
                            break;

                        default:
                            token.Append(c);
                            break;
                    }
                }

                if (token.Length != 0)
                {
                    sb.Append("'");
                    sb.Append(token);
                    sb.Append("')");
                }
                else
                {
                    // The input ended on a quote, so the trailing comma is replaced with the
                    // closing parenthesis.
                    sb[sb.Length - 1] = ')';
                }

                return sb.ToString();
            }
        }

        /// <summary>Dispose assays.</summary>
        public void Dispose()
        {
            // Only the assay list is emptied. The lookup dictionary and the quality-control
            // metrics keep their entries.
            Assays.Clear();
        }

        /// <summary>Gets the assay from CSV header.</summary>
        /// <param name="assayHeader">The assay header.</param>
        /// <returns>Assay.</returns>
        public Assay GetAssayFromCSVHeader(string assayHeader)
        {
            // A header without an underscore can match a ShortName, ignoring case. Otherwise only
            // the part before the first underscore is compared to the LorlemexID,
            // case-sensitively. A null LorlemexID on any assay that is checked throws.
            string[] parts = assayHeader.Split('_');
            foreach (Assay assay in Assays)
            {
                if (parts.Length == 1 && assay.ShortName.ToUpper().Equals(parts[0].ToUpper())) //BDNF, IL-8, etc.
                {
                    return assay;
                }

                if (assay.LorlemexID.Equals(parts[0])) //OID00002, OID00003, etc.
                {
                    return assay;
                }

            } //foreach
            return null;
        }

        /// <summary>Gets the assay from CSV header.</summary>
        /// <param name="assayName">Name of the assay.</param>
        /// <returns>Assay.</returns>
        public Assay GetAssayFromHeader(string assayName)
        {
            foreach (Assay assay in Assays)
            {
                // Only ShortName is lower-cased, so the caller must pass assayName already in
                // lower case or nothing will match.
                if (assay.ShortName.ToLower().Equals(assayName))
                {
                    return assay;
                }
            }
            return null;
        }

        /// <summary>Gets the assay from unknown.</summary>
        /// <param name="assayName">Name of the assay.</param>
        /// <returns>Assay.</returns>
        public Assay GetAssayFromUnknown(string assayName)
        {
            foreach (Assay assay in Assays)
            {
                // Same rule as GetAssayFromHeader, but compared against Name: the argument must
                // already be lower case.
                if (assay.Name.ToLower().Equals(assayName))
                {
                    return assay;
                }
            }
            return null;
        }

        /// <summary>Gets the assay from Lorlemex ID.</summary>
        /// <param name="lorlemexID">The lorlemex ID.</param>
        /// <returns>Assay.</returns>
        public Assay GetAssayFromLorlemexID(string lorlemexID)
        {
            // Blank IDs return null rather than matching assays whose LorlemexID is also blank.
            if (!string.IsNullOrWhiteSpace(lorlemexID))
            {
                foreach (Assay assay in Assays)
                {
                    if (assay.LorlemexID == lorlemexID)
                    {
                        return assay;
                    }
                }
            }
            return null;
        }

        /// <summary>Gets the assay from index.</summary>
        /// <param name="assayIndex">Name of the assay.</param>
        /// <returns>Assay.</returns>
        public Assay GetAssayFromIndex(int assayIndex)
        {
            foreach (Assay assay in Assays)
            {
                // Index is the 0-based load position, not the 1-based DisplayIndex.
                if (assay.Index == assayIndex)
                {
                    return assay;
                }
            }
            return null;
        }

        /// <summary>Changes the display name of the assay.</summary>
        /// <param name="assays">The assays.</param>
        private static void ChangeAssayDisplayName1ToN(IEnumerable<Assay> assays)
        {
            int i = 1;
            foreach (Assay curAssay in assays)
            {
                // Numbering follows list order starting at 1. For example, the third assay with
                // ShortName IL-8 becomes "3. IL-8".
                curAssay.DisplayName = $"{i}. {curAssay.ShortName}";
                curAssay.DisplayIndex = i;
                i++;
            }
        }

        /// <summary>Returns name of panel.</summary>
        /// <returns>string.</returns>
        public override string ToString()
        {
            return $"{Name} (v.{Version})";
        }

        /// <summary>Returns a hash code for this instance.</summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            return HashCode;
        }

        /// <summary>Determines whether the specified object is equal to this instance.</summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj is Panel)
            {
                // Two panels count as equal when their cached hash codes match, that is, when
                // ShortName, Name and Version matched at construction time. This is not the rule
                // Equals(Panel) uses.
                return GetHashCode().Equals(obj.GetHashCode());
            }
            else
            {
                return base.Equals(obj);
            }
        }

        /// <summary>Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.</summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>A value that indicates the relative order of the objects being compared. The return value has the following meanings:
        /// <list type="table"><listheader><term> Value</term><description> Meaning</description></listheader><item><term> Less than zero</term><description> This instance precedes <paramref name="obj">obj</paramref> in the sort order.</description></item><item><term> Zero</term><description> This instance occurs in the same position in the sort order as <paramref name="obj">obj</paramref>.</description></item><item><term> Greater than zero</term><description> This instance follows <paramref name="obj">obj</paramref> in the sort order.</description></item></list>
        /// </returns>
        public int CompareTo(object obj)
        {
            if (obj is Panel)
            {
                // Order is by Name only, using culture-sensitive comparison. A non-panel argument
                // always sorts after this panel.
                return Name.CompareTo(((Panel)obj).Name);
            }
            else
            {
                return -1;
            }
        }

        /// <summary>Indicates whether the current object is equal to another object of the same type.</summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>true if the current object is equal to the <paramref name="other">other</paramref> parameter; otherwise, false.</returns>
        public bool Equals(Panel other)
        {
            if (other == null)
            {
                return false;
            }         

            // Equality here means the same Name and Version, as formatted by ToString; ShortName
            // is ignored.
            return ToString().Equals(other.ToString());
        }

        public class QualityControlMetrics
        {
            public double RatioDevNegCtrlAssays { get; }
            public double RatioDevPlateCtrlAssays { get; }
            public double MadAmpCtrl { get; }
            public double MadIncCtrl { get; }

            public QualityControlMetrics(double deviationNegativeControlAssays, 
                                         double deviationPlateControlAssays, 
                                         double madAmplificationControl, 
                                         double madIncubationControl)
            {
                RatioDevNegCtrlAssays = deviationNegativeControlAssays;
                RatioDevPlateCtrlAssays = deviationPlateControlAssays;
                MadAmpCtrl = madAmplificationControl;
                MadIncCtrl = madIncubationControl;
            }
        }

        /// <summary>
        /// Holds one entry per block. The dictionary is readonly and is not serialized.
        /// </summary>
        private readonly Dictionary<Block, QualityControlMetrics> _qualityControlMetrics = new Dictionary<Block, QualityControlMetrics>();

        public QualityControlMetrics QualityControl(Block block)
        {
            if (_qualityControlMetrics.ContainsKey(block))
            {
                return _qualityControlMetrics[block];
            }
            return null;
        }

        /// <summary>
        /// The live dictionary is returned, so callers who change it change this panel's metrics.
        /// </summary>
        public Dictionary<Block, QualityControlMetrics> QualityControls()
        {
            return _qualityControlMetrics;
        }


        /// <summary>
        /// A second call for the same block replaces its metrics. A null block throws.
        /// </summary>
        public void SetQualityControl(Block block, QualityControlMetrics qualityControl)
        {
            if (_qualityControlMetrics.ContainsKey(block))
            {
                _qualityControlMetrics[block] = qualityControl;
            }
            else
            {
                _qualityControlMetrics.Add(block, qualityControl);
            }
        }

        public bool IsSystemPanel()
        {
            // Only the exact, case-sensitive file name "default" counts.
            return (SourceFileName!=null && SourceFileName == "default");
        }

    }
}
