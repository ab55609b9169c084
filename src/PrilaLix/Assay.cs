/*
 * Models one assay of a panel: its place on a 12-column grid, its control status and the
 * calibration and QC settings read from a panel definition. An assay comes from the parameterless
 * constructor for serialization, from the name-based constructor (directly or through Create,
 * which also sets Block and Type), or from the XML constructor, which reads a definition node plus
 * one version node. The control-role properties combine Type with the name. Panel is attached
 * afterwards, and GetHashCode depends on it. QC warnings and a negative-control z-score are stored
 * later through setter and getter method pairs.
 */
using System.Xml;
using System;
using System.Collections.Generic;

namespace PrilaLix
{
    public class Assay : IDisposable
    {
        /// <summary>
        /// Backing field of MaxLOD. The name-based constructor, and the XML one for a non-empty sn,
        /// start it at NaN. A NaN limit makes any "below MaxLOD" comparison false.
        /// </summary>
        private double _maxLoD;
        /// <summary>
        /// Count stored by SetQualityControlWarnings. HasQualityControlWarnings is true for any
        /// nonzero value, negatives included.
        /// </summary>
        private int _qualityControlWarnings = 0;
        private double _zScoreNegCtrl;
        public Panel Panel { get; set; }

        /// <summary>
        /// Follows the ShouldSerialize&lt;Property&gt; pattern that XmlSerializer and Json.NET look
        /// for, so Panel is always left out of serialized output.
        /// </summary>
        public bool ShouldSerializePanel()
        {
            return false;
        }

        /// <summary>
        /// The name-based constructor sets this when the name has exactly one '_' with nothing
        /// after it. The XML constructor sets it when an obsolete element is present.
        /// </summary>
        public bool Obsolete { get; set; }
        /// <summary>
        /// Block and Type are get-only, so only the private constructor reached through Create
        /// assigns them. Every other constructor leaves Block null and Type at its default value.
        /// </summary>
        public Block Block { get; }
        public AssayType Type { get; }
        /// <summary>
        /// Index is laid out 12 per row, so Index 50 gives Row 4 and Column 2.
        /// </summary>
        public int Row{ get { return Index / 12; } }
        public int Column { get { return Index % 12; } }
        public string Unit { get; set; }
        /// <summary>
        /// Indices below 48 map to themselves. From 48 on, each group of six, i to i+5, maps to i+6
        /// down to i+1. For example, 48..53 give 54..49, and Index 50 gives 102 - 50 = 52. The last
        /// branch maps 90..95 to 96..91.
        /// </summary>
        public int InletIndex { get {
            if (Index < 48)
                return Index;

            if (Index < 54)
                return 102 - Index;

            if (Index < 60)
                return 114 - Index;

            if (Index < 66)
                return 126 - Index;

            if (Index < 72)
                return 138 - Index;

            if (Index < 78)
                return 150 - Index;

            if (Index < 84)
                return 162 - Index;

            if (Index < 90)
                return 174 - Index;

            return 186 - Index;
        } }

        public bool Hidden { get; set; }
        /// <summary>
        /// The name-based constructor sets this when the name contains "ctrl" in any case. The
        /// name-based role checks below only pass when it is set.
        /// </summary>
        public bool InternalControl { get; set; }
        /// <summary>
        /// Roles of the internal controls, from the AssayType of assays made by Create, else from
        /// the control's name: "Inc Ctrl" (incubation, on-target), "Amp"/"PCR" (amplification,
        /// PCR-target), "Det Ctrl" (detection) and "Ext Ctrl" (extension).
        /// </summary>
        public bool OntargetIC => Type == AssayType.IncubationControl || IsControlNamed("inc");
        public bool PCRTargetIC => Type == AssayType.AmplificationControl || IsControlNamed("amp") || IsControlNamed("pcr");
        /// <summary>
        /// Goes by name only, with no AssayType check. Only an internal control whose name starts
        /// with "det" qualifies.
        /// </summary>
        public bool DetectionIC => IsControlNamed("det");
        public bool ExtensionControl => Type == AssayType.ExtensionControl || IsControlNamed("ext");
        /// <summary>
        /// Uses Name, else ShortName, else the empty string. Leading spaces are trimmed and the
        /// text lowercased before the prefix test, so an internal control named " Amp Ctrl" matches
        /// "amp". A non-control never matches, whatever its name.
        /// </summary>
        private bool IsControlNamed(string prefix) => InternalControl && (Name ?? ShortName ?? "").TrimStart().ToLower().StartsWith(prefix);
        public double MaxLOD { get { return _maxLoD; }  set { _maxLoD = value; } }
        /// <summary>
        /// Set only by the XML constructor: ULOQ and LLOQ are each passed through
        /// DataPoint.Calculate4PL together with this assay.
        /// </summary>
        public double QuantifiedULOQ { get; set; }
        public double QuantifiedLLOQ { get; set; }
        public double MinLOD { get; set; }

