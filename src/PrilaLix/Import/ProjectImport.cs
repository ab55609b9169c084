using System.Data;
using Newtonsoft.Json;
using OfficeOpenXml;
using System.Text.RegularExpressions;


namespace PrilaLix.Import
{
	public class IFCMapping
	{
		public Guid GUID { get; set; } = Guid.NewGuid();

		public string Name { get; set; }

		public string IFCType { get; set; }

		public string IFCPrefix { get; set; }	// so 5H-1 becomes Inlet 5H-1 and <prefix>_1

		public string Description { get; set; }

		public string MappingType { get; set; }

		public PanelType PanelType { get; set; }

		public List<IFCMappingPlate> SourcePlates { get; set; }

		public class IFCMappingPlate
		{
			// like A1..H12
			public List<string> WellNames { get; set; }

			// from this inlet
			public List<int> IFCInlets { get; set; }

			// goes to destination plate, source happens to be a 96 well plate!
			public List<int> Wells { get; set; }

			// to get inlet order to be 
			// 5H-1	5H-3
			// 5H-2	5H-4
			// and be something like

			// set A4..H6 to 5H-1
			// set A10..H12 to 5H-2
			// set A1..H3 to 5H-3
			// set A7..H9 to 5H-4
			//
			// what A4 will mean
			// plate in column 1 (between 1H-1 and H5-1), at the top, indentifier 5H-1, move to row 4, in 
			// destination plate (not shown)
			public List<int> IFCInletChipOrder { get; set; }
		}
	}

	public class SamplePlateManifestFile
	{
		public string Filename { get; set; }
		public List<SamplePlateManifest> PlateDefinitions { get; set; } = new List<SamplePlateManifest>();

		public int WellColumnIndex { get; set; } = -1;
		public int PlateIDColumnIndex { get; set; } = -1;
		public int SampleIDColumnIndex { get; set; } = -1;
		public int IFCBarcodeColumnIndex { get; set; } = -1;
		public int SampleConcColumnIndex { get; set; } = -1;
		public int SampleTypeAliasColumnIndex { get; set; } = -1;
		public List<string>? CustomAnnotations { get; set; } = new List<string>();
		public List<int>? CustomAnnotationColumnIndecies { get; set; } = new List<int>();
	}

	public static class ProjectImport
	{
		/// <summary>
		/// Read an Excel file and places its contents into any IEnumerable object
		/// </summary>
		/// <typeparam name="T">The return IEnumerable type</typeparam>
		/// <param name="path">Path to the file</param>
		/// <param name="hasHeader">Does the file have a header that needs to accompany the returned object?</param>
		/// <returns>The generated IEnumerable</returns>
		public static T ReadFromExcel<T>(string path, bool hasHeader = true)
		{
			FileStream fileStream;

			using (var package = new ExcelPackage())
			{
				using (fileStream = File.OpenRead(path))
					package.Load(fileStream);

				var worksheets = package.Workbook.Worksheets[0];

				var dt = new DataTable(); // generated DataTable, what we will convert to an IEnumerable<T>

				// Header cells with no text add no column. Row cells are then written by sheet
				// column number, which assumes the header has no gaps.
				foreach (var firstRowCell in worksheets.Cells[1, 1, 1, worksheets.Dimension.End.Column])
				{
					if (!string.IsNullOrEmpty(firstRowCell.Text))
					{
						string columnName = $"Column {firstRowCell.Start.Column}";
						dt.Columns.Add(hasHeader ? firstRowCell.Text : columnName);
					}
				}

				// start with either first or second row (1 or 2)
				for (var rowNumber = hasHeader ? 2 : 1; rowNumber <= worksheets.Dimension.End.Row; rowNumber++)
				{
					// Only as many sheet columns are read as there are table columns, so data to
					// the right of the last header is ignored.
					var wsRow = worksheets.Cells[rowNumber, 1, rowNumber, dt.Columns.Count];
					DataRow row = dt.Rows.Add();

					foreach (var cell in wsRow)
					{
						row[cell.Start.Column - 1] = cell.Text;
					}
				}

				// The table round-trips through JSON to produce T. For a DataTable this also turns
				// every value into text.
				return (T)Convert.ChangeType(
					JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(dt)),
					typeof(T));
			}
		}

