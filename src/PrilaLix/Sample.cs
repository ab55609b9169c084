/*
 * Represents one sample well on a plate: its name, type, quality flags and datapoints keyed by
 * index. GetSampleType sets the type by matching the name, HandleSampleType demotes calibrator
 * types that the panel's assays don't use, and HandelControltype numbers or un-numbers controls by
 * panel type. Create builds a sample that shares its template's datapoint and custom-value
 * dictionaries, then repoints each datapoint to the new sample. The auxiliary binary read and
 * write both walk the datapoints in ascending key order, so both sides need the same keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaLix
{
    public class Sample : ISampleTemplate, IDisposable
    {
        public Dictionary<int, DataPoint> Datapoints { get; set; }
        #region ISample implementation

        /// <summary>
        /// Compares Assay with == through First, so it throws InvalidOperationException when no
        /// datapoint carries that assay.
        /// </summary>
        public DataPoint DataPointForAssay(Assay assay)
        {
            return Datapoints.Values.First(dp => dp.Assay == assay);
        }
        public void AddDatapoint(int idx, DataPoint dp)
        {
            // Dictionary.Add throws on a duplicate index.
            Datapoints.Add(idx, dp);
        }

        public Panel Panel
        {
            get
            {
                return _panel;
            }
            set
            {
                // Rebinds every datapoint's Assay to the new panel's assay, looking it up first by
                // LorlemexID and then by lower-cased ShortName. Each datapoint must already have
                // an assay, since its ID and name are read.
                _panel = value;
                if (Datapoints != null && _panel != null)
                {
                    foreach (var v in Datapoints.Values)
                    {
                        var assay = _panel.GetAssayFromLorlemexID(v.Assay.LorlemexID) ??
                                    _panel.GetAssayFromHeader(v.Assay.ShortName.ToLower());
                        v.Assay = assay;
                    }
                }
            }
        }

        public byte[] EncryptedName { get; set; }

        public int IFCChamberIndex
        { get; set; }

        public int IFCInlet { get; set; }

        public bool UserFailed { get; set; }

        public Guid GUID { get; set; } = Guid.NewGuid();

        private bool _removedFlagged = false;
        private Panel _panel; 
        private readonly Dictionary<Assay, DataPoint> _assayDatapoints;
        /// <summary>
        /// Creates the empty collections that the other paths rely on; Create calls it and then
        /// replaces Datapoints and CustomValues with the template's.
        /// </summary>
        private Sample()
        {
            CustomValues = new Dictionary<string, object>();
            Datapoints = new Dictionary<int, DataPoint>();
            _assayDatapoints = new Dictionary<Assay, DataPoint>(); 
        }

        /// <summary>
        /// Setting Panel to null skips the rebinding loop in its setter; the datapoints are
        /// disposed before the dictionary is cleared, which leaves their Assay and Plate null.
        /// </summary>
        public void Dispose()
        {
            Plate = null;
            Panel = null;
            CustomValues.Clear();
            foreach (var dp in Datapoints.Values) dp.Dispose();
            Datapoints.Clear();
            _assayDatapoints.Clear();
        }


        /// <summary>
        /// HandleSampleType runs with useSampleName false and reads Name, which is why Name is
        /// assigned first.
        /// </summary>
        public Sample(string sampleName, PlatePosition pos, Panel panel) : this()
        {
            Name = sampleName;
            PlatePosition = pos;
            HandleSampleType(sampleName, panel);
        }

        /// <summary>
        /// Reads back exactly what WriteAuxilaryFile wrote: the GUID string, each datapoint in
        /// ascending key order, an Int16 length with the name bytes, then the schema-gated fields.
        /// Datapoints must already hold the keys used when writing, because no count or key is
        /// stored.
        /// </summary>
        public void ReadAuxilaryFile(BinaryReader br, int schema)
        {
            GUID = new Guid(br.ReadString());
            if (Datapoints != null)
            {
                foreach (var idx in Datapoints.Keys.OrderBy(x=>x))
                {
                    Datapoints[idx].ReadAuxilaryFile(br, schema);
                }
            }

            var b = br.ReadInt16();
            // A zero length leaves EncryptedName as it was, which is null on a fresh sample.
            if (b > 0)
            {
                EncryptedName = br.ReadBytes(b);
            }

            // Schema 2 and up adds the two IFC integers, above 6 UserFailed and above 9 the
            // removed flag; older files stop earlier and the fields keep their defaults.
            if (schema >= 2)
            {
                IFCChamberIndex = br.ReadInt32();
                IFCInlet = br.ReadInt32();
            }

            if (schema > 6)
            {
                UserFailed = br.ReadBoolean();
            }

            if (schema > 9)
            {
                // Stored in the field directly, bypassing the RemovedFlagged setter rule, so a
                // saved true comes back even when Flagged is false.
                _removedFlagged = br.ReadBoolean();
            }
        }

        /// <summary>
        /// Always writes the full newest layout, whatever schema the data came from.
        /// </summary>
        public void WriteAuxilaryFile(BinaryWriter bw)
        {
            bw.Write(GUID.ToString());
            if (Datapoints != null)
            {
                foreach (var idx in Datapoints.Keys.OrderBy(x => x))
                {
                    Datapoints[idx].WriteAuxilaryFile(bw);
                }
            }
            if (EncryptedName != null)
            {
                bw.Write((short)EncryptedName.Length);
                bw.Write(EncryptedName);
            }
            else
            {
                bw.Write((short)0);
            }
            //write these two ints
            bw.Write(IFCChamberIndex);
            bw.Write(IFCInlet);
            bw.Write(UserFailed);
            bw.Write(_removedFlagged);
        }
        #endregion
        /// <summary>
        /// Holds one warning value for each of blocks A to D; QualityControlWarning throws
        /// KeyNotFoundException for any other Block.
        /// </summary>
        private readonly Dictionary<Block, Int32> _qualityControlWarning =
            new Dictionary<Block, int>
                {
                    {Block.A, 0 },
                    {Block.B, 0 },
                    {Block.C, 0 },
                    {Block.D, 0 }
                };

        public void HandleSampleTypeCsv2(string sampleTypeName, PanelType panelType)
        {
            Type = SampleType.FromTypeNameCsv2(sampleTypeName, panelType);
        }


        /// <summary>
        /// With useSampleName false the sampleName argument is ignored and Name is classified
        /// instead.
        /// </summary>
        public void HandleSampleType(string sampleName, Panel panel, bool useSampleName = false)
        {
            string theNameToUse = "";
            if (useSampleName)
            {
                theNameToUse = sampleName;
            }
            else
            {
                theNameToUse = Name;
            }

            var type = GetSampleType(theNameToUse, panel.PanelType);

            // The "Unknown Panel" test sits inside the CalibratorC branch and only turns a
            // CalibratorC into Sample.
            if (type == SampleType.Calibrator
                && (!panel.Assays.Any(a => a.UseCalHigh))
                || (type == SampleType.CalibratorA
                && (!panel.Assays.Any(a => a.UseCalHigh))
                || (type == SampleType.CalibratorB
                && (!panel.Assays.Any(a => a.UseCalMedium)))
                || (type == SampleType.CalibratorC
                && ((!panel.Assays.Any(a => a.UseCalLow))
                || panel.Name.StartsWith("Unknown Panel")))))
            {
                // A calibrator type becomes Sample when no assay on the panel uses its level.
                // Calibrator and CalibratorA need UseCalHigh, CalibratorB needs UseCalMedium and
                // CalibratorC needs UseCalLow. E.g. CalibratorB on a panel with no UseCalMedium
                // assay becomes Sample.
                type = SampleType.Sample;
            }

            Type = type;
        }

        /// <summary>
        /// Requires sample.Panel. On Focus panels a plain Control becomes Control1 to Control4 for
        /// qCIndex 1 to 4, and any other index throws.
        /// </summary>
        public static void HandelControltype(int qCIndex, Sample sample)
        {
            //converts Control samples to Control1, 2 etc. on focus panels depending on qc index
            if ((sample.Type == SampleType.Control) && sample.Panel.PanelType == PanelType.Focus)
            {
                switch (qCIndex)
                {
                    case 1:
                        sample.Type = SampleType.Control1;
                        break;
                    case 2:
                        sample.Type = SampleType.Control2;
                        break;
                    case 3:
                        sample.Type = SampleType.Control3;
                        break;
                    case 4:
                        sample.Type = SampleType.Control4;
                        break;
                    default:
                        throw new LorlemexException($"Unknown ControlIndex value({qCIndex}) .", LorlemexExceptionType.UnsupportedInput);
                }
            }

            //if a control sample is not on a focus QC, set it to non-focus control type
            if (SampleType.FocusControlTypes.Contains(sample.Type) && sample.Panel.PanelType != PanelType.Focus)
            {
                sample.Type = SampleType.Control;
            }
        }
        /// <summary>
        /// The first match wins, so the check order matters: negative controls come first, and "neg
        /// control 1" is NegCtrl, not control 1. Matching uses lower-cased substrings and prefixes,
        /// so "disc1" contains "sc1" and counts as control 1.
        /// </summary>
        public static ISampleType GetSampleType(string sampleName, PanelType panelType)
        {
            // A null sampleName throws here.
            var name = sampleName.ToLower();

            if (name.Contains("neg ctrl")
                || name.Contains("neg control")
                || name.EndsWith("neg c")
                || name.Contains("neg_ctrl")
                || name.Contains("negative control")
                || name.Contains("negctrl")
                || name.Contains("negative ctrl")
                || name.Contains("negative_control")
                || name.Contains("negativectrl")
                || name == "neg1"
                || name == "neg2"
                || name == "neg3"
                || name.Contains("cal neg"))
                return SampleType.NegCtrl;

            if (name.Contains("ipc")
                || name.Contains("interplate control")
                || name.Contains("interplate ctrl"))
            {
                // IPC is returned only on Target96 panels; on other panels these names are plain
                // samples.
                if (panelType == PanelType.Target96)
                    return SampleType.IPC;
                else
                    return SampleType.Sample;
            }

            if (name.StartsWith("empty") // an example from the descrption.csv control sample names
                || name.StartsWith("do not process") // an example from the descrption.csv control sample names
                || name == "tom")
                return SampleType.NotUsed;

    
            if (name.Contains("control 1")
                || name.Contains("control1")
                || name.Contains("control sample 1")
                || name.Contains("sc1")
                || name.StartsWith("sc 1")
                || name.Contains("ctrl1")
                ||  name.StartsWith("cs1")
                || name.Contains("ctrl 1")
                ||  name.StartsWith("cs 1")

                ||name.Contains("pooled control 1")
                || name.Contains("pooled ctrl 1"))
            {
                if (panelType == PanelType.Focus)
                    return SampleType.Control1;
                else
                    return SampleType.Control;
            }

      

            if (name.Contains("control sample 2")
                || name.Contains("control 2")
                || name.Contains("control2")
                || name.Contains("control sample 2")
                || name.Contains("sc2")
                || name.StartsWith("sc 2")
                || name.Contains("ctrl2") 
                || name.StartsWith("cs2")
                || name.Contains("ctrl 2")
                || name.StartsWith("cs 2")
                || name.Contains("pooled control 2")
                || name.Contains("pooled ctrl 2"))
            {
                if (panelType == PanelType.Focus)
                    return SampleType.Control2;
                else
                    return SampleType.Control;
            }

            if (name.Contains("control sample 3")
                || name.Contains("control 3")
                || name.Contains("control3")
                || name.Contains("control sample 3")
                || name.Contains("sc3")
                || name.StartsWith("sc 3")

                || name.Contains("ctrl3")
                || name.StartsWith("cs3")
                || name.Contains("ctrl 3")
                || name.StartsWith("cs 3")
                || name.Contains("pooled control 3")
                || name.Contains("pooled ctrl 3"))
            {
                if (panelType == PanelType.Focus)
                    return SampleType.Control3;
                else
                    return SampleType.Control;
            }


            if (name.Contains("control sample 4")
                || name.Contains("control 4")
                || name.Contains("control4")
                || name.Contains("control sample 4")
                || name.Contains("sc4")
                || name.StartsWith("sc 4")
                || name.Contains("ctrl4")
                || name.StartsWith("cs4")
                || name.Contains("ctrl 4")
                || name.StartsWith("cs 4")
                || name.Contains("pooled control 4")
                || name.Contains("pooled ctrl 4"))
            {
                if (panelType == PanelType.Focus)
                    return SampleType.Control4;
                else
                    return SampleType.Control;
            }
            // a more generic check for controls
            if (name.Contains("control")
                || name.Contains("ctrl") // a more generic check for (C-)TrL
                || name.StartsWith("cs")
                || name.Contains("pooled control") // an example from the description.csv control sample names
                || name.StartsWith("sc") // an example from the description.csv control sample names
                || name.Contains("pooled ctrl"))
            {
                // An unnumbered control on a Focus panel counts as control 1.
                if (panelType == PanelType.Focus)
                    return SampleType.Control1;
                else
                    return SampleType.Control;
            }

            //check for calibratorC before calibratorB and A so we don't get false positives
            if (   name.Contains("cal l")
                || name.Contains("cal_l") 
                || name.Contains("cal c") 
                || name.Contains("cal_c") 
                || name.Contains("calibrator c")
                || name.Contains("calibrator_c") 
                || name.Contains("calibrator l")
                || name.Contains("calibrator_l")
                || name.Contains("calibratorc"))
            {
                if (panelType == PanelType.Focus)
                    return SampleType.CalibratorC;
                else
                    return SampleType.Sample;
            }


            if ( name.Contains("cal m")
                ||  name.Contains("cal_m") 
                || name.Contains("cal b") 
                || name.Contains("cal_b") 
                || name.Contains("calibrator b")
                || name.Contains("calibrator_b") 
                || name.Contains("calibrator m")
                || name.Contains("calibrator_m") 
                || name.Contains("calibratorb"))
            {
                if (panelType == PanelType.Focus)
                    return SampleType.CalibratorB;
                else
                    return SampleType.Sample;
            }

            // The bare "cal" test catches any remaining name that contains those letters, e.g.
            // "local", which becomes Calibrator on panels other than Target96 and Focus.
            if ( name.Contains("cal h")
                || name.Contains("cal_h")
                || name.Contains("cal a")
                || name.Contains("cal_a")
                || name.Contains("calibrator a")
                || name.Contains("calibrator_a")
                || name.Contains("calibrator h")
                || name.Contains("calibrator_h")
                || name.Contains("cal")
                || name.Contains("calibratora")
                || name.Contains("calibrator"))
            {
                if (panelType == PanelType.Target96)
                    return SampleType.Sample;
                else if (panelType == PanelType.Focus)
                    return SampleType.CalibratorA;
                else
                    return SampleType.Calibrator;
            }

            
            if (name.Contains("notused")
                || name.Contains("not used")) //an example from Excel
                return SampleType.NotUsed;

            //if the sample has a name but none of the above are true, we assume it's a sample
            if (sampleName.Length > 0)
            {
                return SampleType.Sample;
            }
            // Only an empty name reaches this point.
            return SampleType.NotUsed;
        }

        /// <summary>
        /// Datapoints and CustomValues are the template's own dictionary objects, so changes show
        /// through both. The initializer sets Panel before Datapoints, so the Panel setter loops
        /// over the empty dictionary from the private constructor, and the copied datapoints keep
        /// their current Assay references.
        /// </summary>
        public static Sample Create(ISampleTemplate copy, int qcIndex)
        {
            Sample ret = new Sample
            {
                Name = copy.Name,
                OriginalName = copy.Name,
                FailedReason = copy.FailedReason,
                Type = copy.Type,
                Flagged = copy.Flagged,
                PlatePosition = copy.PlatePosition,
                Replicate = copy.Replicate,
                Failed = copy.Failed,
                Panel = copy.Panel,
                Plate = copy.Plate,
                Datapoints = copy.Datapoints,
                CustomValues = copy.CustomValues
            };

            // Repoints the shared datapoints to the new sample, so they no longer refer to the
            // template.
            foreach (var dp in ret.Datapoints.Values)
                dp.Sample = ret;

            // Requires the template's Plate and its Panel; the CalibratorA relabel on Target48
            // happens before control numbering runs.
            if (ret.Plate.Panel.PanelType == PanelType.Target48 && ret.Type == SampleType.CalibratorA)
                ret.Type = SampleType.Calibrator;
            // The template's OriginalName is kept; Name stands in when it is blank.
            ret.OriginalName = string.IsNullOrWhiteSpace(copy.OriginalName) ? ret.Name : copy.OriginalName;
            // Runs last so it sees the final type; a Control on a Focus panel with a qcIndex
            // outside 1 to 4 throws here.
            HandelControltype(qcIndex, ret);
            return ret;
        }

        public int QualityControlWarning(Block block)
        {
            return _qualityControlWarning[block];
        }
        public void SetQualityControlWarnings(int value, Block block)
        {
            // Flagged is sticky: any nonzero warning sets it, and a later zero doesn't clear it;
            // e.g. 2 then 0 stores 0 but leaves Flagged true.
            Flagged = Flagged || value != 0;
            _qualityControlWarning[block] = value;
        }

        public string Name { get; set; }
        public Plate Plate { get; set; }
        public string OriginalName { get; set; }

        public string FailedReason { get; set; }
        public bool Failed { get; set; }
        public int Replicate { get; set; }
        public Dictionary<string, object> CustomValues { get; set; }
        public bool RemovedFlagged
        {
            get
            {
                return _removedFlagged;
            }
            set
            {
                //Flagged sample cant be made nonFlagged - could be confusing for users
                if (Flagged || !value)
                {
                    // Setting true is ignored unless Flagged is already true; setting false always
                    // takes effect.
                    _removedFlagged = value;
                }
            }
        }
        public ISampleType Type { get; set; }
        public bool Flagged { get; set; }
        public PlatePosition PlatePosition { get; set; }

    }
}