        // Assay lines
        public short Index { get; set; }

        public double Version { get; set; }
        public string ShortName { get; set; }
        public string Name { get; set; }
        public double FixSD { get; set; }
        public double CorrectionFactor { get; set; }
        public double IPCCorrectionFactor { get; set; }
        public double NoIPCCorrectionFactor { get; set; }
        public string UniprotID { get; set; }
        public string LorlemexID { get; set; }
        public string WikipediaURL { get; set; }
        public string BiomarkID { get; set; }
        public double ParameterA { get; set; }
        public double ParameterB { get; set; }
        public double ParameterC { get; set; }
        public double ParameterD { get; set; }
        public double LLOQ { get; set; }
        public double ULOQ { get; set; }
        public double LLOD { get; set; }
        public double CalibratorCVThreshold { get; set; }
        public double ControlCVThreshold { get; set; }
        public double BackgroundCap { get; set; }
        public bool UseCalLow { get; set; }
        public bool UseCalMedium { get; set; }
        public bool UseCalHigh { get; set; }
        /// <summary>
        /// Keyed 1 to 4. The XML constructor fills all four keys, using NaN where cs{i}_exp is
        /// absent. The name-based constructor leaves both dictionaries empty.
        /// </summary>
        public Dictionary<int, double> CS_Expected { get; set; }
        public Dictionary<int, double> CS_Diff { get; set; }
        /// <summary>
        /// Stays 0 when cal_a_exp is absent. The matching _Diff value is read only when _exp
        /// exists, and the same holds for B and C.
        /// </summary>
        public double Cal_A_Expected { get; set; }
        public double Cal_A_Diff { get; set; }
        public double Cal_B_Expected { get; set; }
        public double Cal_B_Diff { get; set; }
        public double Cal_C_Expected { get; set; }
        public double Cal_C_Diff { get; set; }
        public bool NoIntensityNormalization { get; set; }

        public int DisplayIndex { get; set; }
        public String DisplayName { get; set; }

        /// <summary>
        /// Default contructor for serilization.
        /// </summary>
        internal Assay() { }
            
        /// <summary>
        /// Created assay from pasted text.
        /// </summary>
        /// <returns>A new instance (of type Assay) using custom construction.</returns>
        public static Assay Create(short index, string name, Block block, AssayType type) => new Assay( index,  name,  block, type);

        /// <summary>
        /// Runs the name-based constructor first, then assigns the get-only Block and Type.
        /// </summary>
        private Assay(short index, string name, Block block, AssayType type) : this(index, name)
        {
            this.Block = block;
            this.Type = type;
        }

        public Assay(short assayIndex, string assayName)
        {
            // assayName must not be null, or Split throws. Example: "X_Inc.Ctrl" splits into two
            // parts and takes "Inc.Ctrl", which becomes "Inc Ctrl". Because the name contains
            // "ctrl", that stays the ShortName and InternalControl is true.
            string[] names = assayName.Split('_');
            Index = assayIndex;

            // Only a name with exactly one '_' is split. "IL6_", with an empty second part, keeps
            // the whole name and is marked Obsolete. "A_B_C" and "IL6" keep the whole name and are
            // not obsolete.
            if (names.Length == 2 && names[1].Length > 0)
            {
                ShortName = names[1];
                Obsolete = false;
            }
            else if (names.Length == 2)
            {
                ShortName = assayName;
                Obsolete = true;
            }
            else
            {
                ShortName = assayName;
                Obsolete = false;
            }

            // For control assays, replace ".ctrl" with " Ctrl" for the short name
            int ctrlIndex = ShortName.ToLower().IndexOf(".ctrl");
            // Everything from ".ctrl" on is dropped, so "Inc.ctrl.v2" becomes "Inc Ctrl".
            if (ctrlIndex != -1)
            {
                ShortName = ShortName.Substring(0, ctrlIndex) + " Ctrl";
            }
            Name = assayName;
            this.MinLOD = Double.NaN;
            this.MaxLOD = Double.NaN;

            // A name containing "ctrl" indicates IPC/internal control
            this.InternalControl = (assayName.ToLower().Contains("ctrl"));

            // Non-control assays use the full name as short name
            if (!this.InternalControl)
            {
                // The split short name therefore survives only for controls. "IL6_P05231" ends
                // with ShortName equal to its full name, while any Obsolete set by the split still
                // stands.
                this.ShortName = this.Name;
            }

            //no info at this point so set default values
            LorlemexID = "";
            // LorlemexID is empty here too, but InternalControl has already been decided from the
            // name rather than from this ID.
            UniprotID = "";
            CS_Expected = new Dictionary<int, double>();
            CS_Diff     = new Dictionary<int, double>();
        }

