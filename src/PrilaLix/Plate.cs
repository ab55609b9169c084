/*
 * Holds one run plate's samples, their datapoints and run metadata, and computes plate-level
 * quality control, limits of detection, intensity normalization, CVs and ANOVA summaries over
 * them. Samples live in a dictionary keyed by sample name, and each sample's datapoints are
 * matched to Panel.Assays by position, so the panel setter, CalculateLOD and both normalizers
 * depend on datapoint order following assay order. CalculateQC picks a routine by panel type; each
 * routine clears old flags, runs CalculateControlDeviation on control subsets, rebuilds
 * QCCriterias and marks datapoints AssayFlagged or AssayFailed. Project settings such as IgnoreQc
 * and the selected QC controls come from the project given to the constructor. Review data, sample
 * auxiliary data and QC criteria round-trip through a paired binary reader and writer, and sample
 * manifests and layouts rename and retype samples before the dictionary is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PrilaLix.DataModel;

namespace PrilaLix
{
	/// <summary>
	/// Disposing disposes every sample and empties Samples; the plate holds no other disposable
	/// resources.
	/// </summary>
	public class Plate : IPlate, IDisposable
	{
		/// <summary>
		/// Each new plate gets a fresh identifier; ReadAuxilaryFile replaces it with the stored
		/// one.
		/// </summary>
		public Guid GUID { get; set; } = Guid.NewGuid();

		/// <summary>
		/// Guid.Empty means no manifest is applied; ApplySamplePlateManifest resets it and then
		/// sets it from the manifest.
		/// </summary>
		public Guid SamplePlateManifestGUID { get; set; } = Guid.Empty;

		/// <summary>
		/// Guid.Empty means no sample-type layout is applied; ApplySampleTypeLayout sets it from
		/// the layout's Guid.
		/// </summary>
		public Guid SamplePlateLayoutGUID { get; set; } = Guid.Empty;

		/// <summary>
		/// The QC, LOD and normalization code reads this field directly, so it bypasses the
		/// rebinding done by the Panel setter.
		/// </summary>
		private Panel _panel;


		public string RunName { get; set; } = string.Empty;

		public string RunDataID { get; set; }


		public bool QCReviewComplete { get; set; }

		public string QCReviewCompletedBy { get; set; }

		public string ReviewComments { get; set; }

		public string PanelLotID { get; set; }

		public string SamplePlateLotID { get; set; }

		public string SamplePlateManifestName { get; set; }
		
		public string Q100FileChecksum { get; set; } = string.Empty;

		/// <summary>
		/// Each QC routine replaces this list, and in all three routines index 0 is the
		/// flagged-sample count criterion that later steps update by index. ReadAuxilaryFile
		/// reloads it from schema 3 files.
		/// </summary>
		public List<QCCriteria> QCCriterias;

		public string IFCFormat { get; set; }

		/// <summary>
		/// Persisted with a 16-bit length prefix; a stored length of zero leaves the property
		/// untouched on read.
		/// </summary>
		public byte[] EncryptedName { get; set; }

		/// <summary>
		/// Persisted as a 16-bit count followed by one 32-bit value per chamber, and read back only
		/// from schema 2 files.
		/// </summary>
		public int[] AssayIFCChambers { get; set; }


		/// <summary>
		/// Drives State: an errored plate reports Errored, any other reports Done.
		/// </summary>
		public bool PlateErrored { get; set; }

		public string PlateError { get; set; }

		/// <summary>
		/// Done unless the normalization check left the plate errored; only Done plates are exported.
		/// </summary>
		public PlateStateType State => PlateErrored ? PlateStateType.Errored : PlateStateType.Done;

		public string AssayType { get; set; }

		public string RunUser { get; set; }

		public long Q100FileSizeInBytes { get; set; }

		public string Q100FilePath { get; set; } = string.Empty;


		/// <summary>
		/// Emptied and refilled by FootprintSignal, one AssaySignal per panel assay.
		/// </summary>
		private List<AssaySignal> _assaySignals { get; set; } = new List<AssaySignal>();

		public Signal Signal { get; set; }

		/// <summary>
		/// Recomputed by RebuildSampleDictionary from the original names of used samples whose
		/// replicate number is above one.
		/// </summary>
		public List<string> NonUniqueSampleNames { get; set; }

		public string Name { get; set; }
		public string RerunOfName { get; set; }
		public string SampleType { get; set; }

		public NormalisationMethod NormalisationMethod { get; set; }

		public string PelmemexFile { get; set; }

		/// <summary>
		/// Keyed by each sample's current Name; RebuildSampleDictionary refills it in
		/// row-then-column order after renaming.
		/// </summary>
		public Dictionary<string, Sample> Samples { get; private set; }

		/// <summary>
		/// NaN until CalculateCV finds at least one control-type sample.
		/// </summary>
		public double IntraCV { get; private set; }

		public double[] AssayCV { get; private set; }

		/// <summary>
		/// Assigning a panel rebinds every sample and every datapoint to it. The n-th datapoint of
		/// each sample gets the n-th assay of the panel, so datapoint enumeration order must line
		/// up with Panel.Assays.
		/// </summary>
		public Panel Panel
		{
			get => _panel;
			set
			{
				if (Samples != null)
				{
					foreach (Sample sample in Samples.Values)
					{
						sample.Panel = value;

						// Restarts at zero per sample so each sample's datapoints are matched from
						// the first assay onward.
						var index = 0;
						foreach (var dp in (sample).Datapoints.Values)
						{
							(dp).Assay = value.Assays[index];
							// Datapoints for obsolete assays are failed with the reason "Invalid"
							// so later QC and statistics skip them.
							if (value.Assays[index].Obsolete)
							{
								dp.Failed = true;
								dp.FailedReason = "Invalid";
							}
							index++;
						}
					}
				}

				// Set after the loop; with Samples null only the field changes.
				_panel = value;
			}
		}

		public string ProbeType { get; set; }

		public string ReferenceDye { get; set; }

		public string InstrumentName { get; set; }

		public string ChipBarcode { get; set; }

		public DateTime RunDate { get; set; }

		public TimeSpan RunTime { get; set; }

		public PlateType PlateType { get; set; }
		
		public PlateLayout PlateLayout { get; set; }

		public double QualityThreshold { get; set; }

		public string BaselineCorrectionMethod { get; set; }

		public string CtThresholdMethod { get; set; }

		public string ApplicationBuild { get; set; }

		public string ApplicationVersion { get; set; }

		public bool QCFailed { get; set; }

		public string QCFailedReason { get; set; }

		public string ExportType { get; set; }

		public Dictionary<string, double> LOD { get; set; }
		public Dictionary<string, double> ZScoreNegCtrl { get; set; }
		public Dictionary<string, double> ZScorePlateCtrl { get; set; }

		/// <summary>
		/// Builds a new list on each read: flagged samples that are neither NotUsed nor failed.
		/// Gives an empty list when Samples is null.
		/// </summary>
		public List<Sample> FlaggedSamples => Samples != null
			? Samples.Values.Where(smpl => smpl.Flagged && smpl.Type != PrilaLix.SampleType.NotUsed && !smpl.Failed)
				.ToList()
			: new List<Sample>();

		public string ReagentPlateBarcode { get; internal set; }

		public string ReagentPlateName { get; internal set; }

		public string SamplePlateBarcode { get; internal set; }

		public string ExperimentName { get; set; }

		/// <summary>
		/// InitPLate runs first so every collection exists, and IntraCV is NaN, before the project
		/// is stored.
		/// </summary>
		public Plate(Project currentProject)
		{
			InitPLate();
			CurrentProject = currentProject;
		}

		/// <summary>
		/// Creates empty LOD and z-score maps, the sample dictionary and the non-unique name list,
		/// so later code can add to them without null checks.
		/// </summary>
		private void InitPLate()
		{
			LOD = new Dictionary<string, double>();
			ZScoreNegCtrl = new Dictionary<string, double>();
			ZScorePlateCtrl = new Dictionary<string, double>();
			Samples = new Dictionary<string, Sample>();
			NonUniqueSampleNames = new List<string>();
			// NaN marks the intra CV as not yet calculated.
			IntraCV = double.NaN;
		}

		/// <summary>
		/// Disposes each sample and then clears the dictionary, so the plate holds no samples
		/// afterward.
		/// </summary>
		public void Dispose()
		{
			foreach (Sample sample in Samples.Values)
			{
				sample.Dispose();
			}

			Samples.Clear();
		}

		/// <summary>
		/// Sets a per-assay limit of detection from the negative controls: the mean NPX across
		/// controls, or the median when the panel has more than 96 assays, plus three times the
		/// assay's FixSD. For example, a mean of 1.2 with FixSD 0.1 gives 1.5. Results are keyed by
		/// assay ShortName. CalculateQCCustom reads LOD by ShortName, so this must run first for
		/// those lookups to find entries.
		/// </summary>
		public void CalculateLOD()
		{
			// Only negative controls that have not failed count. The query is lazy and is
			// re-evaluated by Any, Count and the loop below.
			var controlSamples = Samples.Values.Where(smpl => smpl.Type == PrilaLix.SampleType.NegCtrl && !smpl.Failed);

			// LOD is replaced before the early return, so a plate with no usable negative controls
			// or no assays ends with an empty LOD.
			LOD = new Dictionary<string, double>();

			var useMedian = false;

			if (!controlSamples.Any() || _panel?.Assays == null || _panel.Assays.Count == 0)
			{
				return;
			}

			// With more than 96 assays the median replaces the mean as the central value.
			if (_panel.Assays.Count > 96)
			{
				useMedian = true;
			}

			var index = 0;

			//Create a double[][] for all assays for all control samples
			var assayArray = new double[_panel.Assays.Count][];

			// One row per assay, sized to the number of control samples; each control sample fills
			// one column.
			for (var i = 0; i < _panel.Assays.Count; i++)
			{
				assayArray[i] = new double[controlSamples.Count()];
			}

			foreach (var sample in controlSamples)
			{
				var assayIndex = 0;
				// The datapoint's position in the sample's enumeration selects the assay row, so
				// the order must match Panel.Assays.
				foreach (DataPoint dp in sample.Datapoints.Values)
				{
					if (!dp.Failed || Panel.PanelType != PanelType.Target96 && dp.CtValue == 999)
					{
						assayArray[assayIndex][index] = dp.NpxValue;
					}
					else
					{
						assayArray[assayIndex][index] = -999;
					}
					assayIndex++;
				}
				index++;
			}
			index = 0;
			// One value per assay, holding the central value and, once adjusted, the LOD.
			double[] sdValues = new double[assayArray.Length];
			foreach (var assCount in assayArray)
			{
				if (useMedian)
				{
					sdValues[index] = ListExtension.Median(assCount);
				}
				else
				{
					sdValues[index] = Statistics.Mean(assCount);

				}
				// Assays with a NaN central value or a blank ShortName skip the 3 × FixSD
				// adjustment and the min/max tracking.
				if (!double.IsNaN(sdValues[index]) && !string.IsNullOrWhiteSpace(_panel.Assays[index].ShortName))
				{
					sdValues[index] = sdValues[index] + (3 * _panel.Assays[index].FixSD);
					// MinLOD and MaxLOD live on the shared Assay objects and start from NaN, so
					// they widen across every plate calculated with the same panel. For example,
					// LODs of 1.5 and then 1.3 leave MinLOD 1.3 and MaxLOD 1.5.
					if (sdValues[index] < _panel.Assays[index].MinLOD || double.IsNaN(_panel.Assays[index].MinLOD))
					{
						_panel.Assays[index].MinLOD = sdValues[index];
					}

					if (sdValues[index] > _panel.Assays[index].MaxLOD || double.IsNaN(_panel.Assays[index].MaxLOD))
					{
						_panel.Assays[index].MaxLOD = sdValues[index];
					}
					
				}

				// Assays with a blank ShortName get no LOD entry. Dictionary.Add throws if two
				// assays share a ShortName.
				if (!string.IsNullOrWhiteSpace(_panel.Assays[index].ShortName))
				{
					LOD.Add(_panel.Assays[index].ShortName, sdValues[index]);
				}
				index++;
			}
		}

		/// <summary>
		/// Flex and FlexFootprint panels use the Target48 routine with a calibrator recommendation
		/// of 3 instead of 5. An unrecognised panel type raises a LorlemexException.
		/// </summary>
		public void CalculateQC()
		{
			switch (this.Panel.PanelType)
			{
				case PanelType.Target96:
					CalculateQCTarget96();
					break;
				case PanelType.Target48:
					CalculateQCTarget48();
					break;
				case PanelType.Flex:
				case PanelType.FlexFootprint:
					CalculateQCTarget48(3);
					break;
				case PanelType.Focus:
					CalculateQCCustom();
					break;
				default:
					throw new LorlemexException("Unknown panel type for QC.", LorlemexExceptionType.UnsupportedInput);
			}
		}

		/// <summary>
		/// Each reset routine it calls does nothing unless the project's IgnoreQc is set. Flex
		/// types share the Target48 reset.
		/// </summary>
		public void ResetDueToIgnoreQC()
		{
			switch (this.Panel.PanelType)
			{
				case PanelType.Target96:
					ResetDueToIgnoreQCTarget96();
					break;
				case PanelType.Target48:
				case PanelType.Flex:
				case PanelType.FlexFootprint:
					ResetDueToIgnoreQCTarget48();
					break;
				case PanelType.Focus:
					ResetDueToIgnoreQCCustom();
					break;
				default:
					throw new LorlemexException("Unknown panel type.", LorlemexExceptionType.UnsupportedInput);
			}
		}

		/// <summary>
		/// Returns an empty string unless RunDate is at or below DateTime.MinValue, which is also
		/// the value of an unassigned DateTime. The panel name is added only when a panel is set.
		/// </summary>
		public string GetPlateWarning()
		{
			if (this.RunDate <= DateTime.MinValue)
			{
				return this.Panel != null ? $"The runDate, for Plate: {this.Name}, is not valid and this can result in unexpected behavior. Run date value: {this?.RunDate} and panel name: {this.Panel.ShortName}." : $"The runDate, for Plate: {this.Name}, is not valid and this can result in unexpected behavior. Run date value: {this?.RunDate}";
			}
			return "";
		}

		/// <summary>
		/// When this holds at least one entry, CalculateQCCustom switches to calibrator-data mode.
		/// It is keyed by control sample type and then by assay LorlemexID.
		/// </summary>
		public Dictionary<ISampleType, Dictionary<string, ControlSampleQC>> PlateControlSampleQC { get; set; }

		/// <summary>
		/// Nested as plate, then a key such as Control_1 or Calibrator_A, then assay, then a metric
		/// name ("precision", "calculated" or "accuracy").
		/// </summary>
		public Dictionary<Plate, Dictionary<string, Dictionary<Assay, Dictionary<string, double>>>> QcResults { get; set; }

		/// <summary>
		/// This method Calculates the QC for a Target 96 plate
		/// </summary>
		public void CalculateQCTarget96()
		{
			// When QC is ignored, flags are cleared and QCCriterias keeps its previous content.
			if (this.CurrentProject.IgnoreQc)
			{
				ResetDueToIgnoreQCTarget96();
				return;
			}

			// The fixed recommendation of 15 is only shown; the pass/fail test below uses one
			// sixth of the selected samples.
			QCCriterias = new List<QCCriteria>();
			QCCriterias.Add(new QCCriteria
			{
				Type = typeof(int),
				Name = "Amount of flagged samples included in analysis",
				Recommended = 15,
				CriteriaDescription = "If 1/6 of samples are flagged, there is a high probability that entire run data is unreliable."
			});

			// Returning here leaves the flagged-sample criterion in place with no result.
			if (Samples == null || _panel?.Assays == null || _panel.Assays.Count == 0)
			{
				return;
			}

			// Clears sample and datapoint flags on all samples that were not removed, so
			// CalculateControlDeviation starts fresh; it only ever sets flags.
			foreach (Sample sample in Samples.Values.Where(smpl => !smpl.RemovedFlagged))
			{
				sample.Flagged = false;
				sample.Datapoints.Values.ToList().ForEach(x => x.Flagged = false);
			}

			double sd = 0;
			// First throws InvalidOperationException when no assay's ShortName starts with "inc
			// ctrl" or "det ctrl".
			Assay incCtrlAssay = _panel.Assays.First(ass => ass.ShortName.ToLower().StartsWith("inc ctrl"));
			Assay detCtrlAssay = _panel.Assays.First(ass => ass.ShortName.ToLower().StartsWith("det ctrl"));
			// A lazy query, so the flagged count below sees the Flagged values that
			// CalculateControlDeviation has just set.
			var selectedSamples = Samples.Values.Where(smpl =>
				smpl.Type != PrilaLix.SampleType.NotUsed && !smpl.RemovedFlagged && !smpl.Failed);

			CalculateControlDeviation(selectedSamples.ToList());

			QCCriterias[0].Result = selectedSamples.Count(smpl => smpl.Flagged && !smpl.RemovedFlagged);
			// Integer division: with 40 selected samples the limit is 6, so 7 or more flagged
			// samples fail the criterion.
			if (QCCriterias[0].Result > selectedSamples.Count() / 6)
			{
				QCCriterias[0].Failed = true;
			}

			// Each control standard deviation is over the non-failed NPX values of the selected
			// samples and fails above 0.2.
			sd = StandardDeviation(incCtrlAssay, selectedSamples.ToList());
			var stdev = new QCCriteria()
			{
				Type = typeof(double),
				Name = "Standard deviation ",
				Recommended = 0.2,
				CriteriaDescription = "",
			};
			stdev.Result = sd;
			stdev.DescriptionShort = incCtrlAssay.Name;
			if (sd > 0.2)
			{
				stdev.Failed = true;
			}
			QCCriterias.Add(stdev);

			// A second incubation control criterion is added only when the panel has an assay
			// named "inc ctrl 2", ignoring case.
			if (_panel.Assays.Count(ass => ass.ShortName.ToLower() == "inc ctrl 2") > 0)
			{
				sd = StandardDeviation(_panel.Assays.First(ass => ass.ShortName.ToLower() == "inc ctrl 2"), selectedSamples.ToList());
				stdev = new QCCriteria()
				{
					Type = typeof(double),
					Name = "Standard deviation Incubation Control 2",
					Recommended = 0.2,
					CriteriaDescription = "",
				};
				stdev.Result = sd;
				if (sd > 0.2)
				{
					stdev.Failed = true;
				}
				QCCriterias.Add(stdev);
			}

			sd = StandardDeviation(detCtrlAssay, selectedSamples.ToList());
			stdev = new QCCriteria()
			{
				Type = typeof(double),
				Name = "Standard deviation Detection Control",
				Recommended = 0.2,
				CriteriaDescription = "",
			};
			stdev.Result = sd;
			if (sd > 0.2)
			{
				stdev.Failed = true;
			}
			QCCriterias.Add(stdev);

			// Runs last so assays whose datapoints all failed are marked AssayFailed after the
			// criteria are built.
			FailAssayIfAllDataPointsForAssayAreFailed();
		}

		/// <summary>
		/// This method Calculates the QC for a Custom panle plate
		/// </summary>
		public void CalculateQCCustom()
		{
			// When QC is ignored, this plate's QcResults and the reference control data are
			// cleared and all flags reset.
			if (this.CurrentProject.IgnoreQc)
			{
				ResetDueToIgnoreQCCustom();
				return;
			}

			// Default mode needs two replicates of each sample control and calibrator and applies
			// the precision threshold in CV calculations.
			var minNumOfSamplesControlsRepl = 2;
			var minNumOfCalibratorRepl = 2;
			var usePrecisionThreshold = true;
			var useCalibratorData = false;

			// Reference control data switches to calibrator-data mode: one replicate suffices and
			// CVs are computed without the precision threshold.
			if (this.PlateControlSampleQC != null && this.PlateControlSampleQC.Count >= 1)
			{
				useCalibratorData = true;
				minNumOfSamplesControlsRepl = 1;
				minNumOfCalibratorRepl = 1;
				usePrecisionThreshold = false;
			}

			if (useCalibratorData == true)
			{
				if (this.QcResults == null)
				{
					this.QcResults = new Dictionary<Plate, Dictionary<string, Dictionary<Assay, Dictionary<string, double>>>>();
				}

				// Replaces this plate's results with empty maps for four sample controls and three
				// calibrators. Later writes build their keys from type names with spaces turned
				// into underscores and must match these keys.
				this.QcResults[this] = new Dictionary<string, Dictionary<Assay, Dictionary<string, double>>>();
				this.QcResults[this]["Control_1"] = new Dictionary<Assay, Dictionary<string, double>>();
				this.QcResults[this]["Control_2"] = new Dictionary<Assay, Dictionary<string, double>>();
				this.QcResults[this]["Control_3"] = new Dictionary<Assay, Dictionary<string, double>>();
				this.QcResults[this]["Control_4"] = new Dictionary<Assay, Dictionary<string, double>>();
				this.QcResults[this]["Calibrator_A"] = new Dictionary<Assay, Dictionary<string, double>>();
				this.QcResults[this]["Calibrator_B"] = new Dictionary<Assay, Dictionary<string, double>>();
				this.QcResults[this]["Calibrator_C"] = new Dictionary<Assay, Dictionary<string, double>>();

				// Internal control assays get no result slots; only non-internal assays are
				// written to below.
				foreach (Assay assay in this.Panel.Assays.Where(ass => !ass.InternalControl))
				{
					this.QcResults[this]["Control_1"][assay] = new Dictionary<string, double>();
					this.QcResults[this]["Control_2"][assay] = new Dictionary<string, double>();
					this.QcResults[this]["Control_3"][assay] = new Dictionary<string, double>();
					this.QcResults[this]["Control_4"][assay] = new Dictionary<string, double>();
					this.QcResults[this]["Calibrator_A"][assay] = new Dictionary<string, double>();
					this.QcResults[this]["Calibrator_B"][assay] = new Dictionary<string, double>();
					this.QcResults[this]["Calibrator_C"][assay] = new Dictionary<string, double>();
				}
			}

			// Returning here leaves QCCriterias from any previous run unchanged.
			if (Samples == null || _panel?.Assays == null || _panel.Assays.Count == 0)
			{
				return;
			}

			QCCriterias = new List<QCCriteria>();
			// The flagged-sample limit is one sixth of the Sample-type count, using integer
			// division: 20 samples give 3.
			QCCriterias.Add(new QCCriteria
			{
				Type = typeof(int),
				Name = "Amount of flagged samples included in analysis",
				Recommended = (Samples.Values.Count(smpl => smpl.Type == PrilaLix.SampleType.Sample) / 6),
				CriteriaDescription = "If 1/6 of samples are flagged, there is a high probability that entire run data is unreliable."
			});

			// Clears sample flags and datapoint flag, assay-failed and assay-flagged markers on
			// used, non-removed samples before recalculation.
			foreach (Sample sample in Samples.Values.Where(smpl => smpl.Type != PrilaLix.SampleType.NotUsed && !smpl.RemovedFlagged))
			{
				sample.Flagged = false;

				sample.Datapoints.Values.ToList().ForEach(x =>
				{
					x.Flagged = false;
					x.AssayFailed = false;
					x.AssayFlagged = false;
				});
			}

			double sd = 0;
			Assay incCtrlAssay = _panel.Assays.First(ass => ass.ShortName.ToLower().StartsWith("inc ctrl"));
			Assay detCtrlAssay = _panel.Assays.First(ass => ass.ShortName.ToLower().StartsWith("det ctrl"));
			// Calibrators A to C and negative controls that are neither removed nor failed; used
			// for deviation flags and the 0.5 standard deviation limits.
			var ctSamples = Samples.Values.Where(smpl =>
				(smpl.Type == PrilaLix.SampleType.CalibratorA || smpl.Type == PrilaLix.SampleType.CalibratorC ||
				 smpl.Type == PrilaLix.SampleType.CalibratorB || smpl.Type == PrilaLix.SampleType.NegCtrl) &&
				!smpl.RemovedFlagged && !smpl.Failed);

			// Ordinary samples plus every control type, excluding removed and failed ones; used
			// for the flagged count and the 0.2 standard deviation limits.
			var selectedSamples = Samples.Values.Where(smpl =>
				(smpl.Type == PrilaLix.SampleType.Sample || PrilaLix.SampleType.AllControlTypes.Contains(smpl.Type)) &&
				!smpl.RemovedFlagged && !smpl.Failed);

			// Deviation runs on the calibrator set first and then on the sample set; flags only
			// accumulate, so a sample in both sets keeps any flag it received.
			CalculateControlDeviation(ctSamples.ToList());

			var sampleControlTypes = new List<ISampleType>()
			{
				PrilaLix.SampleType.Control1,
				PrilaLix.SampleType.Control2,
				PrilaLix.SampleType.Control3,
				PrilaLix.SampleType.Control4
			};

			// For each of Control1 to Control4, a criterion is added when fewer valid replicates
			// exist than required; this criterion carries a count, not a Failed mark.
			foreach (var sampleType in sampleControlTypes)
			{
				var ctrls = Samples.Values.Where(smpl => smpl.Type == sampleType &&
				                                         !smpl.RemovedFlagged && !smpl.Failed).Count();
				if (ctrls < minNumOfSamplesControlsRepl)
				{
					var qcr = new QCCriteria()
					{
						Type = typeof(int),
						Name = "Sample " + sampleType.Name,
						PrefixRecommendedValue = "≥",
						Recommended = minNumOfSamplesControlsRepl,
						CriteriaDescription = $"Has less then {minNumOfSamplesControlsRepl} valid Sample {sampleType.Name}",
						Result = ctrls
					};
					QCCriterias.Add(qcr);
				}
			}

			CalculateControlDeviation(selectedSamples.ToList());

			// The flagged count is compared with the Sample-based recommendation set above, not
			// with the total of selected samples.
			QCCriterias[0].Result = selectedSamples.Count(smpl => smpl.Flagged && !smpl.RemovedFlagged);
			if (QCCriterias[0].Result > QCCriterias[0].Recommended)
			{
				QCCriterias[0].Failed = true;
			}

			// Four standard deviation criteria follow: the incubation and detection controls, each
			// over samples (limit 0.2) and over calibrators with negative controls (limit 0.5).
			sd = StandardDeviation(incCtrlAssay, selectedSamples.ToList());
			var stdev = new QCCriteria()
			{
				Type = typeof(double),
				Name = "Sample and Sample Control",
				Recommended = 0.2,
				CriteriaDescription = "",
			};
			stdev.Result = sd;
			if (sd > stdev.Recommended)
			{
				stdev.Failed = true;
			}

			stdev.DescriptionShort = "Standard deviation for Inc Ctrl";
			QCCriterias.Add(stdev);
			stdev = new QCCriteria()
			{
				Type = typeof(double),
				Name = "Calibrators and Negative Control",
				Recommended = 0.5,
				CriteriaDescription = "",
			};
			sd = StandardDeviation(incCtrlAssay, ctSamples.ToList());
			stdev.Result = sd;
			if (sd > stdev.Recommended)
			{
				stdev.Failed = true;
			}
			stdev.DescriptionShort = "Standard deviation for Inc Ctrl";
			QCCriterias.Add(stdev);
			sd = StandardDeviation(detCtrlAssay, selectedSamples.ToList());
			stdev = new QCCriteria()
			{
				Type = typeof(double),
				Name = "Sample and Sample Control",
				Recommended = 0.2,
				CriteriaDescription = "",
			};
			stdev.Result = sd;
			if (sd > stdev.Recommended)
			{
				stdev.Failed = true;
			}

			stdev.DescriptionShort = "Standard deviation for Det Ctrl";
			QCCriterias.Add(stdev);
			stdev = new QCCriteria()
			{
				Type = typeof(double),
				Name = "Calibrators and Negative Control",
				Recommended = 0.5,
				CriteriaDescription = "",
			};
			sd = StandardDeviation(detCtrlAssay, ctSamples.ToList());
			stdev.Result = sd;
			if (sd > stdev.Recommended)
			{
				stdev.Failed = true;
			}
			stdev.DescriptionShort = "Standard deviation for Det Ctrl";
			QCCriterias.Add(stdev);

			// Collects assays whose controls or calibrators were judged too weak; calibrator
			// accuracy failures are reported only for assays already collected here.
			var assayWithLowControlSamples = new Dictionary<Assay, bool>();


			// Added now with no result; the count is filled in after all assays are processed.
			var numOfFailedAssaysAndWarnings = new QCCriteria()
			{
				Name = "Number of failed or warned assays",
				CriteriaDescription = "Number of assays either failing or with a QC warning, for more information, see individual boxes for each assay and issue.",
				Recommended = double.NaN,
			};

			QCCriterias.Add(numOfFailedAssaysAndWarnings);

			// extract all non-failed sample control replicates.
			var selectedControls = Samples.Values
				.Where(smpl => PrilaLix.SampleType.AllControlTypes.Contains(smpl.Type) && !smpl.Failed && !smpl.RemovedFlagged)
				.ToList();
			
			// Obsolete and internal control assays are excluded from per-assay QC.
			foreach (Assay assay in this.Panel.Assays.Where(ass => !ass.Obsolete && !ass.InternalControl))
			{
				// Counts the control types whose reference mean lies below the assay's quantified
				// LLOQ; this count later decides whether precision and accuracy are checked or the
				// assay is marked weak outright.
				int sampleControlsPrecisionOutOfSpec = 0;
				if (useCalibratorData)
				{
					foreach (var controlSample in PrilaLix.SampleType.FocusControlTypes)
					{
						if (PlateControlSampleQC[controlSample][assay.LorlemexID].Mean <
						    assay.QuantifiedLLOQ)
						{
							sampleControlsPrecisionOutOfSpec++;
						}
					}
				}

				var ctrlCount = 0;
				var failed = false;
				var ctrlAlreadyFailed = true;
				foreach (var controlSample in PrilaLix.SampleType.FocusControlTypes)
				{
					// The control number comes from the last character of the type name; a name
					// ending in "3" gives ctrlCount 3, and int.Parse throws if that character is
					// not a digit.
					char lastChar = controlSample.TypeName[controlSample.TypeName.Length - 1];

					ctrlCount = int.Parse(lastChar.ToString());
					var ctrls = selectedControls.Where(c => c.Type == controlSample).ToList();
					// True when an expected concentration exists for this control, when ParameterA
					// is zero, or in calibrator-data mode; it gates the LOQ, LOD, CV and accuracy
					// checks below.
					ctrlAlreadyFailed = ((assay.CS_Expected[ctrlCount] > 0 || assay.ParameterA == 0) ||
					                     useCalibratorData);
					if (ctrls.Count != 0)
					{
						// Spaces become underscores so the key can address the QcResults maps
						// created earlier.
						var ctrlKey = controlSample.Name.Replace(" ", "_");
						//Number of replicates
						if (ctrls.Count < minNumOfSamplesControlsRepl &&
						    assay == this.Panel.Assays.First())
						{
							// Checked only while processing the panel's first assay, so the
							// replicate criterion appears once per control type rather than once
							// per assay.
							var qcr = new QCCriteria()
							{
								Name = $"Number of replicates",
								Recommended = minNumOfSamplesControlsRepl,
								PrefixRecommendedValue = "≥",
								Result = ctrls.Count,
								CriteriaDescription =
									$"Less than {minNumOfSamplesControlsRepl} replicates of Sample {controlSample.Name}",
								DescriptionShort = "Replicates of " + controlSample.Name,
								Failed = true
							};
							QCCriterias.Add(qcr);
						}

						//if these are all failed then remove assay
						if (this.Samples.Values.SelectMany(smpl => smpl.Datapoints.Values)
						    .Where(dp => dp.Assay == assay).Count(dp => dp.Failed) != this.Samples.Count)
						{
							// The datapoints of this control type's replicates for the current
							// assay.
							var dataPoints = ctrls.SelectMany(rep => rep.Datapoints.Values)
								.Where(dp => dp.Assay == assay).ToList();
							if (!failed)
							{
								dataPoints.ForEach(dp =>
								{
									dp.Flagged = false;
									dp.AssayFlagged = false;
									dp.AssayFailed = false;
									dp.Failed = dp.CtValue >= 999 || dp.Failed;
									if (dp.CtValue >= 999)
									{
										dp.FailedReason = "Datapoint failed";
									}
									else
									{
										dp.FailedReason = "";
									}
								});
								failed = true;
							}

							//Limit of Quantitation and Limit of detection
							if (assay.ParameterA != 0 && ctrlAlreadyFailed)
							{
								// With a nonzero ParameterA a replicate counts only when its NPX
								// lies within LLOQ to ULOQ, reaches the assay's LOD and has not
								// failed. Too few such replicates flag the assay on every sample.
								var belowLimit = ctrls
									.Where(qcr => qcr.DataPointForAssay(assay).NpxValue >= assay.LLOQ &&
									              qcr.DataPointForAssay(assay).NpxValue >= this.LOD[assay.ShortName] &&
									              qcr.DataPointForAssay(assay).NpxValue <= assay.ULOQ &&
									              !qcr.DataPointForAssay(assay).Failed).ToList();

								//loq
								if (belowLimit != null && belowLimit.Count < minNumOfSamplesControlsRepl)
								{
									Samples.Values.ToList().ForEach(smpl =>
									{
										smpl.DataPointForAssay(assay).AssayFlagged = true;
									});
									QCCriterias.Add(new QCCriteria()
									{
										Name = assay.DisplayName ?? "",
										Recommended = minNumOfSamplesControlsRepl,
										Result = belowLimit.Count,
										PrefixRecommendedValue = "≥",
										AssayRelated = true,
										CriteriaDescription =
											$"Too few replicates within LOQ for Sample Control {ctrlCount}",
										DescriptionShort = $"Replicates of SC {ctrlCount} within LOQ",
										Failed = true
									});
								}

								// Individual control datapoints outside the lower quantification
								// limit or above ULOQ are flagged as well.
								foreach (var dp in dataPoints.Where(dp => dp.NpxValue < dp.LQL() || dp.NpxValue > assay.ULOQ))
								{
									dp.Flagged = true;
								}
							}
							else if(ctrlAlreadyFailed)
							{
								// Without ParameterA only the LOD applies: replicates below LOD
								// are flagged when too few replicates reach it.
								var measured = ctrls.Where(qcr => qcr.DataPointForAssay(assay).NpxValue < this.LOD[assay.ShortName])
									.ToList();
								var overLimit = ctrls
									.Where(qcr => qcr.DataPointForAssay(assay).NpxValue >= this.LOD[assay.ShortName] &&
									              !qcr.DataPointForAssay(assay).Failed).ToList();

								//loq
								if (overLimit != null && overLimit.Count < minNumOfSamplesControlsRepl)
								{
									measured.ForEach(qcr => qcr.DataPointForAssay(assay).Flagged = true);
									Samples.Values.ToList().ForEach(smpl =>
									{
										smpl.DataPointForAssay(assay).AssayFlagged = true;
									});
									QCCriterias.Add(new QCCriteria()
									{
										Name = assay.DisplayName ?? "",
										Recommended = minNumOfSamplesControlsRepl,
										Result = overLimit.Count,
										AssayRelated = true,
										PrefixRecommendedValue = ">=",
										CriteriaDescription = $"Too few Sample Control replicates above LOD for SC {ctrlCount}",
										DescriptionShort = $"Replicates of SC {ctrlCount} above LOD",
										Failed = true
									});
								}
							}

							if (useCalibratorData)
							{
								if (dataPoints.Count(dp => dp.Flagged) ==
								    dataPoints.Count())
								{
									// When every datapoint of this control is flagged, the assay
									// is recorded as having weak controls.
									assayWithLowControlSamples[assay] = true;
								}

								// AssayCV returns a percentage; dividing by 100 stores a fraction
								// comparable to the reference PrecisionThreshold.
								var precision = Statistics.AssayCV(ctrls, assay, usePrecisionThreshold) / 100.0;
								QcResults[this][ctrlKey][assay]["precision"] = precision;
								// Precision is checked unless every control type on the plate has
								// a reference mean below LLOQ; for example, with four control
								// types all below LLOQ, the assay is marked weak instead.
								if (sampleControlsPrecisionOutOfSpec != selectedControls.Select(c => c.Type).Distinct().Count())
								{
									if (precision >
									    PlateControlSampleQC[controlSample][assay.LorlemexID].PrecisionThreshold)
									{
										Samples.Values.ToList().ForEach(smpl =>
										{
											var dp = smpl.DataPointForAssay(assay);
											dp.AssayFlagged = true;
											dp.FailedReason = "Sample Control %CV out of specifications";
										});
										var precisionCriteria = new QCCriteria()
										{
											Type = typeof(double),
											Failed = true,
											Name = assay.DisplayName,
											Result = precision * 100.0,
											PostfixResult = "%",
											Recommended =
												Math.Round(PlateControlSampleQC[controlSample][assay.LorlemexID].PrecisionThreshold, 2) * 100.0,
											PostfixRecommendedValue = "%",
											DescriptionShort = $"SC {ctrlCount} %CV out of specifications",
											CriteriaDescription = $"Sample control {ctrlCount} %CV out of specifications",
										};
										QCCriterias.Add(precisionCriteria);
									}
								}
								else
								{
									// if all sample controls cv is out of spec, still set assay as failed
									assayWithLowControlSamples[assay] = true;
								}
							}
							else if (ctrlAlreadyFailed)
							{
								//%CV
								var precision = Statistics.AssayCV(ctrls, assay, true);
								// A threshold of zero or below disables the control CV check.
								if (precision > assay.ControlCVThreshold && assay.ControlCVThreshold > 0)
								{
									Samples.Values.ToList().ForEach(smpl =>
									{
										smpl.DataPointForAssay(assay).AssayFlagged = true;

									});
									var qcr = new QCCriteria()
									{
										DescriptionShort = $"Sample Control {ctrlCount} %CV",
										Name = assay.DisplayName ?? "",
										Recommended = assay.ControlCVThreshold,
										Result = Math.Round(precision, 2),
										AssayRelated = true,
										CriteriaDescription = $"%CV above threshold for Sample Control {ctrlCount}",
										Failed = true
									};
									QCCriterias.Add(qcr);
								}
							}
						}

						// The mean is taken over the quantified values of replicates that are not
						// flagged, not failed and not NaN; with none it stays NaN, and every
						// comparison with NaN is false, so no accuracy flag is raised.
						if (useCalibratorData)
						{
							double sampleReplMean = Double.NaN;
							var usedReplicates = ctrls.Where(smpl =>
								!smpl.Flagged && !smpl.DataPointForAssay(assay).Failed &&
								!double.IsNaN(smpl.DataPointForAssay(assay).QuantifiedValue));
							if (usedReplicates.Any())
							{
								sampleReplMean = usedReplicates.Average(smpl => smpl.DataPointForAssay(assay).QuantifiedValue);
							}


							if (sampleControlsPrecisionOutOfSpec != 4)
							{
								// Accepted range is the reference mean × (1 ± AccuracyThreshold);
								// a mean of 10 with threshold 0.2 accepts 8 to 12.
								if (sampleReplMean <
								    PlateControlSampleQC[controlSample][assay.LorlemexID].Mean *
								    (1.0 - PlateControlSampleQC[controlSample][assay.LorlemexID].AccuracyThreshold) ||
								    sampleReplMean >
								    PlateControlSampleQC[controlSample][assay.LorlemexID].Mean *
								    (1.0 + PlateControlSampleQC[controlSample][assay.LorlemexID].AccuracyThreshold))
								{
									Samples.Values.ToList().ForEach(smpl =>
									{
										var dp = smpl.DataPointForAssay(assay);
										dp.AssayFlagged = true;
										dp.FailedReason = "Sample control accuracy out of specifications";
									});

									var qcr = new QCCriteria()
									{
										DescriptionShort = $"Accuracy Sample Control {ctrlCount}",
										PrefixRecommendedValue = "",
										PostfixRecommendedValue = assay.Unit,
										PostfixResult = assay.Unit,
										Type = typeof(double),
										Failed = true,
										Name = assay.DisplayName,
										Result = sampleReplMean,
										Recommended =
											Math.Round(PlateControlSampleQC[controlSample][assay.LorlemexID].Mean, 2)
									};
									qcr.CriteriaDescription =
										$"Sample Control {ctrlCount} accuracy out of specifications: {qcr.Recommended:0.00} ±{PlateControlSampleQC[controlSample][assay.LorlemexID].AccuracyThreshold:0%}";
									QCCriterias.Add(qcr);
								}
							}
							else
							{
								// if all sample controls accuracy is out of spec, still set assay as failed
								assayWithLowControlSamples[assay] = true;
							}

							// The accuracy stored is the ratio to the reference mean, so 11
							// against a mean of 10 gives 1.1.
							this.QcResults[this][ctrlKey][assay]["calculated"] = sampleReplMean;
							this.QcResults[this][ctrlKey][assay]["accuracy"] =
								sampleReplMean / PlateControlSampleQC[controlSample][assay.LorlemexID].Mean;
						}
						else if (ctrlAlreadyFailed)
						{
							// The accuracy value is a relative deviation: the reported result is
							// expected × (1 + deviation). With expected 50 and deviation 0.1 the
							// result shows 55, and it fails only when the absolute deviation
							// exceeds CS_Diff for that control.
							var calculated = Statistics.Accuracy(ctrls, ctrlCount, assay, this.Panel.PanelType);

							var expectedConcentration_sample = assay.CS_Expected[ctrlCount];
							var expectedConcentrationThreshold_sample = assay.CS_Diff[ctrlCount];
							
							if (Math.Abs(calculated) > expectedConcentrationThreshold_sample)
							{
								foreach (var smpl in Samples.Values)
								{
									var dp = smpl.DataPointForAssay(assay);
									dp.AssayFlagged = true;
									dp.FailedReason = $"Accuracy out of specifications for Sample Control {ctrlCount}";
								}

								var qcr = new QCCriteria()
								{
									PrefixRecommendedValue = "",
									PostfixRecommendedValue = assay.Unit,
									PostfixResult = assay.Unit,
									Type = typeof(double),
									AssayRelated = true,
									Name = assay.DisplayName,
									Recommended = Math.Round(expectedConcentration_sample, 2),
									Result = Math.Round(calculated * expectedConcentration_sample + expectedConcentration_sample, 2),
									DescriptionShort = $"Accuracy Sample Control {ctrlCount}",
									CriteriaDescription =
										$"Accuracy out of specifications for Sample Control {ctrlCount}: {expectedConcentration_sample:0.00} ±{expectedConcentrationThreshold_sample:0%}",
									Failed = true
								};
								QCCriterias.Add(qcr);
							}
						}
					}
				}
			}

			var calibrators =
				this.Samples.Values.Where(c =>
					(c.Type == PrilaLix.SampleType.CalibratorA || c.Type == PrilaLix.SampleType.CalibratorB ||
					 c.Type == PrilaLix.SampleType.CalibratorC) && (!c.Failed || !c.RemovedFlagged)).ToList();

			// Each calibrator type present on the plate is checked once.
			foreach (SampleType calType in calibrators.Select(c => c.Type).Distinct().ToList())
			{
				var cals = calibrators.Where(c => c.Type == calType && !c.Failed).ToList();
				// Too few non-failed replicates of a calibrator type mark every datapoint on the
				// plate AssayFailed and add a plate-level criterion.
				if (cals.Count < minNumOfCalibratorRepl)
				{
					QCCriterias.Add(new QCCriteria()
					{
						Name = "Number of replicates",
						Recommended = minNumOfCalibratorRepl,
						Result = cals.Count,
						CriteriaDescription = $"Less than {minNumOfCalibratorRepl} replicates of {calType.Name}",
						Failed = true
					});

					foreach (var smpl in this.Samples.Values)
					{
						// flag all sample replicated if less then minNum of calibrator replicates is left.
						smpl.Datapoints.Values.ToList().ForEach(dp => dp.AssayFailed = true);
						smpl.Datapoints.Values.ToList().ForEach(dp =>
							dp.FailedReason = $"Less than {minNumOfCalibratorRepl} valid calibrators of type " +
							                  calType.Name);
					}
				}
				else
				{
					foreach (Assay assay in this.Panel.Assays.Where(ass =>
						         !ass.Obsolete && !ass.InternalControl))
					{
						// Calibrator A, B and C are checked only for assays that use the high,
						// medium and low calibrator respectively.
						if (calType == PrilaLix.SampleType.CalibratorA && !assay.UseCalHigh)
							continue;

						if (calType == PrilaLix.SampleType.CalibratorB && !assay.UseCalMedium)
							continue;

						if (calType == PrilaLix.SampleType.CalibratorC && !assay.UseCalLow)
							continue;

						if (useCalibratorData == true)
						{
							// In calibrator-data mode the calibrator CV is stored as a fraction,
							// like the control precision.
							var cv = Statistics.AssayCV(cals, assay, usePrecisionThreshold);
							var key = calType.Name.Replace(" ", "_");
							
							QcResults[this][key][assay]["precision"] = cv / 100.0;
						}

						if (this.Samples.Values.SelectMany(smpl => smpl.Datapoints.Values)
						    .Where(dp => dp.Assay == assay).Count(dp => dp.Failed) != this.Samples.Count)
						{
							// Non-failed calibrator datapoints for this assay; the limits below
							// count against this set.
							var datapoints = cals.SelectMany(rep => rep.Datapoints.Values)
								.Where(dp => dp.Assay == assay && !dp.Failed).ToList();

							if (assay.ParameterA != 0)
							{
								// Replicates outside LLOQ to ULOQ or below the LOD are flagged.
								// The valid count is the non-failed total minus the non-failed
								// out-of-range ones: with 3 non-failed and 1 out of range, 2
								// remain and the default minimum of 2 passes.
								var belowLimit = cals.Where(qcr => qcr.DataPointForAssay(assay).NpxValue < assay.LLOQ ||
								                                   qcr.DataPointForAssay(assay).NpxValue < this.LOD[assay.ShortName] ||
								                                   qcr.DataPointForAssay(assay).NpxValue > assay.ULOQ)
									.ToList();

								var flaggedAssayCount = datapoints.Count() -
								                        belowLimit.Where(sml => !sml.DataPointForAssay(assay).Failed)
									                        .Count();

								if (belowLimit != null && belowLimit.Count > 0)
								{
									belowLimit.ForEach(qcr => qcr.DataPointForAssay(assay).Flagged = true);
								}

								// Too few valid calibrator replicates fail the assay on every
								// sample, not just flag it.
								if (flaggedAssayCount < minNumOfCalibratorRepl)
								{
									Samples.Values.ToList().ForEach(smp =>
									{
										var dp = smp.DataPointForAssay(assay);
										dp.AssayFailed = true;
										dp.FailedReason =
											$"Less than {minNumOfCalibratorRepl} valid calibrator replicates for " +
											calType.Name;
									});
									// The letter is looked up from the calibrator type id for the
									// short criterion text.
									string key = GetCalibratorLetter(calType);
									QCCriterias.Add(new QCCriteria()
									{
										Type = typeof(int),
										AssayRelated = true,
										Name = assay.DisplayName,
										Recommended = minNumOfCalibratorRepl,
										PrefixRecommendedValue = "≥",
										Result = flaggedAssayCount,
										Failed = true,
										DescriptionShort = "CAL " + key + " replicates within LOQ",
										CriteriaDescription = "Too few " + calType.Name + " replicates within LOQ"
									});
								}
							}
							else
							{
								// Without ParameterA only the LOD matters: replicates below it are
								// flagged and subtracted from the valid count.
								var belowLimit = cals
									.Where(qcr => qcr.DataPointForAssay(assay).NpxValue < this.LOD[assay.ShortName])
									.ToList();
								var flaggedAssayCount = datapoints.Count() -
								                        belowLimit.Where(sml => !sml.DataPointForAssay(assay).Failed)
									                        .Count();
								belowLimit.ForEach(qcr => qcr.DataPointForAssay(assay).Flagged = true);

								if (flaggedAssayCount < minNumOfCalibratorRepl)
								{
									Samples.Values.ToList().ForEach(smp =>
									{
										var dp = smp.DataPointForAssay(assay);
										dp.AssayFailed = true;
										dp.FailedReason =
											$"Less than {minNumOfCalibratorRepl} valid calibrator replicates for " +
											calType.Name;
									});
									string key = GetCalibratorLetter(calType);
									QCCriterias.Add(new QCCriteria()
									{
										Type = typeof(int),
										AssayRelated = true,
										Name = assay.DisplayName,
										Recommended = minNumOfCalibratorRepl,
										PrefixRecommendedValue = "≥",
										Result = flaggedAssayCount,
										Failed = true,
										DescriptionShort = "CAL " + key + " replicates above LOD",
										CriteriaDescription = "Too few " + calType.Name + " replicates above LOD"
									});
								}
							}

							var cv = Statistics.AssayCV(cals, assay, usePrecisionThreshold);
							// A threshold of zero or below disables the calibrator CV check.
							if (cv > assay.CalibratorCVThreshold && assay.CalibratorCVThreshold > 0)
							{
								Samples.Values.ToList().ForEach(smpl =>
								{
									var dp = smpl.DataPointForAssay(assay);
									dp.AssayFlagged = true;
									dp.FailedReason = "Calibrator %CV out of specifications";
								});
								var qcr = new QCCriteria()
								{
									DescriptionShort = $"{calType.Name} %CV",
									Name = assay.DisplayName ?? "",
									Recommended = assay.CalibratorCVThreshold,
									Result = Math.Round(cv, 2),
									AssayRelated = true,
									CriteriaDescription = "%CV above threshold for " + calType.Name,
									Failed = true
								};
								QCCriterias.Add(qcr);
							}
						}

						if (useCalibratorData == true)
						{
							// Replicates used for the calibrator mean follow the same rules as for
							// controls: unflagged, not failed, quantified value not NaN.
							var usedReplicates = cals.Where(smpl =>
								!smpl.Flagged && !smpl.DataPointForAssay(assay).Failed &&
								!double.IsNaN(smpl.DataPointForAssay(assay).QuantifiedValue)).ToList();

							double calReplMean = double.NaN;
							if (usedReplicates.Any())
							{
								calReplMean = usedReplicates.Average(smpl => smpl.DataPointForAssay(assay).QuantifiedValue);
							}

							// Expected mean and tolerance fraction come from the assay's values
							// for the calibrator's letter; a type outside A to C keeps zero for
							// both.
							double calMean = 0d;
							double calTher = 0d;
							if (calType == PrilaLix.SampleType.CalibratorA)
							{
								calMean = assay.Cal_A_Expected;
								calTher = assay.Cal_A_Diff;
							}

							if (calType == PrilaLix.SampleType.CalibratorB)
							{
								calMean = assay.Cal_B_Expected;
								calTher = assay.Cal_B_Diff;
							}

							if (calType == PrilaLix.SampleType.CalibratorC)
							{
								calMean = assay.Cal_C_Expected;
								calTher = assay.Cal_C_Diff;
							}

							if (calReplMean < (calMean * (1.0 - calTher)) ||
							    calReplMean > (calMean * (1.0 + calTher)))
							{
								// An out-of-range calibrator mean raises a criterion only for
								// assays already recorded as having weak controls.
								if (assayWithLowControlSamples.ContainsKey(assay))
								{
									Samples.Values.ToList().ForEach(smpl =>
									{
										var dp = smpl.DataPointForAssay(assay);
										dp.AssayFlagged = true;
										dp.FailedReason = "Calibrator accuracy out of specifications";
									});
									var qcr = new QCCriteria()
									{
										Type = typeof(string),
										Failed = true,
										Name = assay.DisplayName,
										Recommended = 0,
										CriteriaDescription = "Calibrator accuracy out of specifications",
									};
									QCCriterias.Add(qcr);
								}
							}

							// The stored accuracy is the replicate mean over the expected mean, so
							// 9 against 10 gives 0.9.
							QcResults[this][calType.Name.Replace(" ", "_")][assay]["calculated"] =
								calReplMean;
							QcResults[this][calType.Name.Replace(" ", "_")][assay]["accuracy"] =
								calReplMean / calMean;
						}
					}
				}

				FailAssayIfAllDataPointsForAssayAreFailed();

				numOfFailedAssaysAndWarnings.Result = 0;
				foreach (var dp in
				         this.Samples.Values.Where(s => !s.RemovedFlagged && s.Type != PrilaLix.SampleType.NotUsed &&
				                                         !s.Failed).First().Datapoints)
				{
					if (dp.Value.AssayFlagged || dp.Value.AssayFailed)
					{
						numOfFailedAssaysAndWarnings.Result++;
					}
				}
			}
		}

		/// <summary>
		/// This method Calculates the QC for a Target 48 plate
		/// </summary>
		/// <param name="calibrationFilterRecommendation">Filter Recommendation.<remarks>Is five for Target48 and three for Flex</remarks></param>
		public void CalculateQCTarget48(double calibrationFilterRecommendation = 5)
		{
			// When QC is ignored, flags are cleared and QCCriterias keeps its previous content.
			if (this.CurrentProject.IgnoreQc)
			{
				ResetDueToIgnoreQCTarget48();
				return;
			}

			QCCriterias = new List<QCCriteria>();
			QCCriterias.Add(new QCCriteria
			{
				Type = typeof(int),
				Name = "Amount of flagged samples included in analysis",
				Recommended = 15,
				CriteriaDescription = "If 1/6 of samples are flagged, there is a high probability that entire run data is unreliable."
			});

			// Returning here leaves only the flagged-sample criterion, with no result.
			if (Samples == null || _panel?.Assays == null || _panel.Assays.Count == 0)
			{
				return;
			}

			// Clears sample and datapoint flags on all non-removed samples before deviation checks
			// set them again.
			foreach (Sample sample in Samples.Values.Where(smpl => !smpl.RemovedFlagged))
			{
				sample.Flagged = false;
				sample.Datapoints.Values.ToList().ForEach(x => x.Flagged = false);
			}

			double sd = 0;
			Assay incCtrlAssay = _panel.Assays.First(ass => ass.ShortName.ToLower().StartsWith("inc ctrl"));
			Assay detCtrlAssay = _panel.Assays.First(ass => ass.ShortName.ToLower().StartsWith("det ctrl"));
			// Here ctSamples holds ordinary samples, and samples holds calibrators, IPC, negative
			// controls and sample controls.
			var ctSamples = Samples.Values.Where(smpl =>
				smpl.Type == PrilaLix.SampleType.Sample && !smpl.RemovedFlagged && !smpl.Failed);

			IEnumerable<Sample> samples = Samples.Values.Where(smpl =>
				(smpl.Type == PrilaLix.SampleType.Calibrator || smpl.Type == PrilaLix.SampleType.IPC ||
				 smpl.Type == PrilaLix.SampleType.NegCtrl || PrilaLix.SampleType.AllControlTypes.Contains(smpl.Type)) &&
				!smpl.RemovedFlagged && !smpl.Failed);

			// Integer division before conversion: 50 samples give 8.
			double minimumAmountOfContolSamples = ctSamples.Count() / 6;
			
			if (this.Panel.PanelType == PanelType.Target48 || this.Panel.PanelType == PanelType.Focus || this.Panel.PanelType == PanelType.Flex || this.Panel.PanelType == PanelType.FlexFootprint)
			{
				QCCriterias[0].Recommended = 8;
				// For these panel types the flagged-sample limit is the larger of one sixth of the
				// samples and 8; 60 samples give 10, so 11 flagged samples fail.
				minimumAmountOfContolSamples = Math.Max(ctSamples.Count() / 6, QCCriterias[0].Recommended);
				CalculateControlDeviation(samples.ToList());

				// A plate without any Control-type sample gets an informational criterion with
				// result 0.
				if (!Samples.Values.Any(smpl => smpl.Type == PrilaLix.SampleType.Control))
				{
					var noControls = new QCCriteria()
					{
						Type = typeof(int),
						Name = "# Controls",
						Recommended = 2,
						CriteriaDescription = "No Control Samples available on plate",
					};
					noControls.Result = 0;
					QCCriterias.Add(noControls);
				}
			}

			// Sample deviation runs after control deviation so the flagged count below includes
			// flags from both passes that fall on samples.
			CalculateControlDeviation(ctSamples.ToList());

			QCCriterias[0].Result =
				ctSamples.Count(smpl => smpl.Flagged && !smpl.RemovedFlagged);
			if (QCCriterias[0].Result >
			    minimumAmountOfContolSamples)
			{
				QCCriterias[0].Failed = true;
			}

			sd = StandardDeviation(incCtrlAssay, ctSamples.ToList());
			var stdev = new QCCriteria()
			{
				Type = typeof(double),
				Name = "Standard deviation ",
				Recommended = 0.2,
				CriteriaDescription = "",
			};
			stdev.Result = sd;
			if (sd > 0.2)
			{
				stdev.Failed = true;
			}
			stdev.DescriptionShort = incCtrlAssay.Name;
			QCCriterias.Add(stdev);

			// For panels other than Target96, a second criterion with limit 0.5 covers the
			// calibrators and controls.
			if (_panel.PanelType != PanelType.Target96)
			{
				stdev.Name = "Samples " + stdev.Name;
				stdev = new QCCriteria()
				{
					Type = typeof(double),
					Name = "Controls Standard deviation ",
					Recommended = 0.5,
					CriteriaDescription = "",
				};
				sd = StandardDeviation(incCtrlAssay, samples.ToList());
				stdev.Result = sd;
				if (sd > stdev.Recommended)
				{
					stdev.Failed = true;
				}
				stdev.DescriptionShort = incCtrlAssay.Name;
				QCCriterias.Add(stdev);

			}

			// The second incubation control is checked only when the panel has an assay named "inc
			// ctrl 2", ignoring case.
			if (_panel.Assays.Count(ass => ass.ShortName.ToLower() == "inc ctrl 2") > 0)
			{
				sd = StandardDeviation(_panel.Assays.First(ass => ass.ShortName.ToLower() == "inc ctrl 2"), ctSamples.ToList());
				stdev = new QCCriteria()
				{
					Type = typeof(double),
					Name = "Standard deviation Incubation Control 2",
					Recommended = 0.2,
					CriteriaDescription = "",
				};
				stdev.Result = sd;
				if (sd > 0.2)
					stdev.Failed = true;
				QCCriterias.Add(stdev);
			}

			sd = StandardDeviation(detCtrlAssay, ctSamples.ToList());
			stdev = new QCCriteria()
			{
				Type = typeof(double),
				Name = "Standard deviation Detection Control",
				Recommended = 0.2,
				CriteriaDescription = "",
			};
			stdev.Result = sd;
			if (sd > 0.2)
			{
				stdev.Failed = true;
			}

			QCCriterias.Add(stdev);
			if (_panel.PanelType != PanelType.Target96)
			{
				stdev.Name = "Samples " + stdev.Name;
				stdev = new QCCriteria()
				{
					Type = typeof(double),
					Name = "Controls Standard deviation ",
					Recommended = 0.5,
					CriteriaDescription = "",
				};
				sd = StandardDeviation(detCtrlAssay, samples.ToList());
				stdev.Result = sd;
				if (sd > stdev.Recommended)
				{
					stdev.Failed = true;
				}

				stdev.DescriptionShort = "Detection Control";
				QCCriterias.Add(stdev);

			}

			// From here samples holds every control-type sample that has not failed, including
			// removed ones.
			samples = Samples.Values.Where(smpl =>
				PrilaLix.SampleType.AllControlTypes.Contains(smpl.Type) && !smpl.Failed).ToList();

			var assayWithLowControlSamples = new Dictionary<Assay, bool>();

			var numOfFailedAssaysAndWarnings = new QCCriteria()
			{
				Type = typeof(int),
				Name = "Number of failed or warned assays",
				CriteriaDescription = "Number of assays either failing or with a QC warning, for more information, see individual boxes for each assay and issue.",
				Recommended = double.NaN,
			};

			// The recommendation is the method's parameter, 5 for Target48 and 3 for Flex types,
			// and the criterion fails when more assays than that have weak controls or
			// calibrators.
			var failingCalibratorAssayCount = new QCCriteria()
			{
				Type = typeof(int),
				Name = "Calibrator or control replicates outside LOQ",
				CriteriaDescription =
					$"If < 2 replicates of Calibrator or Sample control are within LOQ for more than {calibrationFilterRecommendation} assays, there is a high probability that entire run data is unreliable.",
				Recommended = calibrationFilterRecommendation,
			};

			// Per-assay criteria gather here and are sorted before being appended after the
			// plate-level ones.
			var qcr = new List<QCCriteria>();
			QCCriterias.Add(numOfFailedAssaysAndWarnings);

			// Focus plates do not get the calibrator/control count criterion.
			if (this.Panel.PanelType == PanelType.Target48 || this.Panel.PanelType == PanelType.Flex || this.Panel.PanelType == PanelType.FlexFootprint)
			{
				QCCriterias.Add(failingCalibratorAssayCount);
			}

			// Clears assay-level flags left by earlier runs, except on user-failed datapoints, and
			// resets failure reasons to match the datapoint's current state.
			foreach (var sample in Samples.Values)
			{
				foreach (var a in this.Panel.Assays)
				{
					var dp = sample.DataPointForAssay(a);
					if (dp.AssayFailed || dp.AssayFlagged)
					{
						if (!dp.UserFailed)
						{
							dp.AssayFlagged = false;
							dp.AssayFailed = false;
						}
					}

					// Datapoints with a Ct of 999 or more that are failed keep the reason
					// "Datapoint failed".
					if (!dp.Failed && !dp.UserFailed)
					{
						dp.FailedReason = "";
					}
					else if (dp.CtValue >= 999 )
					{
						dp.FailedReason = "Datapoint failed";
					}
				}
			}

			// Only Control-type samples take part in the control checks below; without any, the
			// checks are skipped.
			var selectedControls = samples.Where(c => c.Type == PrilaLix.SampleType.Control).ToList();
			if (selectedControls.Count > 0)
			{
				foreach (var assay in this.Panel.Assays.Where(ass => !ass.Obsolete && !ass.InternalControl &&
				                                                     !string.IsNullOrWhiteSpace(ass.Name)))
				{
					// An assay is checked unless every datapoint for it has failed, but it is
					// checked anyway when every datapoint has a failing quality result.
					if (Samples.Values.SelectMany(smpl => smpl.Datapoints.Values)
						    .Count(dp => dp.Assay == assay && dp.Failed) != Samples.Count ||
					    Samples.Values.SelectMany(smpl => smpl.Datapoints.Values)
						    .Count(dp => dp.Assay == assay && dp.QualityResult == QualityResult.Fail) == Samples.Count)
					{
						var dataPointsControl = selectedControls.SelectMany(rep => rep.Datapoints.Values)
							.Where(dp => dp.Assay == assay && !dp.Failed).ToList();
						// Control datapoints that had been assay-failed return to a state based
						// only on their Ct, so the LOQ count below starts clean.
						dataPointsControl.ForEach(dp =>
						{
							dp.Flagged = false;
							if (dp.AssayFailed)
							{
								dp.AssayFailed = false;
								dp.Failed = dp.CtValue >= 999;
							}

							if (dp.CtValue >= 999)
							{
								dp.FailedReason = "Datapoint failed";
							}
						});

						// A control datapoint is flagged when its NPX falls below the datapoint's
						// lower quantification limit or above ULOQ.
						foreach (var dp in dataPointsControl.Where(dp => dp.NpxValue < dp.LQL() || dp.NpxValue > assay.ULOQ).ToList())
						{
							dp.Flagged = true;
						}

						// The count holds control replicates within LOQ; fewer than 2 flag the
						// assay on every sample and record it as weak.
						var flaggedAssayCount = dataPointsControl.Count(dp => !dp.Flagged);

						if (flaggedAssayCount < 2)
						{
							assayWithLowControlSamples[assay] = true;
							foreach (var smpl in this.Samples.Values)
							{
								var dp = smpl.DataPointForAssay(assay);
								dp.AssayFlagged = true;
								dp.FailedReason = "Too few Sample Control replicates within LOQ";

								if (dp.CtValue >= 999)
								{
									dp.FailedReason = "Datapoint failed";
								}
							}

							qcr.Add(new QCCriteria()
							{
								Type = typeof(int),
								AssayRelated = true,
								Name = assay.DisplayName,
								DescriptionShort = $"Sample Control replicates",
								Recommended = 2,
								PrefixRecommendedValue = "≥",
								Result = flaggedAssayCount,
								Failed = true,
								CriteriaDescription = $"Too few Sample Control replicates within LOQ"
							});
						}

						{
							var cv = Statistics.AssayCV(selectedControls, assay, true);
							// A NaN CV, as when CV cannot be computed, also counts as out of
							// specification.
							if (cv > assay.ControlCVThreshold || Double.IsNaN(cv))
							{
								foreach (var smpl in this.Samples.Values)
								{
									var dp = smpl.DataPointForAssay(assay);
									dp.AssayFlagged = true;
									dp.FailedReason = "Sample control %CV out of specifications";

									if (dp.CtValue >= 999)
									{
										dp.FailedReason = "Datapoint failed";
									}
								}

								qcr.Add(new QCCriteria()
								{
									Type = typeof(double),
									AssayRelated = true,
									Name = assay.DisplayName,
									Recommended = Math.Round(assay.ControlCVThreshold, 2),
									Result = Math.Round(cv, 0),
									PostfixResult = "%",
									PostfixRecommendedValue = "%",
									DescriptionShort = $"SC %CV out of specifications",
									CriteriaDescription = $"Sample Control %CV out of specifications",
									Failed = true
								});
							}

							// Target48-type plates check accuracy against the expected values for
							// sample control 1 only.
							double expectedConcentration = assay.CS_Expected[1];
							double expectedConcentrationThreshold = assay.CS_Diff[1];
							var concentration = Statistics.Accuracy(selectedControls, 1, assay, this.Panel.PanelType);

							// As in the Focus routine, the accuracy is a relative deviation:
							// expected 20 with deviation -0.25 shows 15 and fails when CS_Diff is
							// 0.2.
							if (Math.Abs(concentration) > expectedConcentrationThreshold)
							{
								foreach (var smpl in this.Samples.Values)
								{
									var dp = smpl.DataPointForAssay(assay);
									dp.AssayFlagged = true;
									dp.FailedReason = "Sample control accuracy out of specifications";

									if (dp.CtValue >= 999)
									{
										dp.FailedReason = "Datapoint failed";
									}
								}

								qcr.Add(new QCCriteria()
								{
									PrefixRecommendedValue = "",
									PostfixRecommendedValue = assay.Unit,
									PostfixResult = assay.Unit,
									Type = typeof(double),
									AssayRelated = true,
									Name = assay.DisplayName,
									Recommended = Math.Round(expectedConcentration, 2),
									Result = Math.Round(concentration * expectedConcentration + expectedConcentration, 2),
									DescriptionShort = $"Accuracy Sample Control",
									CriteriaDescription =
										$"Sample control accuracy out of specifications: {expectedConcentration:0.00} ±{expectedConcentrationThreshold:0%}",
									Failed = true
								});
							}
						}
					}
				}
			}

			// Only the single Calibrator type is checked on these panels; with no non-failed
			// calibrators the check is skipped.
			foreach (SampleType calType in new List<ISampleType>() { PrilaLix.SampleType.Calibrator })
			{
				var calibrators = Samples.Values
					.Where(smpl => smpl.Type == calType && !smpl.Failed)
					.ToList();
				if (calibrators.Count == 0)
				{
					continue;
				}

				foreach (var assay in this.Panel.Assays.Where(ass => !ass.Obsolete && !ass.InternalControl &&
				                                                     !string.IsNullOrWhiteSpace(ass.Name)))
				{
					if (Samples.Values.SelectMany(smpl => smpl.Datapoints.Values)
						    .Count(dp => dp.Assay == assay && dp.Failed) != Samples.Count)
					{
						var datapoints = calibrators.SelectMany(rep => rep.Datapoints.Values)
							.Where(dp => dp.Assay == assay && !dp.Failed).ToList();

						// Counts the calibrator datapoints outside LOQ while flagging them;
						// validCount is what remains.
						var flaggedAssayCount = 0;
						datapoints.Where(dp => dp.NpxValue < dp.LQL() || dp.NpxValue > assay.ULOQ).ToList()
							.ForEach(dp =>
							{
								dp.Flagged = true;
								flaggedAssayCount++;
							});

						var validCount = datapoints.Count - flaggedAssayCount;
						// Fewer than 2 calibrator replicates within LOQ fail the assay on every
						// sample rather than flag it.
						if (validCount < 2)
						{
							assayWithLowControlSamples[assay] = true;
							foreach (var smpl in Samples.Values)
							{
								var dp = smpl.DataPointForAssay(assay);
								dp.AssayFailed = true;
								dp.FailedReason = "Too few calibrator replicates within LOQ";

								if (dp.CtValue >= 999)
								{
									dp.FailedReason = "Datapoint failed";
								}
							}

							qcr.Add(new QCCriteria()
							{
								Type = typeof(int),
								AssayRelated = true,
								Name = assay.DisplayName,
								DescriptionShort = $"Cal within LOQ",
								Recommended = 2,
								PrefixRecommendedValue = "≥",
								Result = validCount,
								Failed = true,
								CriteriaDescription = $"Too few calibrator replicates within LOQ"
							});
						}

						{
							var cv = Statistics.AssayCV(calibrators, assay, true);
							// A NaN CV also fails the calibrator CV check.
							if (cv > assay.CalibratorCVThreshold || Double.IsNaN(cv))
							{
								foreach (var sam in Samples.Values)
								{
									var dp = sam.DataPointForAssay(assay);
									dp.AssayFlagged = true;
									dp.FailedReason = "Calibrator %CV out of specifications";

									if (dp.CtValue >= 999)
									{
										dp.FailedReason = "Datapoint failed";
									}
								}

								qcr.Add(new QCCriteria()
								{
									Type = typeof(double),
									AssayRelated = true,
									Name = assay.DisplayName,
									Recommended = Math.Round(assay.CalibratorCVThreshold, 0),
									Result = Math.Round(cv, 0),
									CriteriaDescription = $"Calibrator %CV out of specifications",
									Failed = true
								});
							}
						}
					}
				}
			}

			// Assays whose datapoints have all failed are marked AssayFailed before the
			// failed-assay count is taken.
			FailAssayIfAllDataPointsForAssayAreFailed();

			// The count uses the datapoints of the first used, non-failed, non-removed sample as
			// one entry per assay; First throws if no such sample exists.
			numOfFailedAssaysAndWarnings.Result = 0;
			foreach (var dp in
			         Samples.Values.Where(s => !s.Failed && s.Type != PrilaLix.SampleType.NotUsed && !s.RemovedFlagged)
				         .First().Datapoints)
			{
				if (dp.Value.AssayFlagged || dp.Value.AssayFailed && !string.IsNullOrEmpty(dp.Value.Assay.ShortName))
				{
					numOfFailedAssaysAndWarnings.Result++;
				}
			}

			if (this.Panel.PanelType == PanelType.Target48 || this.Panel.PanelType == PanelType.Flex || this.Panel.PanelType == PanelType.FlexFootprint)
			{
				// The number of assays recorded as having weak controls or calibrators is compared
				// with the recommendation.
				failingCalibratorAssayCount.Result = assayWithLowControlSamples.Count;
				if (failingCalibratorAssayCount.Result > failingCalibratorAssayCount.Recommended)
				{
					failingCalibratorAssayCount.Failed = true;
				}
			}

			// More than one flagged control-type sample fails this criterion.
			var flaggedControlCount = Samples.Values.Count(smpl =>
				PrilaLix.SampleType.AllControlTypes.Contains(smpl.Type) && smpl.Flagged);
			var flaggedControlsCriteria = new QCCriteria()
			{
				Name = "Number of flagged sample controls",
				CriteriaDescription = "If more than 1 sample control flag, there is a high probability that entire run data is unreliable.",
				Type = typeof(int),
				Recommended = 1,
				Result = flaggedControlCount,
				Failed = flaggedControlCount > 1
			};
			QCCriterias.Add(flaggedControlsCriteria);

			// The flagged calibrator criterion is added only when the plate has calibrators.
			if (Samples.Values.Count(smpl => smpl.Type == PrilaLix.SampleType.Calibrator) > 0)
			{
				var flaggedCalibratorCount = Samples.Values.Count(smpl =>
					smpl.Type == PrilaLix.SampleType.Calibrator && smpl.Flagged);
				var flaggedCalibratorsCriteria = new QCCriteria()
				{
					Name = "Number of flagged Calibrator",
					CriteriaDescription = "If more than 1 calibrators flag, there is a high probability that entire run data is unreliable.",
					Type = typeof(int),
					Recommended = 1,
					Result = flaggedCalibratorCount,
					Failed = flaggedCalibratorCount > 1
				};
				QCCriterias.Add(flaggedCalibratorsCriteria);
			}

			// Orders per-assay criteria by the first number in their Name when both names contain
			// one, otherwise by string comparison; "Assay 3" sorts before "Assay 12".
			qcr.Sort((left, right) =>
			{
				int leftnumber = 0;
				int rightnumber = 0;

				var r = new Regex("(?<index>\\d+)", RegexOptions.IgnoreCase);

				var m = r.Match(left.Name);
				if (m.Success && int.TryParse(m.Groups["index"].Value, out leftnumber))
				{
					m = r.Match(right.Name);
					if (m.Success && int.TryParse(m.Groups["index"].Value, out rightnumber))
					{
						return leftnumber.CompareTo(rightnumber);
					}
				}

				return left.Name.CompareTo(right.Name);
			});

			// Per-assay criteria come after all plate-level criteria.
			QCCriterias.AddRange(qcr);
		}

		/// <summary>
		/// Returns "A", "B" or "C" for calibrator ids 5, 6 and 7, and an empty string for any other
		/// id.
		/// </summary>
		private static string GetCalibratorLetter(SampleType calType)
		{
			string key = "";
			switch (calType.Id)
			{
				case 5:
					key = "A";
					break;
				case 6:
					key = "B";
					break;
				case 7:
					key = "C";
					break;
			}

			return key;
		}

		/// <summary>
		/// Chekc the Accuaracy of the plates control samples.
		/// </summary>
		/// <param name="assay">The Assay</param>
		/// <param name="controlIndex">Index for the sample Control</param>
		/// <param name="accuracyMean">The accuracy of the control</param>

		private void AccuracyQCSampleControls(Assay assay, int controlIndex, double accuracyMean)
		{
			// Flags the assay on every sample and adds a criterion when the given mean lies
			// outside expected × (1 ± tolerance) for the control index.
			var expectedConcentration_sample = Double.NaN;
			var expectedConcentrationThreshold_sample = Double.NaN;
			// TryGetValue writes 0 when the key is missing, so a missing expected value or
			// tolerance lands in the zero test below and skips the check.
			assay.CS_Expected.TryGetValue(controlIndex, out expectedConcentration_sample);
			assay.CS_Diff.TryGetValue(controlIndex, out expectedConcentrationThreshold_sample);
			if (!double.IsNaN(expectedConcentration_sample) && !double.IsNaN(expectedConcentrationThreshold_sample)
			                                                && expectedConcentration_sample != 0.0 &&
			                                                expectedConcentrationThreshold_sample != 0.0)
			{
				// With expected 10 and tolerance 0.15 the accepted range is 8.5 to 11.5.
				if (accuracyMean < expectedConcentration_sample * (1 - expectedConcentrationThreshold_sample) ||
				    accuracyMean > expectedConcentration_sample * (1 + expectedConcentrationThreshold_sample))
				{
					Samples.Values.ToList().ForEach(smpl =>
					{
						var dp = smpl.DataPointForAssay(assay);
						dp.AssayFlagged = true;
						dp.FailedReason = "Sample control accuracy out of specifications";
					});

					var qcr = new QCCriteria()
					{
						DescriptionShort = $"Accuracy Sample Control {controlIndex}",
						PrefixRecommendedValue = "",
						PostfixRecommendedValue = assay.Unit,
						PostfixResult = assay.Unit,
						Type = typeof(double),
						Failed = true,
						Name = assay.DisplayName,
						Result = accuracyMean,
						Recommended = Math.Round(expectedConcentration_sample, 2)
					};
					qcr.CriteriaDescription =
						$"Sample Control {controlIndex} accuracy out of specifications: {qcr.Recommended:0.00} ±{expectedConcentrationThreshold_sample:0%}";
					QCCriterias.Add(qcr);
				}
			}
		}

		/// <summary>
		/// Flags each given sample whose incubation or detection control NPX differs from the group
		/// median by more than 0.3, and stores the difference as MedianCorrectedNPX. With a median
		/// of 10.0, an NPX of 10.4 gives 0.4 and flags the sample. Flags are only set here, so
		/// callers clear them first.
		/// </summary>
		public void CalculateControlDeviation(List<Sample> ctSamples)
		{
			double[] median = new double[2];

			// An assay named "inc ctrl 2" is preferred; otherwise one named exactly "inc ctrl",
			// ignoring case.
			Assay incCtrlAssay = null;
			if (_panel.Assays.Any(assay => assay.ShortName.ToLower().Equals("inc ctrl 2")))
			{
				incCtrlAssay = _panel.Assays.First(assay => assay.ShortName.ToLower().Equals("inc ctrl 2"));
			}

			if (incCtrlAssay == null)
			{
				if (_panel.Assays.Any(assay => assay.ShortName.ToLower().Equals("inc ctrl")))
				{
					incCtrlAssay = _panel.Assays.First(assay => assay.ShortName.ToLower().Equals("inc ctrl"));
				}
			}

			// Medians use only non-failed control datapoints.
			List<double> incctrl = new List<double>();
			List<double> detctrl = new List<double>();
			foreach (var smpl in ctSamples)
			{
				foreach (DataPoint dp in smpl.Datapoints.Values.Where(dp => dp.Assay == incCtrlAssay))
				{
					if (!dp.Failed)
						incctrl.Add(dp.NpxValue);
				}

				// The detection control is matched by an exact, case-insensitive ShortName of "det
				// ctrl".
				foreach (DataPoint dp in smpl.Datapoints.Values.Where(dp => dp.Assay.ShortName.ToLower().Equals("det ctrl")))
				{
					if (!dp.Failed)
						detctrl.Add(dp.NpxValue);
				}
			}

			median[0] = ListExtension.Median(incctrl);
			median[1] = ListExtension.Median(detctrl);

			// Deviations are written for failed datapoints too, since this pass does not filter on
			// Failed.
			foreach (var smpl in ctSamples)
			{
				foreach (DataPoint dp in smpl.Datapoints.Values.Where(dp => dp.Assay == incCtrlAssay))
				{
					dp.MedianCorrectedNPX = dp.NpxValue - median[0];
					if (dp.MedianCorrectedNPX > 0.3 || dp.MedianCorrectedNPX < -0.3)
					{
						smpl.Flagged = true;
					}
				}

				// IPC samples are never flagged by the detection control; their detection
				// deviation is set to 0.
				if (smpl.Type != PrilaLix.SampleType.IPC)
				{
					foreach (DataPoint dp in smpl.Datapoints.Values.Where(dp =>
						         dp.Assay.ShortName.ToLower().Equals("det ctrl")))
					{
						dp.MedianCorrectedNPX = dp.NpxValue - median[1];
						if (dp.MedianCorrectedNPX > 0.3 || dp.MedianCorrectedNPX < -0.3)
						{
							smpl.Flagged = true;
						}
					}
				}
				else
				{
					foreach (DataPoint dp in smpl.Datapoints.Values.Where(dp =>
						         dp.Assay.ShortName.ToLower().Equals("det ctrl")))
					{
						dp.MedianCorrectedNPX = 0;
					}
				}
			}
		}

		/// <summary>
		/// Centres each assay's NPX on its median across used, non-failed samples: values 1, 2 and
		/// 4 have median 2 and become -1, 0 and 2. Returns the values collected before centring, or
		/// null when there are no samples or assays.
		/// </summary>
		public List<List<double>> IntensityNormalize()
		{
			if (Samples == null || _panel?.Assays == null || _panel.Assays.Count == 0)
			{
				return null;
			}

			// One list per panel assay, filled by datapoint position, so datapoint order must
			// match Panel.Assays.
			List<List<double>> assays = new List<List<double>>();
			List<double> assayMedian = new List<double>();

			int index;

			for (var i = 0; i < _panel.Assays.Count; i++)
			{
				assays.Add(new List<double>());
			}

			// A lazy query evaluated twice, once to collect values and once to subtract medians.
			var selectedSamples = Samples.Values.Where(smpl =>
				smpl.Type != PrilaLix.SampleType.NotUsed && !smpl.Failed);

			foreach (var smpl in selectedSamples)
			{
				index = 0;
				foreach (DataPoint dp in smpl.Datapoints.Values)
				{
					// Failed datapoints and assays marked for no intensity normalization are
					// neither collected nor changed.
					if (!dp.Failed && !dp.Assay.NoIntensityNormalization)
					{
						assays[index].Add(dp.NpxValue);
					}

					index++;
				}
			}

			for (var i = 0; i < _panel.Assays.Count; i++)
			{
				if (assays[i].Count > 0)
				{
					assayMedian.Add(ListExtension.Median(assays[i]));
				}
				else
				{
					// An assay with no collected values gets a median of 0, so its values stay
					// unchanged.
					assayMedian.Add(0);
				}

			}

			foreach (var smpl in selectedSamples)
			{
				index = 0;
				foreach (DataPoint dp in smpl.Datapoints.Values)
				{
					if (!dp.Failed && !dp.Assay.NoIntensityNormalization)
					{
						dp.NpxValue = (dp.NpxValue - assayMedian[index]);
					}

					index++;
				}
			}

			return assays;
		}

		/// <summary>
		/// Works like IntensityNormalize, but the medians come only from Sample-type samples and
		/// are then subtracted from every used, non-failed sample, controls included.
		/// </summary>
		public List<List<double>> SampleIntensityNormalize()
		{
			if (Samples == null || _panel?.Assays == null || _panel.Assays.Count == 0)
			{
				return null;
			}

			List<List<double>> assays = new List<List<double>>();
			List<double> assayMedian = new List<double>();
			int index;

			for (var i = 0; i < _panel.Assays.Count; i++)
			{
				assays.Add(new List<double>());
			}

			foreach (Sample smpl in Samples.Values.Where(smpl =>
						 smpl.Type == PrilaLix.SampleType.Sample && !smpl.Failed))
			{
				index = 0;
				foreach (DataPoint dp in smpl.Datapoints.Values)
				{
					if (!dp.Failed && !dp.Assay.NoIntensityNormalization)
					{
						assays[index].Add(dp.NpxValue);
					}

					index++;
				}
			}

			for (var i = 0; i < _panel.Assays.Count; i++)
			{
				if (assays[i].Count > 0)
				{
					assayMedian.Add(ListExtension.Median(assays[i]));
				}
				else
				{
					assayMedian.Add(0);
				}
			}

			// The subtraction covers every sample that is not NotUsed and not failed, including
			// controls whose values were not part of the medians.
			foreach (var smpl in Samples.Values.Where(smpl =>
					 smpl.Type != PrilaLix.SampleType.NotUsed && !smpl.Failed))
			{
				index = 0;
				foreach (DataPoint dp in smpl.Datapoints.Values)
				{
					if (!dp.Failed && !dp.Assay.NoIntensityNormalization)
					{
						dp.NpxValue = dp.NpxValue - assayMedian[index];
					}

					index++;
				}
			}

			return assays;
		}

		/// <summary>
		/// Calculates the intra CV for the plate and the assay CVs for the control samples.
		/// </summary>
		public void CalculateCV()
		{
			// Collects all control-type samples, failed ones included, and sets IntraCV to the
			// mean of the per-type intra CVs; types at 10 and 14 give 12. IntraCV stays NaN when
			// there are no control samples.
			List<Sample> selectedSamples = Samples.Values
				.Where(smpl => PrilaLix.SampleType.AllControlTypes.Contains(smpl.Type)).ToList();

			IntraCV = Double.NaN;
			if (selectedSamples.Count > 0)
			{
				List<double> intraCVList = new List<double>();
				foreach (var controlSample in selectedSamples.Select(c => c.Type).Distinct())
				{
					var ctrls = selectedSamples.Where(qc => qc.Type == controlSample).ToList();

					intraCVList.Add(Statistics.IntraCV(ctrls));
					AssayCV = ctrls[0].Datapoints.Values.Where(dp => !dp.Assay.InternalControl && !dp.Assay.Obsolete).Select(dp => dp.IntraCV).ToArray();
				}

				IntraCV = intraCVList.Average();
			}
		}

		/// <summary>
		/// Only FlexFootprint panels get signals: one AssaySignal per panel assay over all samples,
		/// combined into a new Signal.
		/// </summary>
		public void FootprintSignal()
		{
			if (this.Panel.PanelType == PanelType.FlexFootprint)
			{
				List<Assay> assays = this._panel.Assays;
				if (this._assaySignals != null)
				{
					this._assaySignals.Clear();
				}

				foreach (var assay in assays)
				{
					AssaySignal assaySignal = new AssaySignal(assay, this.Samples);
					_assaySignals.Add(assaySignal);
				}

				this.Signal = new Signal(_assaySignals);
			}
		}

		/// <summary>
		/// Clears flags only when the project ignores QC; the call from CalculateQC reaches here
		/// regardless of that setting.
		/// </summary>
		private void ResetDueToIgnoreQCTarget96()
		{
			if (this.CurrentProject.IgnoreQc)
			{
				ResetSampleFlags();
			}
		}

		private void ResetDueToIgnoreQCTarget48()
		{
			if (this.CurrentProject.IgnoreQc)
			{
				ResetSampleFlags();
			}
		}

		/// <summary>
		/// Besides clearing flags, replaces this plate's QcResults with an empty map and clears the
		/// reference control data, which switches off calibrator-data mode.
		/// </summary>
		private void ResetDueToIgnoreQCCustom()
		{
			if (this.CurrentProject.IgnoreQc)
			{
				if (this.QcResults == null)
				{
					this.QcResults = new Dictionary<Plate, Dictionary<string, Dictionary<Assay, Dictionary<string, double>>>>();
				}

				this.QcResults[this] = new Dictionary<string, Dictionary<Assay, Dictionary<string, double>>>();
				this.PlateControlSampleQC = new Dictionary<ISampleType, Dictionary<string, ControlSampleQC>>();
				ResetSampleFlags();
			}
		}

		/// <summary>
		/// Clears sample flags and datapoint flag, assay-failed and assay-flagged markers on used,
		/// non-removed samples; Failed and failure reasons stay as they are.
		/// </summary>
		private void ResetSampleFlags()
		{
			foreach (Sample sample in Samples.Values.Where(smpl =>
						 smpl.Type != PrilaLix.SampleType.NotUsed && !smpl.RemovedFlagged))
			{
				sample.Flagged = false;
				sample.Datapoints.Values.ToList().ForEach(x =>
				{
					x.Flagged = false;
					x.AssayFailed = false;
					x.AssayFlagged = false;
				});
			}
		}

		/// <summary>
		/// Takes the first used, non-failed sample as holding one datapoint per assay. For each
		/// assay not already failed, when all datapoints returned by AllOtherDatapointsForSameAssay
		/// have failed, they are all marked AssayFailed.
		/// </summary>
		private void FailAssayIfAllDataPointsForAssayAreFailed()
		{
			var firstSample = Samples.Values.FirstOrDefault(s => s.Type != PrilaLix.SampleType.NotUsed && !s.Failed);

			foreach (DataPoint dp in firstSample.Datapoints.Values.Where(d => !d.AssayFailed))
			{
				if (DatapointExtention.AllOtherDatapointsForSameAssay(dp).All(d => d.Failed))
				{
					DatapointExtention.AllOtherDatapointsForSameAssay(dp).ForEach(d => d.AssayFailed = true);
				}
			}
		}

		/// <summary>
		/// This method calculate the standard deviation for a given assay for the selected samples
		/// </summary>
		/// <param name="assay">Assay</param>
		/// <param name="selectedSamples">Samples</param>
		/// <returns>Returns the standard deviation</returns>
		public double StandardDeviation(Assay assay, List<Sample> selectedSamples)
		{
			// Sample standard deviation input: the NPX of every non-failed datapoint for the assay
			// across the given samples.
			var values = new List<double>();

			foreach (var sample in selectedSamples)
			{
				foreach (DataPoint dp in sample.Datapoints.Values.Where(dp => dp.Assay == assay && !dp.Failed))
				{
					values.Add(dp.NpxValue);
				}
			}

			return Statistics.StdDev(values.ToArray());
		}

		public override string ToString()
		{
			return this.Name;
		}

		public bool IsRightSideTarget48 { get; set; }

		public string RunMethod { get; set; }

		/// <summary>
		/// Calculates the row anova for the plate assays
		/// </summary>
		/// <returns>
		///returns the AnovaResult. Asaycount contian the value for number of successfull runs. TotalAssays is the total number assays tested.
		/// In cas no asasys are present both values will be 0.
		/// </returns>
		public AnovaResult CalculateRowAnova(DisplayType displayType)
		{
			// Counts the assays whose row ANOVA p-value is below 0.05. NPX display without
			// normalisation returns zeros at once. An assay whose ANOVA throws still counts toward
			// TotalAssays, since the counter rises before the call: 40 assays with 3 significant
			// give AssayCount 3 and TotalAssays 40.
			AnovaResult anovaResult = new AnovaResult(){AssayCount = 0, TotalAssays = 0};
			int trueAssayCounter = 0;
			int anovaCounter = 0;

			List<Plate> plates = new List<Plate>() { this };

			if (displayType == DisplayType.NPXValue && this.NormalisationMethod == NormalisationMethod.None)
			{
				return anovaResult;
			}

			foreach (var assay in _panel.Assays.Where(ass => !ass.InternalControl && !ass.Obsolete))
			{
				try
				{
					anovaCounter++;
					double P = Statistics.Anova(plates, assay, AnovaType.Row, displayType);

					if (!double.IsNaN(P) && P < 0.05)
					{
						trueAssayCounter++;
					}
				}
				catch
				{
				}
			}

			anovaResult.AssayCount = trueAssayCounter;
			anovaResult.TotalAssays = anovaCounter;

			return anovaResult;
		}

		/// <summary>
		///  Calculates the column anova for the plate assays
		/// </summary>
		/// <returns>
		///returns the AnovaResult. Asaycount contian the value for number of successfull runs. TotalAssays is the total number assays tested.
		/// In cas no asasys are present both values will be 0.
		/// </returns>
		public AnovaResult CalculateColumnAnova(DisplayType displayType)
		{
			// Same counting as the row ANOVA, by column, and assays with a blank Name are left
			// out.
			AnovaResult anovaResult = new AnovaResult(){AssayCount = 0,TotalAssays = 0};
			int trueAssayCounter = 0;
			int anovaCounter = 0;

			List<Plate> plates = new List<Plate>() { this };

			if (displayType == DisplayType.NPXValue && this.NormalisationMethod == NormalisationMethod.None)
			{
				return anovaResult;
			}

			foreach (var assay in _panel.Assays.Where(ass => !ass.InternalControl && !ass.Obsolete &&
			                                                 !string.IsNullOrWhiteSpace(ass.Name)))
			{
				try
				{
					anovaCounter++;
					double P = Statistics.Anova(plates, assay, AnovaType.Column, displayType);

					if (!double.IsNaN(P) && P < 0.05)
					{
						trueAssayCounter++;
					}
				}
				catch
				{
				}
			}

			anovaResult.AssayCount = trueAssayCounter;
			anovaResult.TotalAssays = anovaCounter;
			return anovaResult;
		}

		public int QcControlDatafileVersion => GetQcDatafileVersion();

		public double QcControlControlSampleDatafileVersion => GetQcControlSampleDatafileVersion();

		/// <summary>
		/// Looks up the project's selected QC controls by the upper-cased panel ShortName; 0 when
		/// there is no project, no selection or no entry.
		/// </summary>
		private int GetQcDatafileVersion()
		{
			return this.CurrentProject?.SelectedQCControls != null &&
			       this.CurrentProject.SelectedQCControls.ContainsKey(this.Panel.ShortName.ToUpper())
				? this.CurrentProject.SelectedQCControls[this.Panel.ShortName.ToUpper()].DatafileVersion
				: 0;
		}

		/// <summary>
		/// Same lookup as GetQcDatafileVersion, returning the control-sample datafile version or 0.
		/// </summary>
		private double GetQcControlSampleDatafileVersion()
		{
			return this.CurrentProject?.SelectedQCControls != null &&
			       this.CurrentProject.SelectedQCControls.ContainsKey(this.Panel.ShortName.ToUpper())
				? this.CurrentProject.SelectedQCControls[this.Panel.ShortName.ToUpper()].ControlSampleDatafileVersion
				: 0;
		}

		private Project CurrentProject { get; set; }

		/// <summary>
		/// Reads the auxilary file
		/// </summary>
		/// <param name="br">Binary stream reader</param>
		/// <param name="schema">Schema version being read</param>
		public void ReadAuxilaryFile(BinaryReader br, int schema)
		{
			// Fields are read in the order WriteAuxilaryFile writes them, and samples in
			// dictionary enumeration order, so both sides need the same sample order. Later fields
			// are read only for schemas that contain them.
			this.GUID = new Guid(br.ReadString());
			this.QCReviewComplete = br.ReadBoolean();
			this.QCReviewCompletedBy = br.ReadString();
			this.PanelLotID = br.ReadString();
			this.SamplePlateManifestGUID = new Guid(br.ReadString());
			this.SamplePlateManifestName = br.ReadString();
			this.SamplePlateLayoutGUID = new Guid(br.ReadString());

			foreach (var smpl in this.Samples.Values)
			{
				smpl.ReadAuxilaryFile(br, schema);
			}

			// A 16-bit byte count precedes the encrypted name; zero or less leaves EncryptedName
			// unchanged.
			var encryptedByteCount = br.ReadInt16();

			if (encryptedByteCount > 0)
			{
				this.EncryptedName = br.ReadBytes(encryptedByteCount);
			}

			// From schema 2, a 16-bit count of chamber numbers follows, each read as a 32-bit
			// integer.
			if (schema >= 2)
			{
				var chambersCount = br.ReadInt16();
				var chambers = new List<int>();

				for (var i = 0; i < chambersCount; i++)
				{
					chambers.Add(br.ReadInt32());
				}

				this.AssayIFCChambers = chambers.ToArray();
			}

			// From schema 3, the QC criteria, review comments and sample plate lot id follow,
			// replacing any QCCriterias in memory.
			if (schema >= 3)
			{
				var qcCount = br.ReadInt16();
				this.QCCriterias = new List<QCCriteria>();

				for (var i = 0; i < qcCount; i++)
				{
					QCCriteria qc = new QCCriteria();
					qc.ReadFromFile(br);

					this.QCCriterias.Add(qc);
				}

				this.ReviewComments = br.ReadString();
				this.SamplePlateLotID = br.ReadString();
			}

			// RunName is present from schema 9, and IFCFormat from schema 11, because the test is
			// strictly greater than 10.
			if (schema >= 9)
			{
				this.RunName = br.ReadString();
			}

			if (schema > 10)
			{
				this.IFCFormat = br.ReadString();
			}
		}

		/// <summary>
		/// Writes the auxilary file
		/// </summary>
		/// <param name="bw">Binary stream writer</param>
		public void WriteAuxilaryFile(BinaryWriter bw)
		{
			// Writes the newest layout with every optional field, and writes null strings as empty
			// strings, so a reread gives "" where null was stored.
			bw.Write(this.GUID.ToString());
			bw.Write(this.QCReviewComplete);
			bw.Write(this.QCReviewCompletedBy ?? "");
			bw.Write(this.PanelLotID ?? "");
			bw.Write(this.SamplePlateManifestGUID.ToString());
			bw.Write(this.SamplePlateManifestName ?? "");
			bw.Write(this.SamplePlateLayoutGUID.ToString());

			foreach (var smpl in this.Samples.Values)
			{
				smpl.WriteAuxilaryFile(bw);
			}

			// Arrays and lists are written as a 16-bit count followed by items; null is written as
			// a count of 0.
			if (this.EncryptedName != null)
			{
				bw.Write((short)this.EncryptedName.Length);
				bw.Write(this.EncryptedName);
			}
			else
			{
				bw.Write((short)0);
			}

			if (this.AssayIFCChambers != null) {
				bw.Write((short)this.AssayIFCChambers.Length);
				for (var i = 0; i < this.AssayIFCChambers.Length; i++) {
					bw.Write(this.AssayIFCChambers[i]);
				}
			}
			else
			{
				bw.Write((short)0);
			}

			if (this.QCCriterias != null) {
				bw.Write((short)this.QCCriterias.Count);
				for (var i = 0; i < this.QCCriterias.Count; i++) {
					this.QCCriterias[i].WriteToFile(bw);
				}
			}
			else
			{
				bw.Write((short)0);
			}

			bw.Write(this.ReviewComments ?? "");
			bw.Write(this.SamplePlateLotID ?? "");
			bw.Write(this.RunName ?? "");
			bw.Write(this.IFCFormat ?? "");
		}

		public string GetSampleFootprint()
		{
			using (MD5 md5 = MD5.Create())
			{
				// Upper-cased original names of Sample-type samples, sorted and joined with "|",
				// so well order and letter case do not change the result: names "b" and "a" give
				// "A|B".
				string insectherString = string.Join("|", this.Samples.Values
					.Where(x => x.Type == PrilaLix.SampleType.Sample)
					.Select(x => x.OriginalName.ToUpper()).OrderBy(x => x));
				// MD5 of the UTF-8 bytes, as uppercase hexadecimal with the dashes removed.
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(insectherString))).Replace("-", string.Empty);
			}
		}

		/// <summary>
		/// Builds a manifest with the plate name as its id, holding one entry with well position
		/// data for each used sample that has an original name.
		/// </summary>
		public SamplePlateManifest CreateSamplePlateManifest()
		{
			var result = new SamplePlateManifest();
			result.PlateID = this.Name;

			foreach (var smpl in this.Samples.Values.Where(x => x.Type != PrilaLix.SampleType.NotUsed && !string.IsNullOrEmpty(x.OriginalName)))
			{
				var sample = new SampleManifestAnnotation();
				sample.SampleID = smpl.OriginalName;
				sample.Well = smpl.PlatePosition.WellId;
				sample.WellColumn = smpl.PlatePosition.Column;
				sample.WellIndex = smpl.PlatePosition.Position;
				sample.WellRow = smpl.PlatePosition.Row;
				result.SampleDefinitions.Add(sample);
			}
			
			return result;
		}

		public void ApplySamplePlateManifest(SamplePlateManifest plateManifest)
		{
			// Manifest identity is cleared first, so a null manifest only detaches the current one
			// and leaves samples unchanged.
			this.SamplePlateManifestGUID = Guid.Empty;
			this.SamplePlateManifestName = null;
			// Samples not matched by any manifest entry stay in this list and become NotUsed
			// afterward.
			var sampleList = Samples.Select(x => x.Value).ToList();

			if (plateManifest != null) {
				this.SamplePlateManifestGUID = plateManifest.GUID;
				this.SamplePlateManifestName = plateManifest.PlateID;

				// Entries are processed in well-index order, and each is matched to a sample by
				// well id; entries for unknown wells are skipped.
				foreach (var sma in plateManifest.SampleDefinitions.OrderBy(x => x.WellIndex))
				{
					var smpl = Samples.Values.FirstOrDefault(y => y.PlatePosition.WellId == sma.Well);
					if (smpl != null) {
						// Replicate numbering restarts at 1 so RebuildSampleDictionary can
						// renumber duplicates.
						smpl.Replicate = 1;
						var name = null as string;
						if (!string.IsNullOrWhiteSpace(sma.SampleID)) {
							smpl.OriginalName = sma.SampleID;
							name = sma.SampleID ?? "";

							// A sample type alias in the manifest takes precedence; otherwise the
							// type is derived from the sample's original name.
							if (sma.SampleTypeAlias != null)
								smpl.HandleSampleTypeCsv2(sma.SampleTypeAlias, this.Panel.PanelType);
							else
								smpl.HandleSampleType(smpl.OriginalName, this.Panel, true);
						}else {

							// A well with a blank sample id is named "-" plus its position and
							// marked NotUsed.
							smpl.OriginalName = "-" + smpl.PlatePosition.Position;
							name = smpl.OriginalName;
							smpl.Type = PrilaLix.SampleType.NotUsed;
						}

						while (Samples.ContainsKey(name)) {
							name = $"{smpl.OriginalName}-" + (++smpl.Replicate);
						}
						
						sampleList.Remove(smpl);
					}
				}

				foreach (var sample in sampleList) {
					sample.Type = PrilaLix.SampleType.NotUsed;
				}
				
				// Rekeys the dictionary, since renamed samples would otherwise keep their old
				// keys.
				this.RebuildSampleDictionary();
			}
		}

		/// <summary>
		/// Applying a layout first turns every used non-Sample well back into a Sample, then sets
		/// type and control index from each layout well matched by row and column. A null layout
		/// only clears the layout id.
		/// </summary>
		public void ApplySampleTypeLayout(PlateSampleTemplate plateLayout)
		{
			this.SamplePlateLayoutGUID = Guid.Empty;
			if (plateLayout != null) {
				this.SamplePlateLayoutGUID = plateLayout.Guid;

				foreach (var smpl in Samples.Values.Where(x => x.Type != PrilaLix.SampleType.Sample && x.Type != PrilaLix.SampleType.NotUsed)) {
					smpl.Type = PrilaLix.SampleType.Sample;
				}

				foreach (var wellType in plateLayout.SampleWells) {
					var smpl = Samples.Values.FirstOrDefault(x => x.PlatePosition.Row == wellType.Row && x.PlatePosition.Column == wellType.Column);
					if (smpl != null) {
						smpl.Type = PrilaLix.SampleType.FromTypeName(wellType.SampleType);
						Sample.HandelControltype(wellType.QualityControlIndex, smpl);
					}
				}
			}
		}

		/// <summary>
		/// Chooses between row-major and column-major ordering; both orderings are lazy LINQ
		/// queries over the current samples.
		/// </summary>
		public IEnumerable<Sample> GetSortedSamples(bool byRow)
		{
			if (!byRow) {
				return this.GetSamplesByColumns();
			}else {
				return this.GetSamplesByRows();
			}
		}

		public IEnumerable<Sample> GetSamplesByRows()
		{
			return Samples.Values.OrderBy(x => x.PlatePosition.Row).ThenBy(x => x.PlatePosition.Column);
		}

		public IEnumerable<Sample> GetSamplesByColumns()
		{
			return Samples.Values.OrderBy(x => x.PlatePosition.Column).ThenBy(x => x.PlatePosition.Row);
		}

		/// <summary>
		/// Renames samples so names are unique, then refills the dictionary under the new names in
		/// row-then-column order, and lists the original names that ended up with replicates.
		/// </summary>
		public void RebuildSampleDictionary()
		{
			this.ResetSampleIDs();

			var sorted = Samples.Values.OrderBy(x => x.PlatePosition.Row).ThenBy(x => x.PlatePosition.Column).ToList();
			Samples.Clear();

			foreach (var smpl in sorted)
			{
				Samples[smpl.Name] = smpl;
			}

			this.NonUniqueSampleNames = Samples.Values.Where(x => x.Replicate > 1 && x.Type != PrilaLix.SampleType.NotUsed).Select(x => x.OriginalName).Distinct().ToList();
		}

		private void ResetSampleIDs()
		{
			// Each sample restarts from its original name and replicate 1, then takes suffixes
			// "-2", "-3" and so on while any other sample currently holds the same Name. Names of
			// samples not yet reset also count: if A2 still holds "X" when A1 is reset to "X", A1
			// becomes "X-2" and A2 later keeps "X".
			foreach (var smpl in Samples.Values.OrderBy(x => x.PlatePosition.Row).ThenBy(x => x.PlatePosition.Column)) {
				smpl.Replicate = 1;
				smpl.Name = smpl.OriginalName;

				while (Samples.Values.Count(z => z.Name == smpl.Name) > 1) {
					smpl.Name = $"{smpl.OriginalName}-" + (++smpl.Replicate);
				}
			}
		}
	}
}
