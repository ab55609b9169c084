/*
 * Computes quality statistics for plates, samples and data points: relative accuracy against
 * expected values, the fraction of data points within quantification limits, percent CVs and
 * one-way ANOVA p-values. The ANOVA entry points collect values into groups by plate, row or
 * column, drop empty groups and pass them to Anova, which computes an F statistic in Fstat and
 * turns it into an upper-tail probability through QF, PF, BetaInc, BetaIncCf and LogGamma. The CV
 * methods all reach CV and StdDev through AssayCV. IntraCV and InterCV also store each assay's CV
 * on the samples' data points, and IntraPlateCV and InterPlateCV read those stored values back
 * afterwards, so the store must happen before the read.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaLix
{
	public class Statistics
	{
		#region Normalisation, Accuracy
		/// <summary>
		/// Keeps replicates that are neither failed nor flagged, and data points that are not
		/// failed and have NPX within [LQL(), ULOQ]. It then compares their mean quantified value
		/// with the expected value at position index of CS_Expected. Target96 panels are rejected,
		/// and NaN is returned when no data point passes the filter.
		/// </summary>
		public static double Accuracy(List<Sample> qcReplicates, int index, Assay assay, PanelType panelType)
		{
			if (panelType == PanelType.Target96)
				throw new ArgumentException("Invalid panel type.");
			var dataPoints =
				qcReplicates.Where(smpl => 
					!smpl.Failed &&
					!smpl.Flagged).Select(rep => rep.DataPointForAssay(assay)).Where(dp =>
					!dp.Failed &&
					dp.NpxValue <= dp.Assay.ULOQ &&
					dp.NpxValue >= dp.LQL()).ToList();
			if (dataPoints.Count > 0)
			{
				// The target is read from the first data point's assay, so index must be a valid
				// position in its CS_Expected.
				double targetValue = dataPoints[0].Assay.CS_Expected[index];
				return Accuracy(dataPoints, targetValue);
			}
			else
				return double.NaN;
		}

		/// <summary>
		/// Returns relative error as a fraction, not a percent: quantified values 11, 9 and 13
		/// against target 10 give mean 11 and result 0.1. A target of zero divides by zero.
		/// </summary>
		public static double Accuracy(List<DataPoint> dataPoints, double targetValue)
		{
			if (!dataPoints.Any(dp => !dp.Failed))
				return double.NaN;
			return
				(dataPoints.Where(dp => !dp.Failed).Select(dp => dp.QuantifiedValue).Average() - targetValue) / targetValue;
		}
		#endregion

		#region Detectability
		public static double Detectability(List<DataPoint> dataPoints)
		{
			// Fraction of data points with NPX in [LLOQ, ULOQ]: 3 of 4 gives 0.75. An empty list
			// gives 0/0, which is NaN.
			return dataPoints.Count(dp => dp.NpxValue >= dp.Assay.LLOQ && dp.NpxValue <= dp.Assay.ULOQ) / (double)dataPoints.Count;
		}
		#endregion

		#region Anova
		/// <summary>
		/// Each plate becomes one ANOVA group. In NPX mode, values below MaxLOD are raised to
		/// MaxLOD unless MaxLOD is NaN, so with MaxLOD 2.5 an NPX of 1.8 enters as 2.5. Ct mode
		/// uses raw Ct values.
		/// </summary>
		public static double PlateAnova(List<Plate> plates, Assay assay, DisplayType displayType)
		{
			List<List<double>> data = new List<List<double>>();
			int i = 0;
			foreach (Plate p in plates)
			{
				data.Add(new List<double>());
				foreach (Sample s in p.Samples.Values.Where(sample => sample.Type == SampleType.Sample && !sample.Failed && !sample.Flagged))
				{
					// Don't use LOD samples for ANOVA
					DataPoint dp = s.DataPointForAssay(assay);
					if (dp != null && !dp.Failed)
					{
						if (displayType == DisplayType.NPXValue)
							data[i].Add(dp.NpxValue >= assay.MaxLOD || double.IsNaN(assay.MaxLOD) ? dp.NpxValue : assay.MaxLOD);
						else
							data[i].Add(dp.CtValue);
					}
				}
				// i is advanced for every plate, even one that contributes no values, so data[i]
				// always belongs to the current plate.
				i++;
			}
			// Empty groups are removed because Fstat gives up on any empty group and Anova would
			// then report 0.0.
			data = data.Where(list => list.Count > 0).ToList();
			if (!data.Any())
				return double.NaN;
			return Anova(data);
		}

		/// <summary>
		/// Pools samples from all plates by their 1-based row or column position, giving one group
		/// per row or column. The grid size comes from the first plate only, so plates must not be
		/// empty. Rows are 8, or 16 on a 384-well plate; columns are 12 on a 96-well plate and 24
		/// otherwise. An anovaType other than Row or Column yields no groups and returns NaN.
		/// </summary>
		public static double Anova(List<Plate> plates, Assay assay, AnovaType anovaType, DisplayType displayType)
		{
			List<List<double>> data = new List<List<double>>();
			if (anovaType == AnovaType.Row)
			{
				int size = 8;
				if (plates.First().PlateType == PlateType.WellPlate384)
					size = 16;
				// One list is made per row, so row r is stored at index r - 1.
				for (int i = 1; i <= size; i++)
				{
					data.Add(new List<double>());
				}
				foreach (Plate p in plates)
				{
					// Plates with normalisation None are skipped in NPX mode but still used for
					// Ct values.
					if (p.NormalisationMethod != NormalisationMethod.None || displayType == DisplayType.CtValue)
					{
						foreach (Sample s in p.Samples.Values.Where(sample => sample.Type == SampleType.Sample && !sample.Failed && !sample.Flagged))
						{
							// Don't use LOD samples for ANOVA
							int row = s.PlatePosition.Row;
							DataPoint dp = s.DataPointForAssay(assay);
							if (dp != null && !dp.Failed)
							{
								if (displayType == DisplayType.NPXValue)
									data[row - 1].Add(dp.NpxValue >= assay.MaxLOD || double.IsNaN(assay.MaxLOD) ? dp.NpxValue : assay.MaxLOD);
								else
									data[row - 1].Add(dp.CtValue);
							}
						}
					}
				}
			}
			else if (anovaType == AnovaType.Column)
			{
				// A position beyond the size derived from the first plate would fall outside data.
				int size = 12;
				if (plates.First().PlateType != PlateType.WellPlate96)
					size = 24;
				for (int i = 1; i <= size; i++)
				{
					data.Add(new List<double>());
				}
				foreach (Plate p in plates)
				{
					if (p.NormalisationMethod != NormalisationMethod.None || displayType == DisplayType.CtValue)
					{
						foreach (Sample s in p.Samples.Values.Where(sample => sample.Type == SampleType.Sample && !sample.Failed && !sample.Flagged))
						{
							// Don't use LOD samples for ANOVA
							int column = s.PlatePosition.Column;
							DataPoint dp = s.DataPointForAssay(assay);
							if (dp != null && !dp.Failed)
							{
								if (displayType == DisplayType.NPXValue)
									data[column - 1].Add(dp.NpxValue >= assay.MaxLOD || double.IsNaN(assay.MaxLOD) ? dp.NpxValue : assay.MaxLOD);
								else
									data[column - 1].Add(dp.CtValue);
							}
						}
					}
				}
			}

			// `Clean` list
			data = data.Where(list => list.Count > 0).ToList();
			// Returns NaN rather than 0.0 when no row or column received any value.
			if (!data.Any())
				return double.NaN;
			return Anova(data);
		}
		#endregion

		#region CV calculations

		// Return the mean CV of assays
		// Done for a single staining plate
		// Use for intra-sample CV
		public static double IntraPlateCV(Plate plate, out double[] assayMean)
		{
			double intraCV = double.NaN;
			// panelLength is used only to size the all-NaN fallback array.
			int panelLength = plate.Panel.Assays.Count(ass => !ass.InternalControl && !ass.Obsolete);
			try
			{
				// Every control-type sample on the plate is treated as a replicate.
				List<Sample> replicates = plate.Samples.Values.Where(smpl => SampleType.AllControlTypes.Contains(smpl.Type)).ToList();
				intraCV = IntraCV(replicates);
				// Reads back the IntraCV values that IntraCV just stored on the first replicate's
				// data points, in that dictionary's order. With no controls, replicates[0] throws
				// and the catch fills the array with NaN.
				assayMean = replicates[0].Datapoints.Values.Where(dp => !dp.Assay.InternalControl && !dp.Assay.Obsolete).Select(dp => dp.IntraCV).ToArray();
			}
			catch
			{
				assayMean = new double[panelLength];
				for (int i = 0; i < panelLength; i++)
				{
					assayMean[i] = double.NaN;
				}
				intraCV = double.NaN;
			}
			return intraCV;
		}

		// Done for groups of 96-well plates (e.g. batches, complete studies)
		// Use for inter-sample or inter-plate CV
		public static double InterPlateCV(List<Plate> plates, out List<double> assayCV)
		{
			double interCV = double.NaN;
			assayCV = new List<double>();
			// plates[0] must exist. Its panel alone sets the length of the NaN fallback.
			int panelLength = plates[0].Panel.Assays.Count(ass => !ass.InternalControl && !ass.Obsolete);

			// if fewer than two plates have more than one control - return NaN lists
			if (plates.Count(plt => plt.Samples.Values.Count(smpl => SampleType.AllControlTypes.Contains(smpl.Type)) > 1) < 2)
			{
				assayCV = new List<double>();
				for (int i = 0; i < panelLength; i++)
				{
					assayCV.Add(double.NaN);
				}
				return interCV;
			}

			try
			{
				// Get all the replicates taken from the plates
				List<Sample> replicates = plates.SelectMany(plt => plt.Samples.Values).Where(smpl => SampleType.AllControlTypes.Contains(smpl.Type)).ToList();
				// Control samples must come from at least two distinct Plate values. Otherwise the
				// throw sends control to the NaN fallback.
				if (replicates.Select(smpl => smpl.Plate).Distinct().Count() < 2)
					throw new Exception("At least two plates required for Inter CV calculation");
				interCV = InterCV(replicates);
				// Reads back the InterCV values that InterCV stored on the first replicate's data
				// points.
				assayCV = replicates[0].Datapoints.Values.Where(dp => !dp.Assay.InternalControl && !dp.Assay.Obsolete).Select(dp => dp.InterCV).ToList();
			}
			catch
			{
				assayCV = new List<double>();
				for (int i = 0; i < panelLength; i++)
				{
					assayCV.Add(double.NaN);
				}
				interCV = double.NaN;
			}
			return interCV;
		}

		// Calculate the CV from a list of values
		public static double CV(double[] replicates)
		{
			// Percent CV = 100 × sample SD / mean: 9, 10 and 11 give SD 1, mean 10 and CV 10.
			// Fewer than two values give NaN because StdDev returns NaN.
			double sd = StdDev(replicates);
			if (!double.IsNaN(sd))
			{
				double stddev = sd;
				double repsAverage = replicates.Average();

				return 100.0 * stddev / repsAverage;
			}
			return double.NaN;
		}

		// Done for a pool of samples type
		// Use for intra-sample CV
		public static double IntraCV(List<Sample> samples)
		{
			if (samples.Count == 0)
				return double.NaN;

			try
			{
				// Assays come from the first sample's panel, excluding internal controls and
				// obsolete assays.
				List<Assay> assays = samples[0].Panel.Assays.Where(ass => !ass.InternalControl && !ass.Obsolete).ToList();

				List<double> cvs = new List<double>();

				foreach (Assay assay in assays)
				{
					try
					{
						// Get CV for each triplicate assay and store it at each point
						double cv = AssayCV(samples, assay);
						// The CV, NaN included, is written to every sample's data point for this
						// assay. If anything in this block throws, the assay is skipped silently.
						samples.Select(rep => rep.DataPointForAssay(assay)).ToList().ForEach(dp => dp.IntraCV = cv);

						// Get CV for each triplicate assay and store it
						if (!double.IsNaN(cv))
							cvs.Add(cv);
					}
					catch
					{
					}
				}

				// Returns the mean of the non-NaN assay CVs, or NaN if there were none.
				if (cvs.Count > 0)
					return cvs.Average();
			}
			catch
			{
			}

			return double.NaN;
		}

		// Done for a pool of samples type
		// Use for inter-sample or inter-plate CV
		public static double InterCV(List<Sample> samples)
		{
			if (samples.Count == 0)
				return double.NaN;

			try
			{
				List<Assay> assays = samples[0].Panel.Assays.Where(ass => !ass.InternalControl && !ass.Obsolete).ToList();

				List<double> cvs = new List<double>();

				foreach (Assay assay in assays)
				{
					try
					{
						List<double> sampleCVs = new List<double>();
						double cv = double.NaN;

						// get all CVs
						foreach (ISampleType sampleType in samples.Select(smpl => smpl.Type).Distinct())
						{
							cv = AssayCV(samples.Where(smpl => smpl.Type == sampleType).ToList(), assay);
							if (!double.IsNaN(cv))
								sampleCVs.Add(cv);
						}

						// average CVs if at least one of the assay is not NaN
						if (sampleCVs.Count > 0)
							cv = sampleCVs.Average();

						// apply the assay value itself to all the datapoint instances
						samples.Select(rep => rep.DataPointForAssay(assay)).ToList().ForEach(dp => dp.InterCV = cv);

						// Get CV for each triplicate assay and store it
						if (!double.IsNaN(cv))
							cvs.Add(cv);
					}
					catch
					{
					}
				}

				if (cvs.Count > 0)
					return cvs.Average();
			}
			catch
			{
			}

			return double.NaN;
		}

		/// <summary>
		/// Returns the mean assay CV. assayCV gets one entry per assay in panel order, with NaN for
		/// assays whose calculation threw. With no samples, the plate's panel sets the count of NaN
		/// entries.
		/// </summary>
		public static double SampleCV(List<Sample> samples, Plate plate, out List<double> assayCV)
		{
			assayCV = new List<double>();
			if (samples.Count == 0)
			{
				foreach (Assay assay in plate.Panel.Assays.Where(ass => !ass.InternalControl && !ass.Obsolete))
				{
					assayCV.Add(double.NaN);
				}
				return double.NaN;
			}

			try
			{
				List<Assay> assays = samples[0].Panel.Assays.Where(ass => !ass.InternalControl && !ass.Obsolete).ToList();

				List<double> cvs = new List<double>();
				foreach (Assay assay in assays)
				{
					try
					{
						// Get CV for each triplicate assay and store it
						double cv = AssayCV(samples, assay);
						if (!double.IsNaN(cv))
							cvs.Add(cv);
						assayCV.Add(cv);
					}
					catch
					{
						assayCV.Add(double.NaN);
					}
				}

				if (cvs.Count > 0)
					return cvs.Average();
			}
			catch
			{
			}

			return double.NaN;
		}

		/// <summary>
		/// Counts per-assay intra CVs in the buckets &lt;5, 5–10, 10–15, ≥15 and NaN. Comparisons
		/// with NaN are false, so NaN lands only in the last bucket: [3, 7, NaN] gives [1, 1, 0, 0,
		/// 1].
		/// </summary>
		public static List<int> IntraCVDistribution(List<double> assayCV)
		{
			return new List<int>()
			{
				assayCV.Count(d => d < 5),
				assayCV.Count(d => 5 <= d && d < 10),
				assayCV.Count(d => 10 <= d && d < 15),
				assayCV.Count(d => d >= 15),
				assayCV.Count(d => double.IsNaN(d)),
			};
		}

		/// <summary>
		/// Same bucketing as IntraCVDistribution, with thresholds 10, 20 and 30.
		/// </summary>
		public static List<int> InterCVDistribution(List<double> assayCV)
		{
			return new List<int>()
			{
				assayCV.Count(d => d < 10),
				assayCV.Count(d => 10 <= d && d < 20),
				assayCV.Count(d => 20 <= d && d < 30),
				assayCV.Count(d => d >= 30),
				assayCV.Count(d => double.IsNaN(d)),
			};
		}

		/// <summary>
		/// Picks the values by panel type. Target48, Flex, FlexFootprint, and Focus with a non-zero
		/// ParameterA use QuantifiedValue, limited to [LQL(), ULOQ] when excludeDataOutsideLOQ is
		/// set and otherwise to non-NaN values. Target96 uses LinearNPXValue where NPX is at least
		/// MaxLOD, or MaxLOD is NaN. Other panels use LinearNPXValue where NPX is at least the
		/// plate's LOD for the assay's ShortName.
		/// </summary>
		public static double AssayCV(List<Sample> samples, Assay assay, bool excludeDataOutsideLOQ = true)
		{
			List<DataPoint> dataPoints;
			double[] arr;

			// For Linear and Focus panels we need to use the CS methodology
			if (assay.Panel.PanelType == PanelType.Target48 || assay.Panel.PanelType == PanelType.Flex || assay.Panel.PanelType == PanelType.FlexFootprint || (assay.Panel.PanelType == PanelType.Focus && assay.ParameterA != 0))
			{
				// Select the datapoints, where samples are not failed or flagged
				dataPoints =
				samples.Where(smpl =>
					!smpl.Failed &&
					!smpl.Flagged).Select(rep => rep.DataPointForAssay(assay)).ToList();

				// CVs must be calculated from LOQ/NPX datapoints
				// Need to exclude DPs out of these ranges
				arr = excludeDataOutsideLOQ ?
					dataPoints.Where(dp =>
					!dp.Failed &&
					dp.NpxValue <= dp.Assay.ULOQ &&
					dp.NpxValue >= dp.LQL()).Select(dp => dp.QuantifiedValue).ToArray()
					:
					dataPoints.Where(dp =>
					!dp.Failed && !Double.IsNaN(dp.QuantifiedValue)).Select(dp => dp.QuantifiedValue).ToArray();
			}
			else if (assay.Panel.PanelType == PanelType.Target96)
			{
				// Select the datapoints, where samples are not failed or flagged
				dataPoints =
				samples.Where(smpl =>
					!smpl.Failed &&
					!smpl.Flagged).Select(rep => rep.DataPointForAssay(assay)).Where(dp =>
					!dp.Failed &&
					(dp.NpxValue >= dp.Assay.MaxLOD || Double.IsNaN(dp.Assay.MaxLOD))).ToList();//forced to use linear npx for target96, bug fix 

				// CVs must be calculated from Linear data
				arr = dataPoints.Select(dp => dp.LinearNPXValue).ToArray();
			}
			else // Reveal and other panels
			{
				// Select data points where samples are not failed or flagged
				dataPoints = 
					samples.Where(smpl => 
						!smpl.Failed && 
						!smpl.Flagged).Select(rep => rep.DataPointForAssay(assay)).Where(dp => 
						!dp.Failed &&
						dp.NpxValue >= dp.Plate.LOD[assay.ShortName]).ToList();

				// Select lin npx values for CV
				arr = dataPoints.Select(dp => dp.LinearNPXValue).ToArray();
			}

			// Fewer than two selected values give NaN.
			return CV(arr);
		}
		#endregion

		#region Mean, SD, Anova, Tukey
		/// <summary>
		/// -999 acts as a missing-value marker and is left out of the mean: [2, -999, 4] gives 3.
		/// NaN is returned when no value exceeds -999.
		/// </summary>
		public static double Mean(double[] list)
		{
			if (!list.Any(val => val > -999))
				return double.NaN;

			return list.Where(val => val != -999).Average();
		}

		/// <summary>
		/// Sample standard deviation with n - 1 in the divisor, after dropping -999 entries: [9,
		/// 10, 11] gives sqrt(2 / 2) = 1.
		/// </summary>
		public static double StdDev(double[] list)
		{
			var filteredList = list.Where(val => val != -999);
			if (filteredList.Count() < 2)
				return double.NaN;

			double avg = filteredList.Average();
			return Math.Sqrt(filteredList.Sum(val => Math.Pow(val - avg, 2.0)) / (filteredList.Count() - 1));
		}

		/// <summary>
		/// Returns the ANOVA p-value, the upper-tail F probability. It returns 0.0 when Fstat
		/// reports no degrees of freedom because there are no groups or a group is empty.
		/// </summary>
		public static double Anova(List<List<double>> data)
		{
			int[] df;
			double fstat = Fstat(data, out df);
			if (df == null)
				return 0.0;
			return QF(df[0], df[1], fstat);
		}

		/// <summary>
		/// One-way ANOVA F. For groups {1, 3} and {5, 7}, the means are 2 and 6 and the grand mean
		/// is 4. Between-groups sum of squares is 16 with df 1, residual is 4 with df 2, so F = 16
		/// / 2 = 8. df is returned as (k - 1, N - k).
		/// </summary>
		public static double Fstat(List<List<double>> data, out int[] df)
		{
			int k = data.Count;
			if (k == 0)
			{
				df = null;
				return 0.0;
			}

			int[] sizes = new int[k];
			int i, j;
			int N = 0;
			for (i = 0; i < k; i++)
			{
				sizes[i] = data[i].Count;
				N += data[i].Count;

				// Empty list - cannot perform anova
				if (data[i].Count == 0)
				{
					df = null;
					return 0.0;
				}
			}

			double[] means = new double[k];
			double mean = 0.0;
			for (i = 0; i < k; i++)
			{
				for (j = 0; j < data[i].Count; j++)
				{
					means[i] += data[i][j];
					mean += data[i][j];
				}
				means[i] /= sizes[i];
			}
			mean /= N;

			double ssab = 0.0;
			for (i = 0; i < k; i++)
			{
				ssab += sizes[i] * (means[i] - mean) * (means[i] - mean);
			}
			// A single group gives 0 / 0, so msab and F are NaN.
			double msab = ssab / (k - 1);

			double ssr = 0.0;
			for (i = 0; i < k; i++)
			{
				for (j = 0; j < data[i].Count; j++)
				{
					ssr += (data[i][j] - means[i]) * (data[i][j] - means[i]);
				}
			}

			/* Work around for the 96*96 when the SSError is ultra small and causing min/max NaN and ultra low ICC values */
			ssr = Math.Max(ssr, 0.00001);

			// When every group holds one value, N - k is 0 and msr becomes positive infinity.
			// Because ssr is clamped above zero, it is never 0 / 0.
			double msr = ssr / (N - k);

			// Calc f-stat
			df = new int[2];
			df[0] = k - 1;
			df[1] = N - k;

			return msab / msr;
		}

		/// <summary>
		/// Series approximation of ln Γ(z). For z &lt; 0.5 it applies the reflection formula
		/// Γ(z)Γ(1 - z) = π / sin(πz), and HALF_LOG_2_PI is ln(2π) / 2.
		/// </summary>
		public static double LogGamma(double z)
		{
			double[] p = new double[]
			{
			1.000000000190015,
			76.18009172947146,
			-86.50532032941678,
			24.01409824083091,
			-1.231739572450155,
			0.001208650973866179,
			-0.000005395239384953
			};
			double HALF_LOG_2_PI = 0.91893853320467280;
			double x, tmp, ser;
			if (z < 0.5)
			{
				return Math.Log(Math.PI / Math.Sin(Math.PI * z)) - LogGamma(1.0 - z);
			}
			else
			{
				x = z - 1.0;
				tmp = x + 5.5;
				ser = p[0];
				for (int i = 1; i < p.Length; i++)
				{
					ser += p[i] / (x + i);
				}
				return HALF_LOG_2_PI + Math.Log(ser) - tmp + Math.Log(tmp) * (x + 0.5);
			}
		}

		/// <summary>
		/// Regularised incomplete beta I_x(a, b). Above x = (a + 1) / (a + b + 2) it uses I_x(a, b)
		/// = 1 - I_{1 - x}(b, a) so the continued fraction converges. At x = 0 or 1 the prefactor
		/// is zero, giving 0 or 1.
		/// </summary>
		public static double BetaInc(double a, double b, double x)
		{
			double gmpro;
			if (x == 0 || x == 1)
			{
				gmpro = 0.0;
			}
			else
			{
				gmpro = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x));
			}

			if (x < (a + 1) / (a + b + 2))
			{
				double tmp = BetaIncCf(a, b, x);
				if (!double.IsNaN(tmp))
					return gmpro * tmp / a;
				else
					return double.NaN;
			}
			else
			{
				double tmp = BetaIncCf(b, a, 1 - x);
				if (!double.IsNaN(tmp))
					return 1 - gmpro * tmp / b;
				else
					return double.NaN;
			}
		}

		/// <summary>
		/// Evaluates the incomplete-beta continued fraction with two alternating terms per step.
		/// fpmin keeps c and d from reaching zero before they are inverted. The loop stops when a
		/// step changes h by less than eps, and NaN is returned after 100 steps without
		/// convergence.
		/// </summary>
		public static double BetaIncCf(double a, double b, double x)
		{
			int maxit = 100;
			double eps = 3e-7;
			double fpmin = 1e-30;
			int i;
			int m2;
			double aa, del, qab, qam, qap;
			qab = a + b;
			qap = a + 1;
			qam = a - 1;
			double c = 1.0;
			double d = 1 - qab * x / qap;
			if (Math.Abs(d) < fpmin)
			{
				d = fpmin;
			}
			d = 1.0 / d;
			double h = d;
			for (m2 = 1; m2 <= maxit; m2++)
			{
				i = 2 * m2;
				aa = m2 * (b - m2) * x / ((qam + i) * (a + i));
				d = 1.0 + aa * d;
				if (Math.Abs(d) < fpmin)
				{
					d = fpmin;
				}
				c = 1.0 + aa / c;
				if (Math.Abs(c) < fpmin)
				{
					c = fpmin;
				}
				d = 1.0 / d;
				h *= d * c;
				aa = -(a + m2) * (qab + m2) * x / ((a + i) * (qap + i));
				d = 1.0 + aa * d;
				if (Math.Abs(d) < fpmin)
				{
					d = fpmin;
				}
				c = 1.0 + aa / c;
				if (Math.Abs(c) < fpmin)
				{
					c = fpmin;
				}
				d = 1.0 / d;
				del = d * c;
				h *= del;
				if (Math.Abs(del - 1.0) < eps)
				{
					break;
				}
			}
			if (m2 > maxit)
			{
				return double.NaN;
			}
			return h;
		}

		public static double PF(double a, double b, double x)
		{
			// F-distribution CDF with a and b degrees of freedom at x, computed as I_{ax / (ax +
			// b)}(a / 2, b / 2).
			double tmp = a * x / (a * x + b);
			return BetaInc(a / 2.0, b / 2.0, tmp);
		}

		/// <summary>
		/// Upper tail 1 - CDF, used as the p-value. F = 8 with df (1, 2) gives about 0.106.
		/// </summary>
		public static double QF(double a, double b, double x)
		{
			double tmp = PF(a, b, x);
			if (!double.IsNaN(tmp))
				return 1 - tmp;
			else
				return double.NaN;
		}
		#endregion
	}
}