		/// <summary>
		/// Read a CSV file and places its contents into a DataTable
		/// </summary>
		/// <param name="path">Path to the file</param>
		/// <returns>The DataTable</returns>
		public static DataTable ReadFromCsv(string path)
		{
			string? firstLine = null;
			using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var streamReader = new StreamReader(fileStream))
					firstLine = streamReader.ReadLine() ?? string.Empty;

			// The format is chosen from the first line alone: a leading "File Format" selects the
			// BioMark reader, and anything else is read as a semicolon list.
			if (firstLine.StartsWith("File Format"))
				return ReadFromBiomarkCsv(path);
			else
				return ReadFromTargetRCsv(path);
		}

		private static DataTable ReadFromBiomarkCsv(string path)
		{
			DataTable dataTable = new DataTable();
			using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (var streamReader = new StreamReader(fileStream))
				{
					// first look for header information
					string? line;
					string? plateID = null;
					string? plateID2 = null;
					string? fileFormat = null;
					char fileSeperator = ',';
					if ((line = streamReader.ReadLine()) != null)
					{
						if (!line.StartsWith("File Format"))
						{
							throw new FileLoadException("Unexpected file contents, file format not defined first column first row: ", path);
						}

						// The separator is whatever character directly follows "File Format" on
						// the first line. This lets the same reader handle comma or other
						// delimiters.
						fileSeperator = line["File Format".Length];

						var parameters = line.SplitCSV(fileSeperator);
						if (parameters == null && parameters.Length < 2)
						{
							throw new FileLoadException("Unexpected file contents, file format not defined first column first row: ", path);
						}

						fileFormat = parameters[1];
						if (fileFormat.ToUpper() != "BioMark Sample Format V1.1".ToUpper() &&
						    fileFormat.ToUpper() != "BioMark Sample Format V2.1".ToUpper() &&
						    fileFormat.ToUpper() != "BioMark Sample Format V1.0".ToUpper()	)
						{
							throw new FileLoadException("File format must be BioMark Sample Format V1.0, V1.1 or V2.1", path);
						}
					}

					bool isDataSection = false;
					while ((line = streamReader.ReadLine())	!= null)
					{
						if (!string.IsNullOrWhiteSpace(line))
						{
							var columns = line.SplitCSV(fileSeperator);

							if (columns == null && columns.Length < 1)
								continue;

							// "Plate #2" marks the second plate of a V2.1 file. Rows after it take
							// the second sample plate name. In other formats reading stops at this
							// line.
							if (isDataSection && columns[0].ToUpper() == "Plate #2".ToUpper())
							{
								if (fileFormat.ToUpper() != "BioMark Sample Format V2.1".ToUpper())
									break;
								plateID = plateID2;
								continue;
							}

							if (!isDataSection)
							{
								if (columns[0].ToUpper() == "SAMPLE PLATE NAME")
								{
									plateID = columns[1];
									// Only V2.1 carries a second plate name, in the third column
									// of the Sample Plate Name row.
									if (fileFormat.ToUpper() == "BioMark Sample Format V2.1".ToUpper())
									{
										if (columns.Length > 2)
										{
											plateID2 = columns[2];
										}
									}
								}
								else if (columns[0].ToUpper() == "PLATE TYPE")
								{
									if (columns[1].ToUpper() != "SBS96")
									{
										throw new FileLoadException("Expecting Plate Type SBS96");
									}
								}
								else if (columns[0].ToUpper() == "WELL LOCATION")
								{
									// ids are in the header here!
									if (string.IsNullOrWhiteSpace(plateID))
									{
										throw new FileLoadException("Sample Plate Name not defined", path);
									}

									// enter into a new section
									isDataSection = true;

									// Blank header cells add no column. The data loop copies by
									// position, so a blank header cell before the last named
									// column shifts the following values.
									for (int i = 0; i < columns.Length; i++)
									{
										if (!string.IsNullOrWhiteSpace(columns[i]))
										{
											if (columns[i].ToUpper() == "WELL LOCATION")
											{
												dataTable.Columns.Add("WellID", typeof(string));
											}
											else if(columns[i].ToUpper() == "SAMPLE NAME")
											{
												dataTable.Columns.Add("SampleID", typeof(string));
											}
											else
											{
												dataTable.Columns.Add(columns[i], typeof(string));
											}
										}
									}

									// PlateID is always the last column. The data loop stops one
									// short of the end so that row values never overwrite it.
									dataTable.Columns.Add("PlateID", typeof(string));
								}
							}
							else
							{
								// Well ,	 Assay ,	 Sample  ,	 ROX ,	 Sample Concentration Value,	 Sample Concentration Unit
								if (columns[0].ToUpper() != "WELL LOCATION")
								{
									var row = dataTable.NewRow();
									row["PlateID"] = plateID;
									for (int i = 0; i < columns.Length; i++)
									{
										// Extra trailing values beyond the header are dropped.
										if (i < dataTable.Columns.Count - 1)
											row[i] = columns[i];
									}

									dataTable.Rows.Add(row);
								}
							}
						}
					}
				}
			}
			return dataTable;
		}

		private static DataTable ReadFromTargetRCsv(string path)
		{
			DataTable dataTable = new DataTable();
			using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (var streamReader = new StreamReader(fileStream))
				{
					Dictionary<string, string> Keys = new Dictionary<string, string>()
					{
						{"well_id", "WellID"}, {"sample_id", "SampleID"}, {"sample_type", "SampleTypeAlias"}
					};

					List<int> manifestColumns = new List<int>();

					var line = streamReader.ReadLine();
					if (line != null)
					{
						// get the indexes of the columns we care about
						string[] columns = line.Split(';', StringSplitOptions.None);
						for(int i=0; i<columns.Length; i++)
						{
							if (Keys.TryGetValue(columns[i].ToLower(), out string Column))
							{
								dataTable.Columns.Add(Column, typeof(string));
								manifestColumns.Add(i);
							}
						}

						// All three keyed columns must be present; the other columns are ignored.
						// Header names are matched in lower case.
						if (manifestColumns.Count < Keys.Count)
							throw new FileLoadException("Required manifest columns: " + string.Join(", ", Keys.Keys), path);

						dataTable.Columns.Add("PlateID", typeof(string));

						// now read the rest
						while ((line = streamReader.ReadLine()) != null)
						{
							if (string.IsNullOrWhiteSpace(line))
								continue;
							string[] dataColumns = line.Split(';', StringSplitOptions.None);

							var row = dataTable.NewRow();

							// The DataTable columns are in header order, the same order
							// manifestColumns was filled in, so position i in the table lines up
							// with the file column.
							for (int i = 0; i < manifestColumns.Count; i++)
								row[i] = dataColumns[manifestColumns[i]];
							// A semicolon file holds one plate, named after the file without its
							// extension.
							row[manifestColumns.Count] = Path.GetFileNameWithoutExtension(path);

							dataTable.Rows.Add(row);
						}
					}
				}
			}
			return dataTable;
		}

		public static void ImportSampleAnnotations(this Project proj, SamplePlateManifestFile manifestFile)
		{
			if (manifestFile.SampleIDColumnIndex < 0)
				throw new Exception("No SampleID defined in input data");
			if (manifestFile.PlateIDColumnIndex < 0)
				throw new Exception("No PlateID defined in input data");

			// can't overwrite a sample plate manifest, the manifest must match exactly.
			foreach (var plateDef in manifestFile.PlateDefinitions)
			{
				// find the plate in question
				var proj_plateDef = proj.SamplePlateManifests.FirstOrDefault(x => x.PlateID == plateDef.PlateID);
				if (proj_plateDef != null)
				{
					// the sample ids must be the same
					// sample ids are strings ordered by their well index as is the SampleDefinitions order
					string sampleIDString = string.Join("|", proj_plateDef.SampleDefinitions.OrderBy(x => x.WellIndex).Select(x => x.SampleID).ToList());
					string importSampleIDString = string.Join("|", plateDef.SampleDefinitions.OrderBy(x => x.WellIndex).Select(x => x.SampleID).ToList());

					if (sampleIDString != importSampleIDString)
						throw new Exception($"The plate {plateDef.PlateID} manifest already exists in the study with different Sample IDs. You must remove the current manifest before importing.");
				}
			}

			// Now that we know everything matches up, replace the well locations, custom annotations and new annotations
			foreach (var plateDef in manifestFile.PlateDefinitions)
			{
				// find the plate in question
				var proj_plateDef = proj.SamplePlateManifests.FirstOrDefault(x => x.PlateID == plateDef.PlateID);
				if (proj_plateDef != null)
				{
					string proj_str = string.Join("|", proj_plateDef.SampleDefinitions.OrderBy(x => x.WellIndex).Select(x => x.SampleID).ToList());
					string plateDef_str = string.Join("|", plateDef.SampleDefinitions.OrderBy(x => x.WellIndex).Select(x => x.SampleID).ToList());

					// This repeats the first pass's comparison, so in practice the replace branch
					// is always taken here.
					if (proj_str == plateDef_str)
					{
						// Custom annotations and sample definitions are replaced wholesale by the
						// imported plate's lists, not merged with the existing ones.
						proj_plateDef.CustomAnnotations.Clear();
						proj_plateDef.CustomAnnotations.AddRange(plateDef.CustomAnnotations);
						proj_plateDef.SampleDefinitions.Clear();
						proj_plateDef.SampleDefinitions.AddRange(plateDef.SampleDefinitions);
					}
				}
				else
				{
					// A plate new to the project is added as the same object that the manifest
					// file holds.
					proj.SamplePlateManifests.Add(plateDef);
				}
			}
		}

		private static void ErrorCheckSampleManifestFile(SamplePlateManifestFile manifest)
		{
			foreach(var plateDef in manifest.PlateDefinitions) {
				// no duplicate wells
				if (plateDef.SampleDefinitions
					.GroupBy(s => s.Well)
					.Where(g => g.Count() > 1)
					.Select(g => g.Key)
					.Any())
				{
					throw new Exception($"{plateDef.PlateID} contains duplicate well associations");
				}

				// sample should be a warning
				if (plateDef.SampleDefinitions
					.GroupBy(s => s.SampleID)
					.Where(g => g.Count() > 1)
					.Select(g => g.Key)
					.Any())
				{
					plateDef.ImportWarnings.Add($"{plateDef.PlateID} contains duplicate Sample IDs");
				}
			}
		}

		public static SamplePlateManifestFile ReadSampleManifestFile(string filename, DataTable dt)
		{
			if (dt.Columns.Count == 0)
				throw new Exception("No columns defined in input data");

			if (dt.Columns.Count == 1 )
				throw new Exception("No annotation data columns in input data");

			SamplePlateManifestFile manifest = new SamplePlateManifestFile()
			{
				Filename = filename
			};
			for (int j = 0; j < dt.Columns.Count; j++)
			{
				if (dt.Columns[j].ColumnName == "SampleID")
				{
					manifest.SampleIDColumnIndex = j;
				}
				else if (dt.Columns[j].ColumnName == "PlateID")
				{
					manifest.PlateIDColumnIndex = j;
				}
				else if (dt.Columns[j].ColumnName == "WellID")
				{
					manifest.WellColumnIndex = j;
				}
				else if (dt.Columns[j].ColumnName == "IFCBarcode")
				{
					manifest.IFCBarcodeColumnIndex = j;
				}
				else if (dt.Columns[j].ColumnName == "SampleTypeAlias")
				{
					manifest.SampleTypeAliasColumnIndex = j;
				}
				else if (!string.IsNullOrWhiteSpace(dt.Columns[j].ColumnName))
				{
					manifest.CustomAnnotations.Add(dt.Columns[j].ColumnName);
					manifest.CustomAnnotationColumnIndecies.Add(j);
				}
			}

			SamplePlateManifest? currentPlateManifest = null;
			
			if (manifest.PlateIDColumnIndex < 0)
				throw new Exception("No PlateID column found in import file");

			for (int i = 0; i < dt.Rows.Count; i++)
			{
				// Rows whose first column is blank are skipped, whatever that column holds.
				if (string.IsNullOrWhiteSpace(dt.Rows[i].ItemArray[0].ToString()))
					continue;
				
				if (manifest.PlateIDColumnIndex >= 0)
				{
					// without this we can't get either plates or well locations
					var plateID = dt.Rows[i][manifest.PlateIDColumnIndex].ToString();
					// Rows with no plate ID are skipped. Rows for a plate already seen are
					// appended to that plate, even when they are not next to each other.
					if (string.IsNullOrWhiteSpace(plateID))
						continue; 		// no plate id
					else
						currentPlateManifest = manifest.PlateDefinitions.FirstOrDefault(x => x.PlateID == plateID);

					if (currentPlateManifest == null)
					{
						currentPlateManifest = new SamplePlateManifest()
						{
							PlateID = plateID
						};

						// Each plate starts with the file's full list of custom annotation names.
						currentPlateManifest.CustomAnnotations.AddRange(manifest.CustomAnnotations);

						manifest.PlateDefinitions.Add(currentPlateManifest);
					}
				}

				SampleManifestAnnotation sampleManifestAnnotation = new SampleManifestAnnotation();
				currentPlateManifest.SampleDefinitions.Add(sampleManifestAnnotation);

				if (manifest.WellColumnIndex >= 0)
				{
					string well = dt.Rows[i][manifest.WellColumnIndex].ToString();
					// variable number of letters, a-h as a control, then a number
					Match m = Regex.Match(well, @"([abcdefghABCDEFGH]?)(\d+)");
					if (m.Success && m.Groups[1].Length > 0 && m.Groups[2].Success)
					{
						sampleManifestAnnotation.Well = m.Groups[0].ToString().ToUpper();
						// The row letter maps to a 1-based row: A gives 1, H gives 8. A well
						// without a row letter is not parsed.
						sampleManifestAnnotation.WellRow = m.Groups[1].ToString().ToUpper()[0] - 'A' + 1;
						sampleManifestAnnotation.WellColumn = Convert.ToInt32(m.Groups[2].ToString());
					}
				}

				// add the sample ID here
				if (manifest.SampleIDColumnIndex >= 0)
				{
					sampleManifestAnnotation.SampleID = dt.Rows[i][manifest.SampleIDColumnIndex].ToString();
				}

				if (manifest.SampleTypeAliasColumnIndex >= 0)
				{
					sampleManifestAnnotation.SampleTypeAlias = dt.Rows[i][manifest.SampleTypeAliasColumnIndex].ToString();
				}


				// add the custom annotations here
				for (int j = 0; j < manifest.CustomAnnotationColumnIndecies.Count; j++)
				{
					sampleManifestAnnotation.CustomAnnotations[manifest.CustomAnnotations[j]] = dt.Rows[i][manifest.CustomAnnotationColumnIndecies[j]].ToString();
				}
			}

			foreach (var plateDef in manifest.PlateDefinitions)
			{
				int cols = 12;
				// Max throws on a plate with no sample definitions. Rows without a parseable well
				// keep a column of 0, so they do not raise the maximum.
				int maxCols = plateDef.SampleDefinitions.Max(x => x.WellColumn);
				int maxRows = plateDef.SampleDefinitions.Max(x => x.WellRow);

				// The column count is inferred from the highest column seen on the plate: above 12
				// means 24, above 6 means 12, otherwise 6. A plate that only uses low columns
				// therefore gets a narrower layout and different well indexes.
				if (maxCols > 12)
					cols = 24;
				else if (maxCols > 6)
					cols = 12;
				else
					cols = 6;

				// create the well index (row by row, starting at A1)
				foreach (var sampleDef in plateDef.SampleDefinitions.Where(x => !string.IsNullOrWhiteSpace(x.Well)))
				{
					// Wells are numbered row by row from 1. For example, C5 on a 12-column plate
					// gives (3-1)*12+5 = 29, and on a 24-column plate the same well gives 53.
					sampleDef.WellIndex = (sampleDef.WellRow - 1) * cols + sampleDef.WellColumn;
				}
			}

			ErrorCheckSampleManifestFile(manifest);

			return manifest;
		}



		public static SamplePlateManifestFile ImportSampleManifestFile(string filePath)
		{
			// The extension is matched case-insensitively; only .xlsx and .csv are accepted.
			if (Path.GetExtension(filePath.ToUpper()) == ".XLSX")
			{
				DataTable dt = ReadFromExcel<DataTable>(filePath);

				return ReadSampleManifestFile(filePath, dt);
			}
			else if (Path.GetExtension(filePath.ToUpper()) == ".CSV")
			{
				DataTable dt = ReadFromCsv(filePath);
				return ReadSampleManifestFile(filePath, dt);
			}
			else
			{
				throw new ArgumentException("Unrecognized file extention for sample plate manifest " + Path.GetExtension(filePath));
			}
		}
	}
}
