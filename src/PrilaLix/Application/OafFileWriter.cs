/*
 * Writes a plate, its samples and their data points to a binary stream in a single layout with no
 * version branches, so every field the reader gates by version is always written. Null strings
 * become empty strings, and null collections become a zero count, so every slot stays in place.
 * WritePlate calls WriteSample for each sample, and WriteSample calls WriteDatapoints, which calls
 * WriteDatapoint. WritePlate also rewrites a 192-well plate's type to 96 on the plate object
 * itself.
 */
using PrilaLix.Import;
using System;
using System.IO;
using System.Linq;

namespace PrilaLix.Application
{
    public class OafFileWriter
    {
        /// <summary>
        /// Written as an Int32, so an empty count or a missing panel version still takes four
        /// bytes.
        /// </summary>
        private const int Zero = 0;

        public static void WritePlate(BinaryWriter bw, Plate plate)
        {
            bw.Write(plate.Name ?? "");
            bw.Write(plate.SampleType ?? "");

            // This changes the caller's plate as well as the stream.
            if (plate.PlateType == PlateType.WellPlate192)
                plate.PlateType = PlateType.WellPlate96;

            bw.Write((int)plate.PlateType);
            bw.Write(plate.PelmemexFile ?? "");
            // Without a panel short name, an empty name and version 0 are written so the reader's
            // panel name and version slots stay filled.
            if (plate.Panel?.ShortName == null)
            {
                bw.Write("");
                bw.Write(Zero);
            }
            else
            {
                bw.Write(plate.Panel.ShortName);
                bw.Write(plate.Panel.Version);
            }

            // These sit where the reader, for version 24 and later, takes the control sample id
            // and version.
            bw.Write(plate.QcControlDatafileVersion);
            bw.Write(plate.QcControlControlSampleDatafileVersion);

            bw.Write(plate.RunMethod ?? "");
            bw.Write(plate.ProbeType ?? "");
            bw.Write(plate.ReferenceDye ?? "");
            bw.Write(plate.ChipBarcode ?? "");
            // ToBinary keeps the DateTimeKind, and the reader restores it with
            // DateTime.FromBinary; RunTime is written as ticks.
            bw.Write(plate.RunDate.ToBinary());
            bw.Write(plate.RunTime.Ticks);

            bw.Write(plate.SamplePlateBarcode ?? "");
            bw.Write(plate.ReagentPlateName ?? "");
            bw.Write(plate.ReagentPlateBarcode ?? "");

            bw.Write(plate.InstrumentName ?? "");
            bw.Write(plate.QualityThreshold);
            bw.Write(plate.BaselineCorrectionMethod ?? "");
            bw.Write(plate.CtThresholdMethod ?? "");
            bw.Write(plate.ApplicationVersion ?? "");
            bw.Write(plate.ApplicationBuild ?? "");
            bw.Write(plate.ExportType ?? "");
            bw.Write(plate.IsRightSideTarget48);
            bw.Write(plate.RerunOfName ?? "");
            bw.Write(plate.QCFailed);
            bw.Write(plate.QCFailedReason ?? "");
            bw.Write((short)plate.NormalisationMethod);
            bw.Write(plate.RunDataID ?? "");
            bw.Write(plate.AssayType ?? "");
            bw.Write(plate.RunUser ?? "");
            bw.Write(plate.Q100FileChecksum ?? "");
            // The size is written as decimal text, which the reader parses back with
            // Convert.ToInt64.
            bw.Write(plate.Q100FileSizeInBytes.ToString() ?? "");
            bw.Write(plate.Q100FilePath ?? "");

            if (plate.LOD == null)
            {
                bw.Write(Zero);
            }
            else
            {
                // Only the values are written, not the keys. The reader pairs them with panel
                // assays by position, so their order decides which assay each value belongs to.
                bw.Write(plate.LOD.Count);
                foreach (var lodValue in plate.LOD.Values)
                {
                    bw.Write(lodValue);
                }
            }

            if (plate.Samples == null)
            {
                bw.Write(Zero);
            }
            else
            {
                // Only sample.Name is written, not the dictionary key, so "-2" style suffixes are
                // rebuilt by the reader rather than stored.
                bw.Write(plate.Samples.Count);
                foreach (var sample in plate.Samples.Values)
                {
                    WriteSample(bw, sample);
                }
            }
        }

