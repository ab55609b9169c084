/*
 * Builds the rows of a quality-control table for one focus plate from the accuracy and precision
 * values stored on the plate, and flags each value that falls outside its limit. The single method
 * first covers the control samples and then the calibrators. Each part runs in the same order: one
 * accuracy row per sample, an "Average" row with a Pass or Fail verdict, one precision row per
 * sample, another "Average" row, and empty spacer rows between them. Limits come from the
 * project's selected QC controls for the plate's panel, or from the assay's own calibrator fields.
 * A running counter numbers the rows in the order they are created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrilaLix;

namespace Pelmemex.Blackberry.Helpers
{
    /// <summary>
    /// Stateless helper. The method reads the plate and project it is given and builds a new list
    /// on each call.
    /// </summary>
    public static class PlateHelper
    {
        /// <summary>
        /// Returns null when the plate does not qualify for the table. Otherwise it returns a list,
        /// which may be empty or hold only some sections, for example when a control sample is
        /// missing or the calibrator section throws.
        /// </summary>
        public static List<QCControlRow> FocusQCContolDataForTable(Plate plate, Project project)
        {
            List<QCControlRow> RetList = new();

            // These four guards return null rather than an empty list, so callers can tell "no
            // table for this plate" apart from "table with no rows".
            if (plate.Panel.PanelType != PanelType.Focus) /*Not a focus chip*/
            {
                return null;
            }
            if (plate.NormalisationMethod == NormalisationMethod.None)
            {
                return null;
            }
            if (plate.QcResults == null || plate.QcResults.Count == 0)
            {
                return null;
            }
            // The QC controls are keyed by the upper-cased panel short name, so the same transform
            // must be used here and in the lookup that follows.
            if (!project.SelectedQCControls.ContainsKey(plate.Panel.ShortName.ToUpper())) /*qccontrols for the panel that was used by the plate*/
            {
                return null;
            }

            // Limits are looked up by sample type and then by assay LorlemexID. Every lookup into
            // this dictionary below indexes it directly, so each control type and each
            // non-internal assay needs an entry.
            Dictionary<ISampleType, Dictionary<string, ControlSampleQC>> thresholds = project.SelectedQCControls[plate.Panel.ShortName.ToUpper()].ControlSampleQCs;

            /*Assay section*/
            #region AssaySection
            QCControlRow ControlRow;

            List<QCControlResultItem> ControlResltItemList;
            List<QCControlResultItem> PrecConControlResltItemList;
            QCControlRow QCConrow;
            int NrOfResultItemsFailed;

            ControlRow = new QCControlRow();

            // index numbers rows across the whole table and is incremented even for rows that are
            // later replaced, so the numbers are ordered but may have gaps. indexitem numbers the
            // assay cells within a row.
            int index = 0;
            int indexitem = 0;
            bool controlSampleMissing = false;

            // First loop: one accuracy row per focus control type, in the order that
            // FocusControlTypes yields them.
            foreach (ISampleType SampleControl in SampleType.FocusControlTypes)
            {
                Sample sample = plate.Samples.Values.Where(smpl => smpl.Type == SampleControl).FirstOrDefault();
                // A missing control sample stops this loop, and the flag it sets skips every later
                // control row. Rows already added for earlier controls stay in the list.
                if (sample == null)
                {
                    controlSampleMissing = true;
                    break;
                }

                ControlRow = new QCControlRow();
                ControlRow.TypeOfValueText = "Accuracy";
                ControlRow.Sample = sample.Name;
                ControlRow.Run = plate.Name;
                ControlRow.Index = index++;

                // QC result keys use underscores where the type name has spaces, so "X Y" is
                // looked up as "X_Y".
                string SampleControlName = SampleControl.Name.Replace(" ", "_");

                List<QCControlResultItem> AccuracyResultItemList = new();

                // Internal-control assays are left out of every row in this table, so all rows
                // have matching assay columns.
                foreach (Assay assay in plate.Panel.Assays.Where(ass => ass.InternalControl == false))
                {
                    QCControlResultItem ControlResultItem = new();
                    ControlResultItem.Index = indexitem++;
                    ControlResultItem.ResultItemName = assay.ShortName;
                    double Value = double.NaN;
                    // Each level of the nested result dictionary is checked before indexing:
                    // plate, then sample key, then assay, then metric name. A value that is absent
                    // anywhere along that path stays NaN instead of throwing.
                    if (plate.QcResults.ContainsKey(plate) && plate.QcResults[plate].ContainsKey(SampleControlName) && plate.QcResults[plate][SampleControlName].ContainsKey(assay) && plate.QcResults[plate][SampleControlName][assay].ContainsKey("accuracy"))
                    {
                        Value = plate.QcResults[plate][SampleControlName][assay]["accuracy"];
                    }

                    // The "0%" format multiplies by 100 and rounds, so 0.953 is shown as "95%".
                    // NaN is then replaced by the literal text.
                    ControlResultItem.Result = $"{Value:0%}";
                    if (double.IsNaN(Value))
                    {
                        ControlResultItem.Result = "NaN";
                    }
                    // Accuracy is a ratio where 1 is ideal, so the deviation |1 − value| is
                    // compared with the limit. For example, 0.93 gives 0.07, which is flagged
                    // against a limit of 0.05. NaN never compares greater than anything, so a
                    // missing value is shown but never marked.
                    if (Math.Abs(1 - Value) > thresholds[SampleControl][assay.LorlemexID].AccuracyThreshold)
                    {
                        ControlResultItem.MarkResult = true;
                    }

                    AccuracyResultItemList.Add(ControlResultItem);
                }

                ControlRow.QCControlResultItems = AccuracyResultItemList;
                RetList.Add(ControlRow);

                ControlRow = new QCControlRow();
                ControlRow.Index = index++;
            }

            // The control averages are only built when every focus control sample was found.
            if (!controlSampleMissing)
            {
                ControlRow = new QCControlRow();
                ControlRow.Index = index++;
                ControlRow.Sample = "Average";
                ControlRow.TypeOfValueText = "";

                ControlResltItemList = new();

                NrOfResultItemsFailed = 0;
                indexitem = 0;
                foreach (Assay assay in plate.Panel.Assays.Where(ass => ass.InternalControl == false))
                {
                    QCControlResultItem ControlResultItem = new();
                    ControlResultItem.Index = indexitem++;
                    ControlResultItem.ResultItemName = assay.ShortName;
                    double Value = double.NaN;

                    try
                    {
                        // Averages the accuracy over every result key that starts with "Control",
                        // skipping NaN values. For example, 0.96 and 1.08 average to 1.02. An
                        // empty sequence makes Average throw, and so does a key without this assay
                        // or metric.
                        Value = plate.QcResults[plate].Where(kv => kv.Key.StartsWith("Control")).Where(kv => !(double.IsNaN(kv.Value[assay]["accuracy"]))).Average(kv => kv.Value[assay]["accuracy"]);
                    }
                    catch
                    {
                        // Any failure in the average becomes NaN. NaN is then never flagged, so it
                        // does not count toward a Fail.
                        Value = double.NaN;
                    }

                    ControlResultItem.Result = $"{Value:0%}";

                    // All average rows take their limit from the Control1 entry for the assay,
                    // whichever samples were averaged.
                    if (Math.Abs(1 - Value) > thresholds[SampleType.Control1][assay.LorlemexID].AccuracyThreshold)
                    {
                        ControlResultItem.MarkResult = true;
                        NrOfResultItemsFailed++;
                    }
                    else
                    {
                        ControlResultItem.MarkResult = false;
                    }

                    ControlResltItemList.Add(ControlResultItem);
                }
                // The row verdict is Fail if at least one assay cell was flagged. A Fail also
                // marks the whole row.
                if (NrOfResultItemsFailed > 0)
                {
                    ControlRow.Run = "Fail";
                    ControlRow.MarkResult = true;
                }
                else
                {
                    ControlRow.Run = "Pass";
                }

                ControlRow.QCControlResultItems = ControlResltItemList;
                // A fresh list is needed because the previous list now belongs to the row just
                // added. Reusing it would add cells to that row.
                ControlResltItemList = new();
                RetList.Add(ControlRow);
                // An empty row with no result cells, added as a visual spacer after the average
                // row.
                ControlRow = new();
                ControlRow.Index = index++;
                ControlRow.QCControlResultItems = new();
                RetList.Add(ControlRow);

                ControlRow = new QCControlRow();
                ControlRow.Index = index++;
                ControlRow.QCControlResultItems = new();

                // Second loop, over the same control types, building precision rows. This row
                // set-up is replaced on each pass before use.
                foreach (ISampleType controlSample in SampleType.FocusControlTypes)
                {
                    Sample sample = plate.Samples.Values.Where(smpl => smpl.Type == controlSample).FirstOrDefault();
                    if (sample == null)
                    {
                        controlSampleMissing = true;
                        break;
                    }

                    ControlRow = new QCControlRow();
                    ControlRow.Index = index++;
                    ControlRow.TypeOfValueText = "Precision";
                    ControlRow.Sample = sample.Name;
                    ControlRow.Run = plate.Name;

                    indexitem = 0;
                    foreach (Assay assay in plate.Panel.Assays.Where(ass => ass.InternalControl == false))
                    {
                        QCControlResultItem ControlResultItem = new();
                        ControlResultItem.Index = indexitem++;
                        ControlResultItem.ResultItemName = assay.ShortName;
                        double Value = double.NaN;

                        string ControlSampleName = controlSample.Name.Replace(" ", "_");

                        if (plate.QcResults.ContainsKey(plate) && plate.QcResults[plate].ContainsKey(ControlSampleName) && plate.QcResults[plate][ControlSampleName].ContainsKey(assay) && plate.QcResults[plate][ControlSampleName][assay].ContainsKey("precision"))
                        {
                            Value = plate.QcResults[plate][ControlSampleName][assay]["precision"];
                        }

                        ControlResultItem.Result = $"{Value:0%}";
                        if (double.IsNaN(Value))
                        {
                            ControlResultItem.Result = "NaN";
                        }
                        // Precision is compared directly with the limit rather than as a deviation
                        // from 1, because a lower value is better. For example, 0.12 is flagged
                        // against a limit of 0.10.
                        if (Value > thresholds[controlSample][assay.LorlemexID].PrecisionThreshold)
                        {
                            ControlResultItem.MarkResult = true;
                        }

                        ControlResltItemList.Add(ControlResultItem);
                    }

                    // The row takes the list built in this pass, and the list is then renewed so
                    // that the next sample's cells start empty.
                    ControlRow.QCControlResultItems = ControlResltItemList;
                    ControlResltItemList = new();
                    RetList.Add(ControlRow);
                    ControlRow = new QCControlRow();
                }

                // Re-checked because the precision loop can also set the missing flag.
                if (!controlSampleMissing)
                {
                    QCConrow = new QCControlRow();
                    QCConrow.Index = index++;
                    QCConrow.TypeOfValueText = "";
                    QCConrow.Sample = "Average";
                    PrecConControlResltItemList = new();

                    NrOfResultItemsFailed = 0;
                    indexitem = 0;
                    foreach (Assay assay in plate.Panel.Assays.Where(ass => ass.InternalControl == false))
                    {
                        QCControlResultItem ControlResultItem = new();
                        ControlResultItem.Index = indexitem++;
                        ControlResultItem.ResultItemName = assay.ShortName;
                        double Value = double.NaN;

                        try
                        {
                            // Same averaging as for accuracy, using the "precision" metric over
                            // the "Control" keys, with the same fallback to NaN on failure.
                            Value = plate.QcResults[plate].Where(kv => kv.Key.StartsWith("Control")).Where(kv => !(double.IsNaN(kv.Value[assay]["precision"]))).Average(kv => kv.Value[assay]["precision"]);
                        }
                        catch
                        {
                            Value = double.NaN;
                        }

                        ControlResultItem.Result = $"{Value:0%}";

                        if (Value > thresholds[SampleType.Control1][assay.LorlemexID].PrecisionThreshold)
                        {
                            ControlResultItem.MarkResult = true;
                            NrOfResultItemsFailed++;
                        }
                        else
                        {
                            ControlResultItem.MarkResult = false;
                        }

                        PrecConControlResltItemList.Add(ControlResultItem);
                    }
                    if (NrOfResultItemsFailed > 0)
                    {
                        QCConrow.Run = "Fail";
                        QCConrow.MarkResult = true;
                    }
                    else
                    {
                        QCConrow.Run = "Pass";
                    }

                    // After the precision average row, a spacer row closes the control section.
                    QCConrow.QCControlResultItems = PrecConControlResltItemList;
                    RetList.Add(QCConrow);
                    ControlRow = new QCControlRow();
                    ControlRow.Index = index++;
                    ControlRow.QCControlResultItems = new();
                    RetList.Add(ControlRow);
                }
            }

            /*CalIbraTor SectioN*/
            #endregion AssaySection

            try
            {
                #region CalibratorSectionCalibrator

                // The whole calibrator section sits in a try whose catch is empty. An exception
                // here, such as a missing Control1 limit, ends the section quietly, and rows added
                // up to that point are still returned. This section runs even when a control
                // sample was missing.
                QCControlRow CalControlRow = new QCControlRow();
                CalControlRow.Index = index++;

                // A fixed list of three calibrator types, in this order. It is reused for the
                // precision rows further down.
                List<ISampleType> CalibTypes = new() { SampleType.CalibratorA, SampleType.CalibratorB, SampleType.CalibratorC };

                foreach (ISampleType calType in CalibTypes)
                {
                    Sample sample = plate.Samples.Values.Where(smpl => smpl.Type == calType).FirstOrDefault();
                    // Unlike the controls, a missing calibrator only skips that calibrator, and
                    // the later ones are still processed.
                    if (sample == null)
                    {
                        continue;
                    }

                    CalControlRow.TypeOfValueText = "Accuracy";
                    CalControlRow.Sample = sample.Name;
                    CalControlRow.Run = plate.Name;

                    // Calibrator result keys follow the same rule of spaces becoming underscores
                    // as the control keys.
                    string CalName = calType.Name;
                    CalName = CalName.Replace(" ", "_");

                    List<QCControlResultItem> CalControlResultItems = new();
                    int idx = 0;
                    foreach (Assay assay in plate.Panel.Assays.Where(ass => ass.InternalControl == false))
                    {
                        QCControlResultItem ControlResultItem = new();
                        ControlResultItem.Index = idx++;
                        ControlResultItem.ResultItemName = assay.ShortName;

                        double tempval = double.NaN;
                        if (plate.QcResults.ContainsKey(plate) && plate.QcResults[plate].ContainsKey(CalName) && plate.QcResults[plate][CalName].ContainsKey(assay) && plate.QcResults[plate][CalName][assay].ContainsKey("accuracy"))
                        {
                            tempval = plate.QcResults[plate][CalName][assay]["accuracy"];
                        }

                        ControlResultItem.Result = $"{tempval:0%}";
                        if (double.IsNaN(tempval))
                        {
                            ControlResultItem.Result = "NaN";
                        }

                        ControlResultItem.MarkResult = false;
                        // Calibrator accuracy uses the assay's own Cal_A_Diff for all three
                        // calibrators, not the project limits.
                        if (Math.Abs(1 - tempval) > assay.Cal_A_Diff)
                        {
                            ControlResultItem.MarkResult = true;
                        }

                        CalControlResultItems.Add(ControlResultItem);
                    }

                    CalControlRow.QCControlResultItems = CalControlResultItems;
                    RetList.Add(CalControlRow);
                    // Only the first calibrator row gets a number from index. The rows created
                    // here keep the default Index.
                    CalControlRow = new QCControlRow();
                }

                ControlRow = new QCControlRow();
                ControlRow.Index = index++;
                ControlRow.Sample = "Average";
                ControlRow.TypeOfValueText = "";

                ControlResltItemList = new();

                NrOfResultItemsFailed = 0;
                indexitem = 0;
                foreach (Assay assay in plate.Panel.Assays.Where(ass => ass.InternalControl == false))
                {
                    QCControlResultItem ControlResultItem = new();
                    ControlResultItem.Index = indexitem++;
                    ControlResultItem.ResultItemName = assay.ShortName;
                    double Value = double.NaN;

                    try
                    {
                        // Averages over result keys starting with "Cal", skipping NaN values. The
                        // limit applied below is still the Control1 accuracy limit from the
                        // project.
                        Value = plate.QcResults[plate].Where(kv => kv.Key.StartsWith("Cal")).Where(kv => !(double.IsNaN(kv.Value[assay]["accuracy"]))).Average(kv => kv.Value[assay]["accuracy"]);
                    }
                    catch
                    {
                        Value = double.NaN;
                    }

                    ControlResultItem.Result = $"{Value:0%}";

                    // The same deviation rule as for the control accuracy average: |1 − average|
                    // above the limit flags the cell and counts toward a Fail.
                    if (Math.Abs(1 - Value) > thresholds[SampleType.Control1][assay.LorlemexID].AccuracyThreshold)
                    {
                        ControlResultItem.MarkResult = true;
                        NrOfResultItemsFailed++;
                    }
                    else
                    {
                        ControlResultItem.MarkResult = false;
                    }

                    ControlResltItemList.Add(ControlResultItem);
                }

                if (NrOfResultItemsFailed > 0)
                {
                    ControlRow.Run = "Fail";
                    ControlRow.MarkResult = true;
                }
                else
                {
                    ControlRow.Run = "Pass";
                }

                ControlRow.QCControlResultItems = ControlResltItemList;
                ControlResltItemList = new();
                RetList.Add(ControlRow);
                ControlRow = new QCControlRow();
                ControlRow.Index = index++;
                ControlRow.QCControlResultItems = new();
                RetList.Add(ControlRow);

                // Calibrator precision rows, one per calibrator that is present on the plate.
                foreach (ISampleType calType in CalibTypes)
                {
                    Sample sample = plate.Samples.Values.Where(smpl => smpl.Type == calType).FirstOrDefault();
                    if (sample == null)
                    {
                        continue;
                    }

                    QCControlRow CalPrecisionRow = new QCControlRow();
                    CalPrecisionRow.Index = index++;
                    CalPrecisionRow.TypeOfValueText = "Precision";
                    CalPrecisionRow.Sample = sample.Name;
                    CalPrecisionRow.Run = plate.Name;

                    indexitem = 0;
                    foreach (Assay assay in plate.Panel.Assays.Where(ass => ass.InternalControl == false))
                    {
                        QCControlResultItem ControlResultItem = new();
                        ControlResultItem.Index = indexitem++;
                        ControlResultItem.ResultItemName = assay.ShortName;
                        double Value = double.NaN;

                        string CalibratorSampleName = calType.Name.Replace(" ", "_");

                        if (plate.QcResults.ContainsKey(plate) && plate.QcResults[plate].ContainsKey(CalibratorSampleName) && plate.QcResults[plate][CalibratorSampleName].ContainsKey(assay) && plate.QcResults[plate][CalibratorSampleName][assay].ContainsKey("precision"))
                        {
                            Value = plate.QcResults[plate][CalibratorSampleName][assay]["precision"];
                        }

                        ControlResultItem.Result = $"{Value:0%}";
                        if (double.IsNaN(Value))
                        {
                            ControlResultItem.Result = "NaN";
                        }
                        // CalibratorCVThreshold is divided by 100, so it is held as a percentage.
                        // For example, 15 becomes 0.15, and a precision of 0.18 is then flagged.
                        if (Value > (assay.CalibratorCVThreshold / 100.0))
                        {
                            ControlResultItem.MarkResult = true;
                        }

                        ControlResltItemList.Add(ControlResultItem);
                    }
                    CalPrecisionRow.QCControlResultItems = ControlResltItemList;
                    // The list is renewed for the next calibrator. Without this, the rows would
                    // share and grow the same list.
                    ControlResltItemList = new();
                    RetList.Add(CalPrecisionRow);
                }

                QCConrow = new QCControlRow();
                QCConrow.Index = index++;
                QCConrow.TypeOfValueText = "";
                QCConrow.Sample = "Average";
                List<QCControlResultItem> AvgPrecCalibControlResltItemList = new();

                NrOfResultItemsFailed = 0;
                indexitem = 0;
                foreach (Assay assay in plate.Panel.Assays.Where(ass => ass.InternalControl == false))
                {
                    QCControlResultItem ControlResultItem = new();
                    ControlResultItem.Index = indexitem++;
                    ControlResultItem.ResultItemName = assay.ShortName;
                    double Value = double.NaN;

                    try
                    {
                        // Averages the "precision" metric over the "Cal" keys. Any failure falls
                        // back to NaN, which is never flagged.
                        Value = plate.QcResults[plate].Where(kv => kv.Key.StartsWith("Cal")).Where(kv => !(double.IsNaN(kv.Value[assay]["precision"]))).Average(kv => kv.Value[assay]["precision"]);
                    }
                    catch
                    {
                        Value = double.NaN;
                    }

                    ControlResultItem.Result = $"{Value:0%}";

                    // The calibrator precision average is judged against the Control1 precision
                    // limit, not against the assay's own CV threshold used on the rows above.
                    if (Value > thresholds[SampleType.Control1][assay.LorlemexID].PrecisionThreshold)
                    {
                        ControlResultItem.MarkResult = true;
                        NrOfResultItemsFailed++;
                    }
                    else
                    {
                        ControlResultItem.MarkResult = false;
                    }

                    AvgPrecCalibControlResltItemList.Add(ControlResultItem);
                }
                if (NrOfResultItemsFailed > 0)
                {
                    QCConrow.Run = "Fail";
                    QCConrow.MarkResult = true;
                }
                else
                {
                    QCConrow.Run = "Pass";
                }

                QCConrow.QCControlResultItems = AvgPrecCalibControlResltItemList;
                RetList.Add(QCConrow);
                // A final spacer row closes the calibrator section.
                ControlRow = new QCControlRow();
                ControlRow.Index = index++;
                ControlRow.QCControlResultItems = new();
                RetList.Add(ControlRow);
                #endregion CalibratorSectionCalibrator
            }
            catch (Exception)
            {
            }

            // Returns the rows in creation order, including the spacer rows, which have empty
            // result lists.
            return RetList;
        }
    }
}
