/*
 * Holds one assay measurement for one sample on a plate: its NPX and Ct values, normalised
 * variants, quality flags and curve data, with limit checks against the assay and the plate.
 * Setting NpxValue runs Calculate4PL whenever the assay uses any calibrator level, so
 * QuantifiedValue follows NPX. The extension class turns a datapoint into a masked display value,
 * based on its failure state, the plate or assay limits and the DisplaySettings. The owning sample
 * reads and writes the extra binary data of its datapoints in ascending key order.
 */
using PrilaLix.DataModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaLix
{
    public class DataPoint : IDisposable
    {
        private double _npxValue;
        public ISampleTemplate Sample;
        public List<double> AmplificationCurve;
        public List<int> RawData;
        private bool _failed;
        public bool UserFailed { get; set; }
        public double NpxValue
        {
            get => _npxValue;
            // Assay must already be set, because the setter reads its calibrator flags; when
            // UseCalLow, UseCalMedium and UseCalHigh are all off, QuantifiedValue keeps its
            // previous value.
            set
            {
                _npxValue = value;

                if (Assay.UseCalLow || Assay.UseCalMedium || Assay.UseCalHigh)
                {
                    QuantifiedValue = Calculate4PL(_npxValue, Assay);
                }
            }
        }

        /// <summary>
        /// Calculate the lower limit of quantitation
        /// </summary>
        /// <returns></returns>
        public double LQL()
        {
            // Returns the larger of the assay's LLOQ and this plate's LOD for the assay; e.g. LOD
            // 1.2 and LLOQ 0.8 give 1.2. A plate with no LOD table or no entry for the assay gives
            // the LLOQ.
            double lLOQ = Assay.LLOQ;
            if (Plate.LOD != null && Plate.LOD.ContainsKey(this.Assay.ShortName))
            {
                double lOD = Plate.LOD[this.Assay.ShortName];
                return lOD > lLOQ ? lOD : lLOQ;
            }
            return lLOQ;
        }


        /// <summary>
        /// Should not be used with h96 Panels
        /// </summary>
        /// <returns></returns>
        public double LODValue()
        {
            // NaN is returned when there is no assay or no plate LOD for the assay's short name,
            // and any comparison with NaN is false.
            double lod = double.NaN;
            if (Assay != null)
            {
                // Target96 panels use the assay's MaxLOD; on other panels Plate.LOD must be
                // non-null, unlike in LQL.
                if (this.Plate.Panel.PanelType == PanelType.Target96)
                {
                    lod = this.Assay.MaxLOD;
                }
                else if (this.Plate.LOD.ContainsKey(this.Assay.ShortName))
                {
                    lod = this.Plate.LOD[this.Assay.ShortName];
                }
            }
            return lod;
        }

        /// <summary>
        /// Reads the layout WriteAuxilaryFile produces, gated by schema: the curve is always read,
        /// UserFailed only above schema 6 and raw data only above 7. The reads must stay in the
        /// writer's order, because the stream has no field markers.
        /// </summary>
        public void ReadAuxilaryFile(BinaryReader br, Int32 schema)
        {
            Int16 tmpCount;
            tmpCount = br.ReadInt16();
            // A zero count leaves AmplificationCurve as it was, so it stays null on a fresh
            // datapoint instead of becoming an empty list.
            if (tmpCount > 0)
            {
                AmplificationCurve = new List<double>();
                for (int i = 0; i < tmpCount; i++)
                {
                    AmplificationCurve.Add(br.ReadDouble());
                }
            }
            if (schema > 6)
            {
                UserFailed = br.ReadBoolean();
            }
            if (schema > 7)
            {
                tmpCount = br.ReadInt16();
                if (tmpCount > 0)
                {
                    RawData = new List<int>();
                    for (int i = 0; i < tmpCount; i++)
                    {
                        RawData.Add(br.ReadInt32());
                    }
                }
            }

        }

        /// <summary>
        /// Always writes the newest layout: an Int16 curve count with its doubles, the UserFailed
        /// byte, then an Int16 raw count with its Int32 values. Counts are cast to Int16, so the
        /// lists must stay below 32768 entries to read back.
        /// </summary>
        public void WriteAuxilaryFile(BinaryWriter bw)
        {

            if (AmplificationCurve != null)
            {
                bw.Write((Int16)AmplificationCurve.Count);
                for (int i = 0; i < AmplificationCurve.Count; i++)
                {
                    bw.Write(AmplificationCurve[i]);
                }
            }
            else
            {
                bw.Write((Int16)0);
            }

            bw.Write(UserFailed);

            if (RawData != null)
            {
                bw.Write((Int16)RawData.Count);
                for (int i = 0; i < RawData.Count; i++)
                {
                    bw.Write(RawData[i]);
                }
            }
            else
            {
                bw.Write((Int16)0);
            }
        }

        /// <summary>
        /// Combines LODStatus flags with bitwise OR, so several can hold at once; e.g. NPX 1.0 with
        /// LOD 2, ParameterA 0.5, LLOQ 1.5, ULOQ 10 and MaxLOD 3 gives BelowLOD | BelowLLOQ. A NaN
        /// NpxValue fails every comparison, so it can only get GreaterOrEqualMaxLOD, and only when
        /// MaxLOD is NaN.
        /// </summary>
        public LODStatus LODStatus()
        {
            if (Assay == null)
                return PrilaLix.LODStatus.None;

            LODStatus lODStatus = PrilaLix.LODStatus.None;

            double lod = 0;

            if (this.Plate.Panel.PanelType == PanelType.Target96)
            {
                lod = this.Assay.MaxLOD;
            }
            else
                lod = (this.Plate.LOD.ContainsKey(this.Assay.ShortName) ? this.Plate.LOD[this.Assay.ShortName] : double.NaN);


            if (!double.IsNaN(lod) && this.NpxValue < lod)
                lODStatus = PrilaLix.LODStatus.BelowLOD;

            if (this.NpxValue < Assay.ParameterA)
                lODStatus = PrilaLix.LODStatus.BelowParamA | lODStatus;

            if (this.NpxValue < Assay.LLOQ)
                lODStatus = PrilaLix.LODStatus.BelowLLOQ | lODStatus;

            if (NpxValue > Assay.ULOQ)
                lODStatus = PrilaLix.LODStatus.AboveULOQ | lODStatus;

            // A NaN MaxLOD sets this flag whatever NpxValue is.
            if (NpxValue >= Assay.MaxLOD || double.IsNaN(Assay.MaxLOD))
                lODStatus = PrilaLix.LODStatus.GreaterOrEqualMaxLOD | lODStatus;


            return lODStatus;
        }

        public Assay Assay { get; set; }
        public double CtValue { get; set; }
        public double LinearCtValue
        {
            get => Math.Pow(2, CtValue);
        }
        public double MedianCorrectedNPX { get; set; }

        public double LinearNPXValue
        {
            // Undoes a base-2 log: NPX 4 gives 16, and NaN stays NaN.
            get => Math.Pow(2, NpxValue);
        }


        /// <summary>
        /// Gets or sets a value indicating whether [failed].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [failed]; otherwise, <c>false</c>.
        /// </value>
        public bool Failed
        {
            get => _failed;
            // The value is stored in two cases only. With QualityResult Fail and true, it is
            // stored and a default FailedReason is filled in when none is set. With QualityResult
            // Pass, either value is stored. Setting false under Fail, or any value under another
            // QualityResult, is ignored.
            set
            {
                if (QualityResult == QualityResult.Fail && value == true)
                {
                    _failed = value;
                    if (string.IsNullOrEmpty(FailedReason))
                        FailedReason = "Datapoint failed";
                }
                else if (QualityResult == QualityResult.Pass)
                {
                    _failed = value;
                }
            }
        }
        public bool AssayFailed { get; set; }
        public bool AssayFlagged { get; set; }
        public QualityResult QualityResult { get; set; }
        public bool Flagged { get; set; }
        public Plate Plate { get; set; }
        public bool Removed { get; set; }
        /// <summary>
        /// This is the normalized value from AgilentNormalisation, will be left with NaN for older data
        /// The units is NPX
        /// </summary>
        public double ExtNorm { get; set; }

        /// <summary>
        /// This is the Ct value normalized to the reference sample on the plate
        /// </summary>
        public double IPCNormalized { get; set; }
        /// <summary>
        /// This is deltaCt ppx values
        /// </summary>
        public double IntensityNormalized { get; set; }
        public double ControlNormalized { get; set; }
        public string FailedReason { get; set; }


        /// <summary>
        /// Set only inside this class: by the NpxValue setter through Calculate4PL, and by
        /// ClearCalculatedValues, which sets it to NaN.
        /// </summary>
        public double QuantifiedValue { get; private set; }

        public double IntraCV { get; set; }

        public double InterCV { get; set; }

        /// <summary>
        /// Drops only the Assay and Plate references; Sample and the lists are left as they are.
        /// </summary>
        public void Dispose()
        {
            Assay = null;
            Plate = null;
        }

        public Guid GUID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Inverts a four-parameter logistic curve. The inner exponent works out C·((A − D)/(npx −
        /// D) − 1)^(1/B), that result becomes a power of ten, and the outcome is divided by 1000.
        /// Example: A 0, B 1, C 1, D 10 and npx 5 give a ratio of 2, minus 1 is 1, inner value 1,
        /// 10^1 = 10, so 0.01. A negative (A − D)/(npx − D) − 1 or a NaN input yields NaN.
        /// </summary>
        public static double Calculate4PL(double npxValue, Assay assay)
        {
            double lin2PlApr = npxValue;

            double expConc = Math.Pow(10,

                Math.Pow(10, ((Math.Log10((assay.ParameterA - assay.ParameterD) / (lin2PlApr - assay.ParameterD) - 1) / assay.ParameterB)
                + Math.Log10(assay.ParameterC)))

            );
            return expConc / 1000d;
        }

        public static void ClearCalculatedValues(DataPoint dp)
        {
            // Assigning through the property reruns the calibrator hook, so the resets below are
            // what make every field NaN, whatever the assay flags are.
            dp.NpxValue = double.NaN;
            dp._npxValue = double.NaN;
            dp.QuantifiedValue = double.NaN;
            dp.IPCNormalized = double.NaN;
            dp.ControlNormalized = double.NaN;
            dp.ExtNorm = double.NaN;
            dp.IntensityNormalized = double.NaN;
            dp.MedianCorrectedNPX = double.NaN;
        }

    }

    public static class DatapointExtention
    {
        public static string GetNpxDisplayValue(this DataPoint datapoint, DataModel.DisplaySettings displaySettings)
        {
            return datapoint.NpxDisplayValue(displaySettings).GetValue(displaySettings);
        }

        public static string GetNpxLinearDisplayValue(this DataPoint datapoint, DataModel.DisplaySettings displaySettings)
        {
            return datapoint.NpxLinearDisplayValue(displaySettings).GetValue(displaySettings);
        }

        public static string GetCtDisplayValue(this DataPoint datapoint, DataModel.DisplaySettings displaySettings)
        {
            return datapoint.CtDisplayValue(displaySettings).GetValue(displaySettings);
        }

        public static string GetQuantifiedDisplayValue(this DataPoint datapoint, DataModel.DisplaySettings displaySettings)
        {
            return datapoint.QuantifiedDisplayValue(displaySettings).GetValue(displaySettings);
        }

        /// <summary>
        /// Uses the same decision order as NpxDisplayValue but on 2^NPX. Failures give an empty
        /// value. Values below the LOD follow DataDisplayOption, and the LOD option shows 2^LOD,
        /// e.g. LOD 3 shows 8. Everything else shows the rounded linear value.
        /// </summary>
        public static DatapointCalculatedValue NpxLinearDisplayValue(this DataPoint datapoint, DataModel.DisplaySettings displaySettings)
        {
            // Sample must be set; a failure on the sample, the datapoint or the assay takes
            // precedence over any limit check.
            if (datapoint.Sample.Failed || datapoint.Failed || datapoint.AssayFailed)
            {
                return new DatapointCalculatedValue(ValueMask.Empty, string.Empty);
            }

            else if (datapoint.NpxValue < datapoint.LODValue())
            {
                switch (displaySettings.DataDisplayOption)
                {
                    case DataDisplayOption.ActualValue:
                        return new DatapointCalculatedValue(ValueMask.ActualValue, Round(datapoint.LinearNPXValue, displaySettings));
                    case DataDisplayOption.LOD:
                        return new DatapointCalculatedValue(ValueMask.ActualValue, Round(Math.Pow(2, datapoint.LODValue()), displaySettings));
                    default:
                        return new DatapointCalculatedValue(ValueMask.NaN, "NaN");
                }
            }

            return new DatapointCalculatedValue(ValueMask.ActualValue, Round(datapoint.LinearNPXValue, displaySettings));
        }

        public static DatapointCalculatedValue NpxDisplayValue(this DataPoint datapoint, DataModel.DisplaySettings displaySettings)
        {
            if (datapoint.Sample.Failed || datapoint.Failed || datapoint.AssayFailed)
            {
                return new DatapointCalculatedValue(ValueMask.NoData, "No Data");
            }
            // A NaN LOD or a NaN NpxValue makes this comparison false, so such values fall through
            // to the plain rounded value.
            if (datapoint.NpxValue < datapoint.LODValue())
            {
                switch (displaySettings.DataDisplayOption)
                {
                    case DataDisplayOption.ActualValue:
                        return new DatapointCalculatedValue(ValueMask.ActualValue, Round(datapoint.NpxValue, displaySettings));
                    case DataDisplayOption.LOD:
                        return new DatapointCalculatedValue(ValueMask.ActualValue, Round(datapoint.LODValue(), displaySettings));
                    default:
                        return new DatapointCalculatedValue(ValueMask.NaN, "NaN");
                }
            }
            return new DatapointCalculatedValue(ValueMask.ActualValue, Round(datapoint.NpxValue, displaySettings));
        }

        /// <summary>
        /// The first matching check wins, in this order: internal-control assays show nothing,
        /// failures show No Data, and a NaN quantity shows NaN; then NPX is tested against
        /// ParameterA, ULOQ and LLOQ. A value below both ParameterA and LLOQ therefore gets the NaN
        /// mask, not LessThanLLOQ.
        /// </summary>
        public static DatapointCalculatedValue QuantifiedDisplayValue(this DataPoint datapoint, DataModel.DisplaySettings displaySettings)
        {
            if (datapoint.Assay.InternalControl)
            {
                return new DatapointCalculatedValue(ValueMask.Empty, string.Empty);
            }

            var value = datapoint.QuantifiedValue;

            var qv = Round(value, displaySettings);

            if (datapoint.Failed || datapoint.Sample.Failed || datapoint.AssayFailed)
            {
                return new DatapointCalculatedValue(ValueMask.NoData, "No Data");
            }

            if (double.IsNaN(datapoint.QuantifiedValue))
            {
                return new DatapointCalculatedValue(ValueMask.NaN, "NaN");
            }

            if (datapoint.NpxValue < datapoint.Assay.ParameterA)
            {
                // The mask marks the result as NaN, but the rounded quantity is still carried as
                // the value.
                if (displaySettings.IsRnD || !double.IsNaN(datapoint.NpxValue))
                    return new DatapointCalculatedValue(ValueMask.NaN, qv);
                else
                    return new DatapointCalculatedValue(ValueMask.NaN, "NaN");
            }

            if (datapoint.NpxValue > datapoint.Assay.ULOQ)
            {
                if (double.IsNaN(datapoint.NpxValue))
                {
                    return new DatapointCalculatedValue(ValueMask.NaN, "NaN");
                } 

                // The mask is GreaterThanULOQ either way; outside IsRnD the text "> ULOQ" replaces
                // the number.
                return new DatapointCalculatedValue(ValueMask.GreaterThanULOQ, displaySettings.IsRnD ? (object)qv : "> ULOQ");
            }

            if (datapoint.NpxValue < datapoint.Assay.LLOQ)
            {
                return new DatapointCalculatedValue(ValueMask.LessThanLLOQ, qv);
            }

            return new DatapointCalculatedValue(ValueMask.ActualValue, double.IsNaN(datapoint.QuantifiedValue) ? "NaN" : (object)qv);
        }

        public static DatapointCalculatedValue CtDisplayValue(this DataPoint datapoint, DataModel.DisplaySettings displaySettings)
        {
            return new DatapointCalculatedValue(ValueMask.ActualValue, Round(datapoint.CtValue, displaySettings));
        }

        /// <summary>
        /// A precision of 0 or below returns d unrounded; otherwise Math.Round keeps that many
        /// places, e.g. precision 2 turns 3.14159 into 3.14, and midpoint values go to the even
        /// digit.
        /// </summary>
        static double Round(in double d, in DataModel.DisplaySettings displaySettings)
        {
            if (displaySettings.DecimalPrecision <= 0)
                return d;

            return Math.Round(d, (int)displaySettings.DecimalPrecision);
        }

        public static DatapointCalculatedValue DisplayValue(this DataPoint datapoint, in DataModel.DisplaySettings displaySettings)
        {
            // The switch has no default arm, so a DisplayType outside these four throws
            // SwitchExpressionException.
            DatapointCalculatedValue value = displaySettings.DisplayType switch
            {
                DisplayType.CtValue => datapoint.CtDisplayValue(displaySettings),
                DisplayType.NPXLinear => datapoint.NpxLinearDisplayValue(displaySettings),
                DisplayType.NPXValue => datapoint.NpxDisplayValue(displaySettings),
                DisplayType.Quantified => datapoint.QuantifiedDisplayValue(displaySettings)
            };
            return value;
        }


        /// <summary>
        /// Collects this assay's datapoint from every sample on the plate, this datapoint's own
        /// sample included, in the order Plate.Samples enumerates them. DataPointForAssay throws
        /// when a sample has no datapoint for the assay.
        /// </summary>
        public static List<DataPoint> AllOtherDatapointsForSameAssay(this DataPoint dataPoint)
        {
            var dps = new List<DataPoint>();

            foreach (var sample in dataPoint.Plate.Samples)
            {
                dps.Add(sample.Value.DataPointForAssay(dataPoint.Assay));
            }
            return dps;
        }
    }

    public static class ColumnShiftSize
    {
        public static readonly int Target48 = 6;
        public static readonly int NoShift = 0;
    }
}