        /// <summary>
        /// Builds an assay from its definition node and one version node. Unlike the name-based
        /// constructor, control status here comes from an empty LorlemexID. The elements name,
        /// UniprotID, LorlemexID, Wikipedia and BiomarkID in node, and FixSD, CfNoIPC and CfIPC in
        /// versionNode, must exist, or reading InnerText throws.
        /// </summary>
        public Assay(XmlNode node, XmlNode versionNode)
        {
            // A missing sn attribute makes SelectSingleNode return null, and this line throws.
            // When sn is empty nothing else is read: Name, CS_Expected and CS_Diff stay null, and
            // MinLOD and MaxLOD stay 0 rather than NaN.
            this.ShortName = node.SelectSingleNode("@sn").InnerText;

            if (this.ShortName != "")
            {
                this.Name = node.SelectSingleNode("name").InnerText;
                this.FixSD = Project.GetDouble(versionNode.SelectSingleNode("FixSD").InnerText, 0);
                this.NoIPCCorrectionFactor = Project.GetDouble(versionNode.SelectSingleNode("CfNoIPC").InnerText, 0);
                this.IPCCorrectionFactor = Project.GetDouble(versionNode.SelectSingleNode("CfIPC").InnerText, 0);
                this.UniprotID = node.SelectSingleNode("UniprotID").InnerText;
                this.LorlemexID = node.SelectSingleNode("LorlemexID").InnerText;
                this.WikipediaURL = node.SelectSingleNode("Wikipedia").InnerText;
                this.BiomarkID = node.SelectSingleNode("BiomarkID").InnerText;

                // Only the presence of this element counts; its text is ignored, as it is for
                // obsolete below.
                if (node.SelectSingleNode("NoIntensityNormalization") != null)
                {
                    this.NoIntensityNormalization = true;
                }
                else
                {
                    this.NoIntensityNormalization = false;
                }

                // Default to false unless set in the version node
                this.Obsolete = false;
                this.UseCalLow = false;
                this.UseCalMedium = false;
                this.UseCalHigh = false;

                // Each optional limit, 4PL parameter and bgCap keeps 0 when its element is absent.
                if (versionNode.SelectSingleNode("lloq") != null)
                {
                    this.LLOQ = Project.GetDouble(versionNode.SelectSingleNode("lloq").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("uloq") != null)
                {
                    this.ULOQ = Project.GetDouble(versionNode.SelectSingleNode("uloq").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("llod") != null)
                {
                    this.LLOD = Project.GetDouble(versionNode.SelectSingleNode("llod").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("paramA") != null)
                {
                    this.ParameterA = Project.GetDouble(versionNode.SelectSingleNode("paramA").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("paramB") != null)
                {
                    this.ParameterB = Project.GetDouble(versionNode.SelectSingleNode("paramB").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("paramC") != null)
                {
                    this.ParameterC = Project.GetDouble(versionNode.SelectSingleNode("paramC").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("paramD") != null)
                {
                    this.ParameterD = Project.GetDouble(versionNode.SelectSingleNode("paramD").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("bgCap") != null)
                {
                    this.BackgroundCap = Project.GetDouble(versionNode.SelectSingleNode("bgCap").InnerText, 0);
                }

                // A calibrator flag turns on only for text exactly "1". Text such as "true" or "
                // 1" leaves it off.
                if (versionNode.SelectSingleNode("useLow") != null)
                {
                    if (versionNode.SelectSingleNode("useLow").InnerText == "1")
                    {
                        this.UseCalLow = true;
                    }
                }

                if (versionNode.SelectSingleNode("useMed") != null)
                {
                    if (versionNode.SelectSingleNode("useMed").InnerText == "1")
                    {
                        this.UseCalMedium = true;
                    }
                }

                if (versionNode.SelectSingleNode("useHigh") != null)
                {
                    if (versionNode.SelectSingleNode("useHigh").InnerText == "1")
                    {
                        this.UseCalHigh = true;
                    }
                }

                if (versionNode.SelectSingleNode("obsolete") != null)
                {
                    this.Obsolete = true;
                }

                if (versionNode.SelectSingleNode("unit") != null)
                {
                    this.Unit = versionNode.SelectSingleNode("unit").InnerText;
                }

                this.CS_Expected = new Dictionary<int, double>();
                this.CS_Diff = new Dictionary<int, double>();
                // Reads tags cs1 to cs4. When cs{i}_exp exists, cs{i}_diff must exist too, or
                // reading InnerText on null throws.
                for (int i = 1; i < 5; i++)
                {
                    string expectedTag = $"cs{i}_exp";
                    string diffTag = $"cs{i}_diff";
                    if (versionNode.SelectSingleNode(expectedTag) != null)
                    {
                        double expectedValue = Project.GetDouble(versionNode.SelectSingleNode(expectedTag).InnerText, 0);
                        double diffValue = Project.GetDouble(versionNode.SelectSingleNode(diffTag).InnerText, 0);
                        this.CS_Expected.Add(i, expectedValue);
                        this.CS_Diff.Add(i, diffValue);
                    }
                    else
                    {
                        this.CS_Expected.Add(i, Double.NaN);
                        this.CS_Diff.Add(i, Double.NaN);
                    }
                }

                if (versionNode.SelectSingleNode("cal_a_exp") != null)
                {
                    this.Cal_A_Expected = Project.GetDouble(versionNode.SelectSingleNode("cal_a_exp").InnerText, 0);
                    this.Cal_A_Diff = Project.GetDouble(versionNode.SelectSingleNode("cal_a_diff").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("cal_b_exp") != null)
                {
                    this.Cal_B_Expected = Project.GetDouble(versionNode.SelectSingleNode("cal_b_exp").InnerText, 0);
                    this.Cal_B_Diff = Project.GetDouble(versionNode.SelectSingleNode("cal_b_diff").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("cal_c_exp") != null)
                {
                    this.Cal_C_Expected = Project.GetDouble(versionNode.SelectSingleNode("cal_c_exp").InnerText, 0);
                    this.Cal_C_Diff = Project.GetDouble(versionNode.SelectSingleNode("cal_c_diff").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("cal_cv") != null)
                {
                    this.CalibratorCVThreshold = Project.GetDouble(versionNode.SelectSingleNode("cal_cv").InnerText, 0);
                }

                if (versionNode.SelectSingleNode("ctrl_cv") != null)
                {
                    this.ControlCVThreshold = Project.GetDouble(versionNode.SelectSingleNode("ctrl_cv").InnerText, 0);
                }

                // Quantified limits of detection
                this.QuantifiedULOQ = DataPoint.Calculate4PL(this.ULOQ, this);
                this.QuantifiedLLOQ = DataPoint.Calculate4PL(this.LLOQ, this);

                this.MinLOD = Double.NaN;
                this.MaxLOD = Double.NaN;

                // No LorlemexID indicates IPC/internal control
                this.InternalControl = string.IsNullOrEmpty(this.LorlemexID);
            }
        }

        public void Dispose()
        {
            // Only drops the Panel reference. GetHashCode reads Panel.Name, so it throws a
            // NullReferenceException once this has run.
            this.Panel = null;
        }

        public override string ToString()
        {
            // Index is 0-based, so Index 0 with ShortName "IL6" prints "1. IL6".
            return $"{Index + 1}. {ShortName}";
        }

        public override int GetHashCode()
        {
            // Requires Panel to be set. The hash changes with Panel.Name, ShortName or LorlemexID,
            // so do not change them while the assay is used as a key.
            return (this.Panel.Name + this.ShortName + this.LorlemexID).GetHashCode();
        }

        public void SetQualityControlWarnings(int qualityControlWarnings)
        {
            this._qualityControlWarnings = qualityControlWarnings;
        }

        public bool HasQualityControlWarnings()
        {
            return this._qualityControlWarnings != 0;
        }

        public void SetZScoreNeg(double zScoreNeg)
        {
            this._zScoreNegCtrl = zScoreNeg;
        }

        public double GetZScoreNeg()
        {
            return this._zScoreNegCtrl;
        }
    }
}