        /// <summary>
        /// Neither an export id nor the legacy assay count is written, which matches what the
        /// reader expects for the newer layout.
        /// </summary>
        private static void WriteSample(BinaryWriter bw, Sample sample)
        {
            bw.Write(sample.Name ?? "");
            bw.Write(sample.OriginalName ?? "");
            bw.Write(sample.FailedReason ?? "");
            bw.Write(sample.Type.Id);
            bw.Write(sample.Flagged);
            // The raw position number is written; the reader maps it back through
            // PlatePosition.FromChipPosition.
            bw.Write(sample.PlatePosition.Position);
            bw.Write(sample.Replicate);
            bw.Write(sample.Failed);
            WriteDatapoints(bw, sample);

            // A sample with no custom values still gets a zero count, because the reader always
            // reads the count.
            if (sample.CustomValues == null || sample.CustomValues.Count == 0)
            {
                bw.Write(Zero);
                return;
            }


            // Values of any type other than double, float, string or int are skipped with their
            // key and are not counted, so the count and the stream line up.
            bw.Write(sample.CustomValues.Count(cv => IsWritableCustomValue(cv.Value)));
            foreach (var customValue in sample.CustomValues)
            {
                if (!IsWritableCustomValue(customValue.Value))
                    continue;

                bw.Write(customValue.Key);

                // type switch
                if (customValue.Value is double)
                {
                    // For example, a double 2.5 is written as the key, tag 0 as an Int32, and then
                    // eight bytes.
                    bw.Write((int)CustomValue.Double);
                    bw.Write((double)customValue.Value);
                    continue;
                }

                if (customValue.Value is float) // single
                {
                    bw.Write((int)CustomValue.Float);
                    bw.Write((float)customValue.Value);
                    continue;
                }

                if (customValue.Value is string)
                {
                    bw.Write((int)CustomValue.String);
                    bw.Write((string)customValue.Value);
                    continue;
                }

                if (customValue.Value is int)
                {
                    bw.Write((int)CustomValue.Int);
                    bw.Write((int)customValue.Value);
                    continue;
                }
            }

        }

        /// <summary>
        /// Matches only these exact boxed types; for example, a boxed long or decimal returns false
        /// and is dropped.
        /// </summary>
        private static bool IsWritableCustomValue(object value)
        {
            return value is double || value is float || value is string || value is int;
        }

        /// <summary>
        /// With no data points only a zero count is written; the reader keys each point by its
        /// position in this order.
        /// </summary>
        private static void WriteDatapoints(BinaryWriter bw, Sample sample)
        {
            if (sample.Datapoints == null || sample.Datapoints.Count == 0)
            {
                bw.Write(Zero);
                return;
            }

            bw.Write(sample.Datapoints.Count);
            foreach (DataPoint dataPoint in sample.Datapoints.Values)
                WriteDatapoint(bw, dataPoint);
        }

        /// <summary>
        /// Writes one point in the field order the reader uses for version 18 and later.
        /// </summary>
        private static void WriteDatapoint(BinaryWriter bw, DataPoint datapoint)
        {
            // The assay is identified by Lorlemex id when it is non-empty, otherwise by short
            // name, which the reader resolves by header.
            if (datapoint.Assay?.LorlemexID == null)
            {
                // A point without an assay writes an empty id, which the reader resolves by
                // position only for FlexFootprint panels.
                bw.Write(datapoint.Assay?.ShortName != null ? datapoint.Assay.ShortName : "");
            }
            else
            {
                // An empty LorlemexID falls back to the short name.
                bw.Write(datapoint.Assay.LorlemexID.Length > 0 ? datapoint.Assay.LorlemexID : datapoint.Assay.ShortName);
            }

            // Values are rounded to five decimals and stored as single precision. For example,
            // 12.3456789 becomes about 12.34568, so a round trip does not keep full double
            // precision.
            bw.Write((float)Math.Round(datapoint.CtValue, 5));
            bw.Write((float)Math.Round(datapoint.NpxValue, 5));
            bw.Write(datapoint.Failed);
            // Only Pass becomes true; every other result is written as false.
            bw.Write(datapoint.QualityResult == QualityResult.Pass);
            bw.Write(datapoint.Flagged);
            bw.Write(datapoint.Removed);
            bw.Write((float)Math.Round(datapoint.MedianCorrectedNPX, 5));
            bw.Write(datapoint.FailedReason ?? "");
            bw.Write(datapoint.AssayFailed);
        }
    }
}
