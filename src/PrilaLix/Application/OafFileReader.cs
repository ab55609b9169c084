/*
 * Reads one plate from a versioned binary stream: the plate header, the limit-of-detection values,
 * and then each sample with its data points and custom values. Each field is read only when
 * fileVersion passes that field's threshold, so the read order must match what was written for
 * that version exactly. ReadPlate resolves the plate's panel from allPanels and may set the
 * project's panel type and selected control sample. ReadSample and ReadDatapoint then rely on that
 * panel and on plate fields such as PlateType and IsRightSideTarget48. Data points can append
 * unknown assays to the shared panel, and LOD values widen the panel assays' MinLOD and MaxLOD.
 */
using PrilaLix.NPXSig.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaLix.Application
{
    /// <summary>
    /// Keeps no state of its own: the readers are static and work only on the reader, panels and
    /// project passed in.
    /// </summary>
    public class OafFileReader
    {
        /// <summary>
        /// br must be positioned at the start of a plate record; on return it sits just after the
        /// last sample. allPanels is keyed by panel short name, then by panel version. A panel name
        /// that is not in allPanels ends the read with a PanelMissingError LorlemexException.
        /// </summary>
        public static Plate ReadPlate( BinaryReader br, Dictionary<string, Dictionary<int, Panel>> allPanels, int fileVersion, Project currentProject)
        {
            var plate = new Plate(currentProject)
            {
                Name = br.ReadString(),
            };
            // SampleType is stored only from version 4 on; older records leave it unset.
            if (fileVersion > 3)
                plate.SampleType = br.ReadString();
            plate.PlateType = (PlateType)br.ReadInt32();

            // 192-well plates are loaded as 96-well, which also changes how FromChipPosition maps
            // positions later.
            if (plate.PlateType == PlateType.WellPlate192)
                plate.PlateType = PlateType.WellPlate96;

            plate.PelmemexFile = br.ReadString();
            var panelName = br.ReadString();
            var panelVersion = br.ReadInt32();

            // Version 24 and later store a control sample id and version, versions 21 to 23 store
            // a GUID string, and earlier versions store nothing here.
            if (fileVersion > 23)
            {
                var controlSampleId = br.ReadInt32();
                var controlSampleVersion = br.ReadDouble();
                currentProject.SetSelectedControlSample(controlSampleId, controlSampleVersion, panelName);
            }
            else if (fileVersion > 20)
            {
                var str = br.ReadString();
                if (!Guid.TryParse(str, out Guid selectedGuid))
                    throw new LorlemexException("Error reading QCControlGuid", LorlemexExceptionType.FailedLoadingPlate);
                currentProject.SetSelectedControlSample(selectedGuid, panelName);
            }

            // The panel is chosen by exact version if available, otherwise by the last version
            // entry enumerated for that name.
            if (allPanels.ContainsKey(panelName) && allPanels[panelName].ContainsKey(panelVersion))
            {
                var panels = allPanels[panelName];
                plate.Panel = panels.ContainsKey(panelVersion) ? allPanels[panelName][panelVersion] : allPanels[panelName].Last().Value;
                SetProjectPanelTypeFromPlate(currentProject, plate);
            }
            else if (allPanels.ContainsKey(panelName))
            {
                plate.Panel = allPanels[panelName].Last().Value;
                SetProjectPanelTypeFromPlate(currentProject, plate);
            }
            else
                throw new LorlemexException("Panel data file in study is not available in application.", LorlemexExceptionType.PanelMissingError);

            plate.RunMethod = br.ReadString();
            plate.ProbeType = br.ReadString();
            plate.ReferenceDye = br.ReadString();
            plate.ChipBarcode = br.ReadString();
            // FromBinary undoes DateTime.ToBinary, keeping the stored DateTimeKind; RunTime is
            // rebuilt from its tick count.
            plate.RunDate = DateTime.FromBinary(br.ReadInt64());
            plate.RunTime = new TimeSpan(br.ReadInt64());

            // The sample plate and reagent plate fields exist only from version 17 on.
            if (fileVersion > 16)
            {
                plate.SamplePlateBarcode = br.ReadString();
                plate.ReagentPlateName = br.ReadString();
                plate.ReagentPlateBarcode = br.ReadString();
            }

            plate.InstrumentName = br.ReadString();
            plate.QualityThreshold = br.ReadDouble();
            plate.BaselineCorrectionMethod = br.ReadString();
            plate.CtThresholdMethod = br.ReadString();
            plate.ApplicationVersion = br.ReadString();
            plate.ApplicationBuild = br.ReadString();
            plate.ExportType = br.ReadString();
            // Read before the samples, because ReadSample passes this flag to
            // PlatePosition.FromChipPosition.
            if (fileVersion > 23)
            {
                plate.IsRightSideTarget48 = br.ReadBoolean();
            }

            if (fileVersion > 23 && fileVersion < 26)
            {
                // Versions 24 and 25 store an Int32 here that is read only so that the later
                // fields stay aligned.
                br.ReadInt32(); // number of controls, no longer used
            }
            // RerunOfName is stored only from version 26 on.
            if (fileVersion > 25)
                plate.RerunOfName = br.ReadString();
            // The QC result and its reason are stored from version 16 on.
            if (fileVersion > 15)
            {
                plate.QCFailed = br.ReadBoolean();
                plate.QCFailedReason = br.ReadString();
            }

            // The normalisation method is stored as an Int16 from version 2 on; older plates keep
            // the property's default.
            if (fileVersion > 1)
            {
                var normalisationValue = br.ReadInt16();
                plate.NormalisationMethod = (NormalisationMethod)normalisationValue;
            }

            // Run data, assay type, user and Q100 file details exist only from version 24 on.
            if (fileVersion > 23)
            {
                plate.RunDataID = br.ReadString();
                plate.AssayType = br.ReadString();
                plate.RunUser = br.ReadString();
                plate.Q100FileChecksum = br.ReadString();
                // The size is stored as text; text that is not a 64-bit integer makes
                // Convert.ToInt64 throw.
                plate.Q100FileSizeInBytes = Convert.ToInt64(br.ReadString());
                plate.Q100FilePath = br.ReadString();
            }

            var lodCount = br.ReadInt32();
            // With a count of zero the LOD dictionary stays null, and the writer turns null back
            // into a count of zero.
            if (lodCount > 0) plate.LOD = new Dictionary<string, double>();

            var lodValues = new List<double>();

            // For FlexFootprint panels a positive stored count is replaced by the panel's assay
            // count, and assays with blank names have no stored value and are skipped.
            if (plate.Panel.PanelType == PanelType.FlexFootprint && lodCount > 0)
                lodCount = plate.Panel.Assays.Count();

            // i is both the position of the stored value and the index into Panel.Assays, so
            // stored values pair with assays in panel order.
            for (var i = 0; i < lodCount; i++)
            {
                if ((plate.Panel.PanelType == PanelType.FlexFootprint && !string.IsNullOrWhiteSpace(plate.Panel.Assays[i].Name)) ||
                                plate.Panel.PanelType != PanelType.FlexFootprint)
                {
                    var lod = br.ReadDouble();
                    lodValues.Add(lod);
                    // When the panel already has assays, each value is assigned at once and
                    // removed again from lodValues. Otherwise it stays there and is matched by
                    // position after the samples are read, because ReadDatapoint can append assays
                    // to the panel.
                    if (plate.Panel != null && plate.Panel.Assays.Count > 0)
                    {
                        plate.LOD.Add(plate.Panel.Assays[i].ShortName, lod);
                        lodValues.RemoveAt(0);
                        // MinLOD and MaxLOD are running extremes across every plate that shares
                        // this panel, and NaN means unset. Example: MaxLOD NaN and lod 1.2 gives
                        // Min and Max 1.2; a later lod of 0.9 lowers only MinLOD to 0.9.
                        if (lod > plate.Panel.Assays[i].MaxLOD || double.IsNaN(plate.Panel.Assays[i].MaxLOD))
                            plate.Panel.Assays[i].MaxLOD = lod;
                        if (lod < plate.Panel.Assays[i].MinLOD || double.IsNaN(plate.Panel.Assays[i].MinLOD))
                            plate.Panel.Assays[i].MinLOD = lod;
                    }
                }
            }

            // Samples come after the LOD block and are keyed by name in plate.Samples.
            var numberOfSamples = br.ReadInt32();
            for (var i = 0; i < numberOfSamples; i++)
            {
                var sample = ReadSample(br, plate, fileVersion);
                var sampleName = sample.Name;
                // Duplicate names get suffixes starting at 2. Three samples named "A" are stored
                // as "A", "A-2" and "A-3", while sample.Name itself stays "A".
                var index = 2;
                while (plate.Samples.ContainsKey(sampleName))
                {
                    sampleName = sample.Name + "-" + index;
                    index++;
                }
                plate.Samples.Add(sampleName, sample);
            }
            // Deferred LOD values are applied only when every value counted was held back. They
            // pair with assays by position and use the same min/max rule as above.
            if (lodValues.Count == lodCount)
            {
                var index = 0;
                foreach (var lod in lodValues)
                {
                    if (plate.Panel != null)
                    {
                        plate.LOD.Add(plate.Panel.Assays[index].ShortName, lod);
                        if (lod > plate.Panel.Assays[index].MaxLOD || double.IsNaN(plate.Panel.Assays[index].MaxLOD))
                            plate.Panel.Assays[index].MaxLOD = lod;
                        if (lod < plate.Panel.Assays[index].MinLOD || double.IsNaN(plate.Panel.Assays[index].MinLOD))
                            plate.Panel.Assays[index].MinLOD = lod;
                    }
                    index++;
                }
            }

            // Selected QC controls are keyed by upper-cased panel short name; if there is no
            // match, PlateControlSampleQC is left unset.
            if (plate.Panel != null &&
                currentProject.SelectedQCControls != null &&
                currentProject.SelectedQCControls.ContainsKey(plate.Panel.ShortName.ToUpper()))
            {
                plate.PlateControlSampleQC = currentProject.SelectedQCControls[plate.Panel.ShortName.ToUpper()].ControlSampleQCs;
            }

            return plate;
        }

        /// <summary>
        /// Only the first plate whose panel is resolved while the project is still None sets the
        /// project's panel type; later plates leave it unchanged.
        /// </summary>
        private static void SetProjectPanelTypeFromPlate(Project currentProject, Plate plate)
        {
            if (currentProject.PanelType == PanelType.None)
                currentProject.PanelType = plate.Panel.PanelType;
        }
        /// <summary>
        /// A settable carrier of the decoded sample fields that is handed to Sample.Create as its
        /// ISampleTemplate.
        /// </summary>
        private class SampleCopy : ISampleTemplate
        {
            public string Name { get; set; }
            public string OriginalName { get; set; }
            public string FailedReason { get; set; }
            public ISampleType Type { get; set; }
            public bool Flagged { get; set; }
            public PlatePosition PlatePosition { get; set; }
            public int Replicate { get; set; }
            public bool Failed { get; set; }
            public Dictionary<string, object> CustomValues { get; set; }
            public Panel Panel { get; set; }
            public Plate Plate { get; set; }
            public Dictionary<int, DataPoint> Datapoints { get; set; }
        }
        /// <summary>
        /// Reads one sample record. The plate header must already be read, because the position
        /// mapping needs PlateType and IsRightSideTarget48, and data points need plate.Panel.
        /// </summary>
        private static Sample ReadSample( BinaryReader br, Plate plate, int fileVersion)
        {
            var name = br.ReadString();
            var originalName = br.ReadString();

            // A blank original name falls back to the sample name.
            if (string.IsNullOrWhiteSpace(originalName))
                originalName = name;

            // The failure reason exists from version 5 on; otherwise it is empty.
            var failedReason = fileVersion > 4 ? br.ReadString() : "";
            var type = SampleType.FromId(br.ReadInt32());
            // An export id is stored only in versions 15 to 22; for all other versions 0 is passed
            // to Sample.Create.
            var exportID = fileVersion > 14 && fileVersion < 23 ? br.ReadInt32() : 0;
            var flagged = br.ReadBoolean();

            // The stream stores a chip position number, which is turned into a plate position
            // using the plate layout.
            var platePosition = PlatePosition.FromChipPosition(br.ReadInt32(), plate.PlateType, plate.IsRightSideTarget48);

            var replicate = br.ReadInt32();
            var failed = br.ReadBoolean();
            // Before version 22 an assay count and a string follow; both are consumed, and a count
            // above one aborts the read.
            if (fileVersion < 22)
            {
                var numberOfPlateAssays = br.ReadInt32();
                if (numberOfPlateAssays > 1)
                    throw new Exception($"Refactor Analysis this should be only One, {numberOfPlateAssays}");
                br.ReadString();
            }
            // Data points come before custom values in the record, so this call must stay ahead of
            // the custom value loop.
            var datapoints = ReadDatpoints(br, plate, fileVersion);

            var customValues = new Dictionary<string, object>();
            if (fileVersion > 13)
            {
                // From version 14 on, each custom value is a key, an Int32 CustomValue tag and
                // then the value in that tag's width.
                var numberOfCustomValues = br.ReadInt32();
                for (var i = 0; i < numberOfCustomValues; i++)
                {
                    var key = br.ReadString();
                    var type2 = (CustomValue)br.ReadInt32();

                    switch (type2)
                    {
                        case CustomValue.Double:
                            customValues[key] = br.ReadDouble();
                            break;
                        case CustomValue.Float:
                            customValues[key] = br.ReadSingle();
                            break;
                        case CustomValue.Int:
                            customValues[key] = br.ReadInt32();
                            break;
                        case CustomValue.String:
                            customValues[key] = br.ReadString();
                            break;
                        default:
                            // An unknown tag stops the read, since the length of the value and so
                            // the position of the next field cannot be known.
                            throw new Exception("Unkown Custom Value found.");
                    };
                }
            }

            return Sample.Create(new SampleCopy
            {
                Name = name,
                OriginalName = originalName,
                FailedReason = failedReason,
                Type = type,
                Flagged = flagged,
                PlatePosition = platePosition,
                Replicate = replicate,
                Failed = failed,
                CustomValues = customValues,
                Panel = plate.Panel,
                Plate = plate,
                Datapoints = datapoints,
            }, exportID);
        }

        /// <summary>
        /// Keys are the 0-based order of the data points in the stream; this order is also passed
        /// on so that FlexFootprint blank ids can be matched by position.
        /// </summary>
        private static Dictionary<int, DataPoint> ReadDatpoints( BinaryReader br, Plate plate, int fileVersion)
        {
            var number = br.ReadInt32();
            var datapoints = new Dictionary<int, DataPoint>();
            for (var i = 0; i < number; i++)
            {
                var datapoint = ReadDatapoint(br, plate, fileVersion, i);
                datapoints.Add(i, datapoint);
            }
            return datapoints;
        }

        /// <summary>
        /// Reads one data point and attaches it to an assay of plate.Panel. If no assay matches, a
        /// new one is created and added to that panel.
        /// </summary>
        private static DataPoint ReadDatapoint( BinaryReader br, Plate plate, int fileVersion, int index)
        {
            var datapoint = new DataPoint();
            datapoint.Plate = plate;
            var assayID = br.ReadString();

            // Assay resolution order: Lorlemex id, then position for FlexFootprint with a blank
            // id, then header name in lower case, then two fixed id remaps, and finally a new
            // assay appended to the panel.
            if (string.IsNullOrWhiteSpace(assayID) == false)
            {
                datapoint.Assay = datapoint.Plate.Panel.GetAssayFromLorlemexID(assayID);
            }
            else if (string.IsNullOrWhiteSpace(assayID) && plate.Panel.PanelType == PanelType.FlexFootprint)
            {
                datapoint.Assay = datapoint.Plate.Panel.GetAssayFromIndex(index);
            }

            if (datapoint.Assay == null)
            {
                // The header lookup uses the lower-cased id. A blank id on a non-FlexFootprint
                // panel reaches this point as well.
                datapoint.Assay = datapoint.Plate.Panel.GetAssayFromHeader(assayID.ToLower());
                if (datapoint.Assay == null)
                {
                    if (assayID == "OID00653") // IL2 CTRL
                        datapoint.Assay = datapoint.Plate.Panel.GetAssayFromLorlemexID("OID00131");
                    else if (assayID == "OID00580") // CD163 CTRL
                        datapoint.Assay = datapoint.Plate.Panel.GetAssayFromLorlemexID("OID00132");
                    else
                    {
                        // A new assay takes the current assay count as its id, so the first one
                        // appended to a panel of 92 assays gets id 92.
                        short idCount = 0;
                        if (datapoint.Plate.Panel.Assays != null)
                        {
                            idCount = (short)datapoint.Plate.Panel.Assays.Count;
                        }
                        datapoint.Assay = new Assay(idCount, assayID);
                        datapoint.Assay.Panel = datapoint.Plate.Panel;
                        datapoint.Plate.Panel.Assays?.Add(datapoint.Assay);
                    }
                }

                // This is reached only when a remap target id is itself missing from the panel.
                if(datapoint.Assay == null)
                    throw new LorlemexException("Could not identify assay " + assayID, LorlemexExceptionType.IdentifyAssayError);
            }

            // Values are zeroed first so that fields this version does not store read as 0.
            datapoint.CtValue = 0;
            datapoint.NpxValue = 0;
            datapoint.ExtNorm = 0;
            datapoint.IPCNormalized = 0;
            datapoint.IntensityNormalized = 0;
            datapoint.MedianCorrectedNPX = 0;

            // Ct and NPX are stored as doubles before version 10 and as singles from then on.
            if (fileVersion < 10)
            {
                datapoint.CtValue = br.ReadDouble();
                datapoint.NpxValue = br.ReadDouble();
            }
            else
            {
                datapoint.CtValue = br.ReadSingle();
                datapoint.NpxValue = br.ReadSingle();
            }
            datapoint.Failed = br.ReadBoolean();
            // Before version 8 the quality result is an Int32 enum value; from then on it is a
            // boolean where true means Pass.
            if (fileVersion < 8)
                datapoint.QualityResult = (QualityResult)br.ReadInt32();
            else
                datapoint.QualityResult = br.ReadBoolean() ? QualityResult.Pass : QualityResult.Fail;
            datapoint.Flagged = br.ReadBoolean();
            datapoint.Removed = br.ReadBoolean();
            // Before version 8 four normalised doubles are stored. Later versions store only
            // MedianCorrectedNPX, as a double until version 10 and as a single after that.
            if (fileVersion < 8)
            {
                datapoint.ExtNorm = br.ReadDouble();
                datapoint.IPCNormalized = br.ReadDouble();
                datapoint.IntensityNormalized = br.ReadDouble();
                datapoint.MedianCorrectedNPX = br.ReadDouble();
            }
            else
            {
                if (fileVersion < 10)
                    datapoint.MedianCorrectedNPX = br.ReadDouble();
                else
                    datapoint.MedianCorrectedNPX = br.ReadSingle();
            }
            if (fileVersion > 4)
                datapoint.FailedReason = br.ReadString();
            // An obsolete assay marks the point as failed with the reason "Invalid", overriding
            // any stored reason; this reads nothing from the stream.
            if (datapoint.Assay.Obsolete)
            {
                datapoint.Failed = true;
                datapoint.FailedReason = "Invalid";
            }
            // AssayFailed is stored only from version 18 on and is the last field of the record.
            if (fileVersion > 17)
                datapoint.AssayFailed = br.ReadBoolean();

            return datapoint;
        }
    }
}
