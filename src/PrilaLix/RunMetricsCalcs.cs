/*
 * Builds quality metrics for a project's plates and panels and stores them in project.RunMetrics,
 * keyed by the plate or panel object, then by display type, then by normalization method within a
 * list. UpdateRunMetrics clears old entries, then per panel fills one record per usable plate and
 * one for the panel, for NPX, for Ct, and for quantified values on the panel types IsUnExtTarget
 * accepts. Plate and panel routines share the same counting: they tally datapoints above LOD and
 * within quantification limits, then turn those fractions into detected-protein counts.
 */
using PrilaLix.Calculations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrilaLix
{
    public static class RunMetricsCalcs
    {
        /// <summary>
        /// Runs the plate-list overload once for each distinct panel, passing only that panel's
        /// plates; panels are compared by reference here, while the overload groups again by GUID.
        /// </summary>
        public static void UpdateRunMetrics(this Project project)
        {
            foreach (var panel in project.Plates.Select(x => x.Panel).Distinct())
            {
                var plates = project.Plates.Where(x => x.Panel == panel);

                project.UpdateRunMetrics(plates);
            }
        }

        /// <summary>
        /// Expects plates that share the first plate's panel, since only that panel's entry is
        /// checked for clearing. An empty sequence returns without touching anything.
        /// </summary>
        public static void UpdateRunMetrics(this Project project, IEnumerable<Plate> plates)
        {
            if (!plates.Any())
            {
                return;
            }

            // When the panel already has metrics, its entry and the entries of these plates are
            // removed, so GetRunMetrics below creates fresh records instead of returning the
            // previous ones.
            if (project.RunMetrics.ContainsKey(plates.First().Panel))
            {
                project.RunMetrics.Remove(plates.First().Panel);

                foreach (var plate in plates)
                {
                    project.RunMetrics.Remove(plate);
                }
            }

            // Clearing happens first, so if every plate is errored or QC-failed, the old metrics
            // are gone and none are rebuilt.
            if (!plates.Where(x => !x.PlateErrored && !x.QCFailed).Any())
            {
                return;
            }

            // Plates are grouped by panel GUID, and each group's normalization method and panel
            // come from its first plate.
            foreach (var panelGuid in plates.Select(x => x.Panel.GUID).Distinct())
            {
                var platesForPanel = plates.Where(x => x.Panel.GUID == panelGuid);

                if (!platesForPanel.Any())
                {
                    continue;
                }

                var firstPlate = platesForPanel.First();

                var normalization = NormalizationCalcs.GetNormalizationMethod(firstPlate.NormalisationMethod);

                // Each usable plate gets a record under the normalization description, one under
                // "Ct" with the Ct display type, and, for panel types IsUnExtTarget accepts, a
                // quantified record.
                foreach (var plate in platesForPanel.Where(x => !x.PlateErrored && !x.QCFailed))
                {
                    UpdateRunMetricsPlate(project, plate, normalization.NormalizationDescription);
                    UpdateRunMetricsPlate(project, plate, "Ct", DisplayType.CtValue);
                    if (IsUnExtTarget(plate.Panel.PanelType))
                    {
                        UpdateRunMetricsPlate(project, plate, normalization.NormalizationDescription, DisplayType.Quantified);
                    }
                }

                // Panel records are built after the plate loop for the same display types, and
                // from every usable plate of the panel in the project, not only the plates passed
                // in.
                UpdateRunMetricsPanel(project, firstPlate.Panel, normalization.NormalizationDescription);
                UpdateRunMetricsPanel(project, firstPlate.Panel, "Ct", DisplayType.CtValue);
                if (IsUnExtTarget(firstPlate.Panel.PanelType))
                {
                    UpdateRunMetricsPanel(project, firstPlate.Panel, normalization.NormalizationDescription, DisplayType.Quantified);
                }
            }
        }

        /// <summary>
        /// True for Target48, Focus, Flex and FlexFootprint; only these panel types get quantified
        /// metrics and a ProteinsWithinLOQ count.
        /// </summary>
        private static bool IsUnExtTarget(PanelType panelType)
        {
            return panelType == PanelType.Target48 || panelType == PanelType.Focus ||
                   panelType == PanelType.Flex || panelType == PanelType.FlexFootprint;
        }

        /// <summary>
        /// Fetches or creates the panel's record for this normalization and display type, then
        /// fills it from all plates of the project on this panel that are neither errored nor
        /// QC-failed.
        /// </summary>
        private static void UpdateRunMetricsPanel(this Project project, Panel panel, string normalizationMethod, DisplayType dt = DisplayType.NPXValue)
        {
            var runMetrics = project.GetRunMetrics(panel, normalizationMethod, dt);

            var plates = project.Plates.Where(plt => plt.Panel == panel && !plt.PlateErrored && !plt.QCFailed).ToList();

            UpdateRunMetricsPanel(panel, plates, runMetrics, normalizationMethod, dt);
        }

        /// <summary>
        /// Fills a panel-level record with flagged-sample counts and warning, inter-plate CV, three
        /// ANOVA counts, mean intra-plate CV and detected-protein counts. An empty plate list
        /// writes nothing.
        /// </summary>
        private static void UpdateRunMetricsPanel(Panel panel, List<Plate> plates, RunMetrics runMetrics, string normalizationMethod, DisplayType dt = DisplayType.NPXValue)
        {
            if (!plates.Any())
            {
                return;
            }

            List<double> flagged;
            AnovaResult columnAnovaRes;
            AnovaResult rowAnovaRes;
            AnovaResult plateAnovaRes;

            // One counter slot per assay that is neither internal control nor obsolete; slot i is
            // filled from the i-th such datapoint of each sample.
            var numberAssaysTotal = new int[panel.Assays.Count(assay => !assay.InternalControl && !assay.Obsolete)];
            var detectedAssays = new int[numberAssaysTotal.Length];
            var detectedAssaysloq = new int[numberAssaysTotal.Length];
            var overAllValidForIntraCVFromPlates = 0;
            var meanCV = 0.0;

            // CalculateAnova also stores NPX and Ct results on the panel itself.
            CalculateAnova(dt, plates, out plateAnovaRes, out rowAnovaRes, out columnAnovaRes);

            runMetrics.NumberOfPlates = plates.Count;

            //Run measures
            runMetrics.NumberOfFlaggedSamples = plates.Sum(plt => plt.Samples.Values.Count(s => s.Flagged && SampleRule.ExceptNotUsed(s.Type)));
            runMetrics.NumberOfSamples = plates.Sum(plt => plt.Samples.Values.Count(s => SampleRule.IsSample(s.Type)));
            // Warns when any plate has more than one sixth of its counted samples flagged: 16 of
            // 96 equals 1/6 exactly and does not warn, while 17 of 96 does. A plate with no
            // counted samples gives 0/0 = NaN, which never exceeds the limit.
            runMetrics.FlaggedWarning =
                plates.Any(
                    plt =>
                        (double)plt.Samples.Values.Count(s => s.Flagged && SampleRule.ExceptNotUsed(s.Type)) /
                        plt.Samples.Values.Count(s => SampleRule.ExceptNotUsed(s.Type)) > 1.0 / 6);

            // Only panel records hold InterCV and PlateANOVA; plate records do not set them.
            runMetrics.InterCV = Statistics.InterPlateCV(plates, out flagged);
            runMetrics.ColumnANOVA = columnAnovaRes;
            runMetrics.RowANOVA = rowAnovaRes;
            runMetrics.PlateANOVA = plateAnovaRes;

            runMetrics.NormalizationMethod = normalizationMethod;
            runMetrics.NormalizationTime = DateTime.Now;

            //Run per plate measures
            
            foreach (var plate in plates)
            {
                // The index restarts for each sample so that position i always lands in the same
                // assay slot.
                foreach (var sample in plate.Samples.Values.Where(s => SampleRule.IsSample(s.Type)))
                {
                    var index = 0;
                    foreach (var datapoint in sample.Datapoints.Values
                        .Where(dp => !dp.Assay.InternalControl && !dp.Assay.Obsolete))
                    {
                        numberAssaysTotal[index]++;

                        // Detected means NPX at or above the assay's MaxLOD, the highest plate LOD
                        // from CalculateMinMaxLOD, with neither datapoint nor sample failed. A NaN
                        // MaxLOD, left when no plate has an LOD for the assay, counts every
                        // unfailed datapoint as detected.
                        if ((datapoint.NpxValue >= datapoint.Assay.MaxLOD || double.IsNaN(datapoint.Assay.MaxLOD)) &&
                            !datapoint.Failed && !sample.Failed)
                        {
                            detectedAssays[index]++;
                        }

                        //Last check here is to make sure an out of range failure is counted out of range
                        if (plate.LOD != null && plate.LOD.ContainsKey(datapoint.Assay.ShortName) &&
                            datapoint.NpxValue >= plate.LOD[datapoint.Assay.ShortName] &&
                            datapoint.NpxValue >= datapoint.Assay.LLOQ && datapoint.NpxValue <= datapoint.Assay.ULOQ
                            && !datapoint.Failed && !sample.Failed && !datapoint.AssayFailed)
                        {
                            // Within LOQ needs this plate's own LOD for the assay, NPX inside LLOQ
                            // to ULOQ inclusive, and no datapoint, sample or assay failure; a
                            // plate without an LOD table never counts.
                            detectedAssaysloq[index]++;
                        }

                        index++;
                    }
                }

                // These calls come before IntraCV is read just below.
                plate.CalculateCV();
                plate.FootprintSignal();

                var signal = plate.Signal;

                // Plates whose IntraCV is NaN are left out of the mean: 5.0, NaN and 7.0 give 6.0,
                // and all NaN gives NaN.
                if (!double.IsNaN(plate.IntraCV))
                {
                    overAllValidForIntraCVFromPlates++;
                    meanCV += plate.IntraCV;
                }
            }

            if (overAllValidForIntraCVFromPlates > 0)
            {
                meanCV /= overAllValidForIntraCVFromPlates;
            }
            else
            {
                meanCV = double.NaN;
            }

            runMetrics.IntraCV = meanCV;
           
            var numberAssaysOut = 0;
            // An assay counts when enough samples are detected: half for quantified display of an
            // assay with nonzero LLOQ, three quarters otherwise. With 40 samples, 20 passes the
            // first rule and 30 the second, but 29 does not. A slot with no samples gives 0/0 =
            // NaN and is not counted.
            for (var count = 0; count < numberAssaysTotal.Length; count++)
            {
                // This lookup drops the same InternalControl and Obsolete assays as the counters,
                // so count maps to the same assay.
                if (panel.Assays.Where(assay => !assay.InternalControl && !assay.Obsolete).ElementAt(count).LLOQ != 0 &&
                    dt == DisplayType.Quantified)
                {
                    if ((double)detectedAssays[count] / numberAssaysTotal[count] >= 0.5) { numberAssaysOut++; }
                }
                else if ((double)detectedAssays[count] / numberAssaysTotal[count] >= 0.75)
                {
                    numberAssaysOut++;
                }
            }

            // AnovaResult is reused here as a count-out-of-total pair.
            runMetrics.ProteinsDetected = new AnovaResult { AssayCount = numberAssaysOut, TotalAssays = numberAssaysTotal.Length };

            // The panel type comes from the first plate, as all plates here share one panel.
            var panelType = plates[0].Panel.PanelType;
            if (IsUnExtTarget(panelType))
            {
                numberAssaysOut = 0;
                for (var count = 0; count < numberAssaysTotal.Length; count++)
                {
                    // This rule needs strictly more than half: 20 of 40 within LOQ does not count,
                    // but 21 does.
                    if ((double)detectedAssaysloq[count] / numberAssaysTotal[count] > 0.5) { numberAssaysOut++; }
                }

                runMetrics.ProteinsWithinLOQ = new AnovaResult { AssayCount = numberAssaysOut, TotalAssays = numberAssaysTotal.Length };
            }
        }

        /// <summary>
        /// Builds one plate's record with the same detection counting as the panel version plus the
        /// plate's Signal. Its ANOVAs come from the plate's own column and row methods.
        /// </summary>
        private static void UpdateRunMetricsPlate(this Project project, Plate plate, string normalizationMethod, DisplayType dt = DisplayType.NPXValue)
        {
            var runMetrics = project.GetRunMetrics(plate, normalizationMethod, dt);

            // A one-item list keeps the counting loop in the same shape as the panel version.
            var plates = new List<Plate>() { plate };

            var numberAssaysTotal = new int[plate.Panel.Assays.Count(assay => !assay.InternalControl && !assay.Obsolete )];
            var detectedAssays = new int[numberAssaysTotal.Length];
            var detectedAssaysloq = new int[numberAssaysTotal.Length];

            // These calls come before IntraCV and Signal are read below.
            plate.CalculateCV();
            plate.FootprintSignal();

            runMetrics.NumberOfPlates = 1;

            //Run measures
            runMetrics.NumberOfFlaggedSamples = plate.Samples.Values.Count(s => s.Flagged && SampleRule.ExceptNotUsed(s.Type));
            // Applies the same one-sixth warning as the panel version, for this plate alone.
            runMetrics.FlaggedWarning = ((double) plate.Samples.Values.Count(s => s.Flagged && SampleRule.ExceptNotUsed(s.Type))/
                                         plate.Samples.Values.Count(s => SampleRule.ExceptNotUsed(s.Type)) > 1.0 / 6);

            runMetrics.NumberOfSamples = plate.Samples.Values.Count(s => SampleRule.IsSample(s.Type));
            runMetrics.IntraCV = plate.IntraCV;
            runMetrics.ColumnANOVA = plate.CalculateColumnAnova(dt);
            runMetrics.RowANOVA = plate.CalculateRowAnova(dt);

            runMetrics.NormalizationMethod = normalizationMethod;
            runMetrics.NormalizationTime = DateTime.Now;

            //Run per plate measures
            runMetrics.Signal = plate.Signal;
            //How many Assays were above the LOD
            foreach (var pt in plates)
            {
                foreach (var sample in pt.Samples.Values.Where(s => SampleRule.IsSample(s.Type)))
                {
                    var index = 0;
                    foreach (var datapoint in sample.Datapoints.Values
                        .Where(dp => !dp.Assay.InternalControl && !dp.Assay.Obsolete ))
                    {
                        numberAssaysTotal[index]++;

                        if ((datapoint.NpxValue >= datapoint.Assay.MaxLOD || double.IsNaN(datapoint.Assay.MaxLOD)) &&
                            !datapoint.Failed && !sample.Failed)
                        {
                            detectedAssays[index]++;
                        }

                        //Last check here is to make sure an out of range failure is counted out of range
                        if (plate.LOD != null && plate.LOD.ContainsKey(datapoint.Assay.ShortName) &&
                            datapoint.NpxValue >= plate.LOD[datapoint.Assay.ShortName] &&
                            datapoint.NpxValue >= datapoint.Assay.LLOQ && datapoint.NpxValue <= datapoint.Assay.ULOQ
                            && !datapoint.Failed && !sample.Failed && !datapoint.AssayFailed)
                        {
                            detectedAssaysloq[index]++;
                        }

                        index++;
                    }
                }
            }

            var numberAssaysOut = 0;
            for (var count = 0; count < numberAssaysTotal.Length; count++)
            {
                if (plate.Panel.Assays.Where(assay => !assay.InternalControl && !assay.Obsolete).ElementAt(count).LLOQ != 0 &&
                    dt == DisplayType.Quantified)
                {
                    if ((double)detectedAssays[count] / numberAssaysTotal[count] >= 0.5) { numberAssaysOut++; }
                }
                else if ((double)detectedAssays[count] / numberAssaysTotal[count] >= 0.75)
                {
                    numberAssaysOut++;
                }
            }

            runMetrics.ProteinsDetected = new AnovaResult { AssayCount = numberAssaysOut, TotalAssays = numberAssaysTotal.Length };

            if (IsUnExtTarget(plate.Panel.PanelType))
            {
                numberAssaysOut = 0;
                for (var count = 0; count < numberAssaysTotal.Length; count++)
                {
                    if ((double)detectedAssaysloq[count] / numberAssaysTotal[count] > 0.5) { numberAssaysOut++; }
                }

                runMetrics.ProteinsWithinLOQ = new AnovaResult { AssayCount = numberAssaysOut, TotalAssays = numberAssaysTotal.Length };
            }
        }

        /// <summary>
        /// Returns the record for this Plate or Panel, display type and normalization, creating
        /// missing dictionary levels and the record. For Ct, the first record in the list is
        /// returned whatever its method, so only one Ct record is ever used per object; new Ct
        /// records start without a NormalizationMethod.
        /// </summary>
        private static RunMetrics GetRunMetrics(this Project project, object metricsObject, string normalizationMethod, DisplayType dt = DisplayType.NPXValue)
        {
            List<RunMetrics> runmetricsList;

            // There are three cases: both levels exist; only the object level exists, so a list is
            // added for dt; or neither exists, so both are created.
            if (project.RunMetrics.ContainsKey(metricsObject) && project.RunMetrics[metricsObject].ContainsKey(dt))
            {
                runmetricsList = project.RunMetrics[metricsObject][dt];
            }
            else if (project.RunMetrics.ContainsKey(metricsObject))
            {
                runmetricsList = new List<RunMetrics>();
                project.RunMetrics[metricsObject][dt] = runmetricsList;
            }
            else
            {
                runmetricsList = new List<RunMetrics>();
                project.RunMetrics[metricsObject] = new Dictionary<DisplayType, List<RunMetrics>>() { { dt, runmetricsList } };
            }

            
            foreach (var metrics in runmetricsList)
            {
                if (metrics.NormalizationMethod == normalizationMethod || dt == DisplayType.CtValue)
                {
                    return metrics;
                }
            }

            var runMetricsOut = new RunMetrics();
            if (dt != DisplayType.CtValue)
            {
                runMetricsOut.NormalizationMethod = normalizationMethod;
            }

            runmetricsList.Add(runMetricsOut);

            return runMetricsOut;
        }

        /// <summary>
        /// Counts, per ANOVA kind, how many eligible assays give a result below 0.05, out of the
        /// assays that are neither control nor obsolete and have a nonblank Name. The panel comes
        /// from plates[0], so the list must not be empty.
        /// </summary>
        private static void CalculateAnova(DisplayType dt, List<Plate> plates, out AnovaResult plateAnovaResOut, out AnovaResult rowAnovaResOut, out AnovaResult colAnovaResOut)
        {
            var panel = plates[0].Panel;

            AnovaResult plateAnovaRes = new AnovaResult();
            AnovaResult rowAnovaRes = new AnovaResult();
            AnovaResult colAnovaRes = new AnovaResult();
            var lockObj = new object();

            plateAnovaRes.TotalAssays = 0;
            rowAnovaRes.TotalAssays = 0;
            colAnovaRes.TotalAssays = 0;

            plateAnovaRes.AssayCount = 0;
            rowAnovaRes.AssayCount = 0;
            colAnovaRes.AssayCount = 0;

            // Assays run in parallel, so every shared counter update happens under lockObj.
            Parallel.ForEach(
                panel.Assays.Where(ass => !ass.InternalControl && !ass.Obsolete && !string.IsNullOrWhiteSpace(ass.Name)),
                assay =>
                {
                    // Inc these outside of try / catch as these expect to work
                    lock (lockObj)
                    {
                        // Totals rise before any ANOVA runs, so an assay whose calculation throws
                        // is still counted in the total but not as below 0.05.
                        plateAnovaRes.TotalAssays++;
                        rowAnovaRes.TotalAssays++;
                        colAnovaRes.TotalAssays++;
                    }

                    // Each ANOVA has its own try, so one that fails does not stop the other two
                    // for this assay; the message goes to the console.
                    try
                    {
                        var plateAnova = Statistics.PlateAnova(plates, assay, dt);

                        // A NaN result, or one at or above 0.05, leaves the count unchanged.
                        if (!double.IsNaN(plateAnova) && plateAnova < 0.05)
                        {
                            lock (lockObj)
                            {
                                plateAnovaRes.AssayCount++;
                            }
                        }
                    } 
                    catch(Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }

                    try
                    {
                        var rowAnova = Statistics.Anova(plates, assay, AnovaType.Row, dt);

                        if (!double.IsNaN(rowAnova) && rowAnova < 0.05)
                        {
                            lock (lockObj)
                            {
                                rowAnovaRes.AssayCount++;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }

                    try
                    {
                        var columnAnova = Statistics.Anova(plates, assay, AnovaType.Column, dt);

                        if (!double.IsNaN(columnAnova) && columnAnova < 0.05)
                        {
                            lock (lockObj)
                            {
                                colAnovaRes.AssayCount++;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    return;
                }
            );

            // Only NPX and Ct results are stored on the panel; quantified results reach the caller
            // through the out parameters alone.
            if (dt == DisplayType.NPXValue)
            {
                panel.PlateAnovaNPX = plateAnovaRes;
                panel.RowAnovaNPX = rowAnovaRes;
                panel.ColAnovaNPX = colAnovaRes;
            }
            else if (dt == DisplayType.CtValue)
            {
                panel.PlateAnovaCt = plateAnovaRes;
                panel.RowAnovaCt = rowAnovaRes;
                panel.ColAnovaCt = colAnovaRes;
            }

            plateAnovaResOut = plateAnovaRes;
            rowAnovaResOut = rowAnovaRes;
            colAnovaResOut = colAnovaRes;
        }
    }
}
