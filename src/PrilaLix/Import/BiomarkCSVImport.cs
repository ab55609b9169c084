/*
 * Reads a delimited text export of a chip run into memory: run-level settings, the samples and
 * detectors placed on the chip, and per-chamber results grouped by probe type. ParseCSVFile walks
 * the file one line at a time. When it recognises a section title in the first cell, it hands the
 * same StreamReader to a reader method, which consumes that section's rows and returns at the row
 * that ends it, and the outer loop then resumes. The Chip Run Info row must come first, because
 * later sections read the run settings it stores. Samples, Detectors and ProbeTypeChamberData are
 * shared by all readers: a later section finds the objects an earlier one created and fills more
 * of their fields, so a probe's cycle tables need its chambers to exist already. Optional plate
 * mappings tie each inlet to a source plate position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.IO;
using Newtonsoft.Json;
using System.Globalization;

namespace PrilaLix.Import
{
    /// <summary>
    /// Holds everything one parse produces; the lists and the dictionary are never cleared, so
    /// parsing a second file with the same instance adds to the first file's results.
    /// </summary>
    public class BiomarkCSVImport
    {
        #region Fields

        /// <summary>
        /// Null until the Chip Run Info row is read; ParseCSVFile throws on any other section seen
        /// before that, and a repeated Chip Run Info row replaces the whole object.
        /// </summary>
        public BiomarkIFCInfo IFCInfo;

        /// <summary>
        /// Detectors found so far; readers look them up by IFCInlet, by Index or by IFCInletIndex
        /// depending on the section, so those values must stay stable once an item is added.
        /// </summary>
        public List<DetectorData> Detectors = new List<DetectorData>();
        /// <summary>
        /// Samples found so far, looked up by IFCInlet in the experiment table and by Index in the
        /// heatmap tables.
        /// </summary>
        public List<SampleData> Samples = new List<SampleData>();

        /// <summary>
        /// Keyed by probe name, such as the name captured from a "&lt;probe&gt; Ct" title; each
        /// list holds at most one ChamberData per sample, detector and probe, matched by object
        /// reference.
        /// </summary>
        public Dictionary<string, List<ChamberData>> ProbeTypeChamberData = new Dictionary<string, List<ChamberData>>();

        #endregion

        #region CSV Export file Parsing

        /// <summary>
        /// Run-level settings: the positional fields come from ReadChipInfoLine, and the
        /// application, export and method fields come from single header rows that follow it.
        /// </summary>
        public class BiomarkIFCInfo
        {
            public string Filename { get; set; }
            public string IFCBarcode { get; set; }
            public string IFCFormat { get; set; }
            public string Protocol { get; set; }
            public string ReferenceDye { get; set; }
            /// <summary>
            /// The four plate lists start empty and are replaced wholesale when the matching
            /// optional cell is present, while ProbeTypes stays null until ReadChipInfoLine sets
            /// it.
            /// </summary>
            public List<string> SamplePlateNames { get; set; } = new List<string>();
            public List<string> SamplePlateBarcodes { get; set; } = new List<string>();
            public List<string> ReagentPlateNames { get; set; } = new List<string>();
            public List<string> ReagentPlateBarcodes { get; set; } = new List<string>();
            public List<string> ProbeTypes { get; set; }
            public DateTime RunDateTime { get; set; }
            public TimeSpan RunDuration { get; set; }
            public string InstrumentID { get; set; }
            public string ApplicationVersion { get; set; }
            public string ApplicationBuild { get; set; }
            public string ExportType { get; set; }
            /// <summary>
            /// ParseCSVFile passes NaN as GetDouble's fallback for this value.
            /// </summary>
            public double QualityThreshold { get; set; }
            public string BaselineCorrectionMethod { get; set; }
            public string CtThresholdMethod { get; set; }
        }

        /// <summary>
        /// A sample placed on the chip; IFCInlet is its inlet number, and the plate fields are
        /// copied from a plate mapping and keep their defaults when no mapping lists the inlet.
        /// </summary>
        public class SampleData
        {
            public string Name { get; set; }
            public string SampleType { get; set; }
            public string Concentration { get; set; }
            /// <summary>
            /// Position used by the heatmap readers to match the same sample across the Ct and
            /// Quality tables; the experiment-table reader sets it to the list count at creation.
            /// </summary>
            public int Index { get; set; }
            public int SourcePlateIndex { get; set; }
            public int SourcePlateWell { get; set; }
            public string SourcePlateWellName { get; set; }
            public int IFCInlet { get; set; }
            /// <summary>
            /// Position of IFCInlet in the mapping plate's IFCInlets list, which also indexes that
            /// plate's chip order, wells and well names; it stays 0 when no mapping is given.
            /// </summary>
            public int IFCInletIndex { get; set; }
            public int IFCChamberOrder { get; set; }
        }

        /// <summary>
        /// An assay placed on the chip, shaped like SampleData; ReadHeatmapSampleRows with a
        /// mapping finds detectors by IFCInletIndex, so there those values must run 0, 1, 2 and on
        /// without gaps for every detector to be found.
        /// </summary>
        public class DetectorData
        {
            public string Name { get; set; }
            public string DetectorType { get; set; }
            public int Index { get; set; }
            public int SourcePlateIndex { get; set; }
            public int SourcePlateWell { get; set; }
            public string SourcePlateWellName { get; set; }
            public int IFCInlet { get; set; }
            public int IFCInletIndex { get; set; }
            public int IFCChamberOrder { get; set; }
        }

        /// <summary>
        /// Results for one chamber, one sample crossed with one detector under one probe; the Ct
        /// fields come from the Experiment Information or heatmap tables and the two lists from the
        /// cycle tables, each keeping its default until that section is read.
        /// </summary>
        public class ChamberData
        {
            public string ChamberID { get; set; }
            public string Probe { get; set; }
            public SampleData Sample { get; set; }
            public DetectorData Detector { get; set; }
            public double CtValue { get; set; }
            public double CtQuality { get; set; }
            public string CtCall { get; set; }
            public double CtThreshold { get; set; }
            /// <summary>
            /// One value per non-blank cell of the chamber row, so a row with blank cells yields a
            /// shorter list than the header row's column count minus one.
            /// </summary>
            public List<double> AmplificationCurve { get; set; }
            public List<int> RawData { get; set; }
        }



        /// <summary>
        /// The first line must start with this text, and the character right after it is taken as
        /// the field separator for the whole file; for example "Chip Run Info;..." selects ';'.
        /// </summary>
        protected string fileIdentifierText = "Chip Run Info";

        #region Text Markers
        //Chip Run Info
        protected string headerChipRunInfo = "Chip Run Info";
        /// <summary>
        /// Each of these titles, found in the first cell, puts the second cell's trimmed text into
        /// the matching IFCInfo field.
        /// </summary>
        protected string headerAppVersion = "Application Version";
        protected string headerAppBuild = "Application Build";
        protected string headerExportType = "Export Type";
        protected string headerQualityThreshold = "Quality Threshold";
        protected string headerBaselineCorrectionMethod = "Baseline Correction Method";
        protected string headerThresholdMethod = "Ct Threshold Method";

        //Experiment Information
        protected string headerExperimentInformation = "Experiment Information";
        /// <summary>
        /// Matches a word followed by " Ct" anywhere in the first cell, not only at its start; for
        /// "P1 Ct" group 1 is "P1", which becomes the current probe section.
        /// </summary>
        protected string headerProbeCtRegex = @"(\S+) Ct";
        /// <summary>
        /// Chamber IDs such as "S12-A03" give sample inlet 12 and detector inlet 3 once
        /// Convert.ToInt32 drops the leading zero; any other shape makes the readers throw.
        /// </summary>
        protected string chamberIDRegex = @"S(\d+)-A(\d+)";

        //Quality Results
        protected string headerQualityResults = "Quality Results";

        //Amplification Curves, Raw Data
        protected string headerDataTableRegex = @"(\w+ \w+) for Probe (\S+)";

        #endregion


        #region public functions

        /// <summary>
        /// Reads from the reader's current position to its end, and the first line read must be the
        /// Chip Run Info row. Either mapping may be null, in which case every sample or detector
        /// found is kept without plate positions; with a mapping, items whose inlet it doesn't list
        /// may be left out of Samples or Detectors.
        /// </summary>
        public void ParseCSVFile(StreamReader sr, IFCMapping assayPlateMapping, IFCMapping samplePlateMapping)
        {

            // read the header line ("Chip Run Info" and  separator type)
            string line = sr.ReadLine();

            char separator = ',';

            // An empty stream has no first line and is rejected before the separator is read.
            if (line == null)
                throw new FileLoadException("File is empty");

            if (!line.StartsWith(fileIdentifierText))
                throw new FileLoadException("Unexpected file contents.");

            // The separator is the single character after the identifier text, so a first line
            // holding only that text throws IndexOutOfRangeException here.
            separator = line[fileIdentifierText.Length];

            // Remembers the probe of the last "<probe> Ct" title so that a later Quality Results
            // table can be stored under the same probe.
            string ctProbeSection = null;

            // A do-while, so the first line, already read and checked, is parsed as the Chip Run
            // Info row before any new line is read.
            do
            {
                string[] lineData = line.SplitCSV(separator);

                // Inside a do-while, continue jumps to the loop condition, which reads the next
                // line, so skipped rows never stop the loop.
                if (lineData.Length == 0)
                    continue;

                //parse the line                    
                String dataSection = lineData[0].Trim();

                if (String.IsNullOrWhiteSpace(dataSection))
                    continue;

                    #region Header Area

                // Section readers called below consume their own rows from sr; when they return,
                // the loop condition reads the line after the section's last consumed row.
                if (dataSection == headerChipRunInfo)
                {
                    //*** chip info line (header info row N=1) ***
                    ReadChipInfoLine(lineData);

                    continue;
                }                   
                //check that we have already read the Chip Run Info line
                if (IFCInfo == null)
                    throw new FileLoadException("Unexpected file contents");

                // These rows must carry their value in a second cell; a row holding only the title
                // would throw IndexOutOfRangeException.
                if (dataSection == headerAppVersion)
                {
                    IFCInfo.ApplicationVersion = lineData[1].Trim();
                    continue;
                }
                else if (dataSection == headerAppBuild)
                {
                    IFCInfo.ApplicationBuild = lineData[1].Trim();
                    continue;
                }
                else if (dataSection == headerExportType)
                {
                    IFCInfo.ExportType = lineData[1].Trim();
                    continue;
                }
                else if (dataSection == headerQualityThreshold)
                {
                    IFCInfo.QualityThreshold = lineData[1].Trim().GetDouble(double.NaN);
                    continue;
                }
                else if (dataSection == headerBaselineCorrectionMethod)
                {
                    IFCInfo.BaselineCorrectionMethod = lineData[1].Trim();
                    continue;
                }
                else if (dataSection == headerThresholdMethod)
                {
                    IFCInfo.CtThresholdMethod = lineData[1].Trim();
                    continue;
                }

                    #endregion



                    #region handle Experiment Information   

                // The Experiment Information reader needs the title row itself, because its cells
                // give the probe columns, so the current line is passed along with the reader.
                if (dataSection == headerExperimentInformation)
                {
                    //** Experiment Information (normal info export) **
                    ReadExperimentInformationTable(line, sr, separator, assayPlateMapping, samplePlateMapping);

                    continue;
                }

                  //check for start of a probe ct data section.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(dataSection, headerProbeCtRegex);
                // No continue follows this block, so after a heatmap reader returns, the same
                // first cell is still tested against the data-table and Quality Results checks
                // below.
                if (m.Success)
                {
                    ctProbeSection = m.Groups[1].Value;

                    // The 192.24 format is read with samples across the header columns and all
                    // other formats with samples down the rows. Both are read only for Heatmap
                    // Results exports, and ExportType must have been set by its header row before
                    // any probe Ct title.
                    if( IFCInfo.IFCFormat.Contains("192.24"))
                    {
                        if (IFCInfo.ExportType.Contains("Heatmap Results"))
                            ReadHeatmapSampleColumns(sr, separator, ctProbeSection, "Ct", 
                                IFCInfo.ExportType.Contains("Inlet-based View"), 
                                assayPlateMapping, samplePlateMapping);
                    }
                    else
                        if (IFCInfo.ExportType.Contains("Heatmap Results"))                
                            ReadHeatmapSampleRows(sr, separator, ctProbeSection, "Ct",
                                IFCInfo.ExportType.Contains("Inlet-based View"),
                                assayPlateMapping, samplePlateMapping);
                }
                                                     

                #endregion //Experiment Information   


                #region Data section

                //check for start of a data table in the format (cycle/chamber):
                //   <data> for probe <probe name> (where data is one of {Amplification Curves, Raw Data})                
                System.Text.RegularExpressions.Match m2 = System.Text.RegularExpressions.Regex.Match(dataSection, headerDataTableRegex);
                // Group 2 is the probe and group 1 the table kind; for "Raw Data for Probe P1" the
                // reader gets probe "P1" and field "Raw Data", and it ignores any kind other than
                // the two it knows.
                if (m2.Success)
                    ReadCycleDataTable(sr, separator, m2.Groups[2].Value, m2.Groups[1].Value);


                // Quality Results is read only for heatmap exports and only after a probe Ct
                // title, using the same reader as that Ct table so that its find-or-create lands
                // on the chambers the Ct table made.
                if (dataSection == headerQualityResults && IFCInfo.ExportType.Contains("Heatmap Results") )
                {
                    if (!String.IsNullOrWhiteSpace(ctProbeSection))
                    {
                        if (IFCInfo.IFCFormat.Contains("192.24"))
                        {
                            ReadHeatmapSampleColumns(sr, separator, ctProbeSection, "Quality",
                                IFCInfo.ExportType.Contains("Inlet-based View"),
                                assayPlateMapping, samplePlateMapping);

                            
                        }
                        else
                        {
                            ReadHeatmapSampleRows(sr, separator, ctProbeSection, "Quality", 
                                IFCInfo.ExportType.Contains("Inlet-based View"),
                                assayPlateMapping, samplePlateMapping);
                        }
                    }
                 }


                #endregion a Data section which the user requested to be exported

                    //read the next line; exit if we're at the end of the file. 
            } while ((line = sr.ReadLine()) != null);
        }



        #endregion public functions



        #region private methods


        /// <summary>
        /// Reads one cycle table for a probe, one row per chamber, and fills AmplificationCurve or
        /// RawData on chambers that already exist without creating any. The probe must already be a
        /// key in ProbeTypeChamberData, or the indexer throws KeyNotFoundException.
        /// </summary>
        protected void ReadCycleDataTable(StreamReader sr, char separator, string probeType, string datafield)
        {
            if (datafield != "Amplification Curves" && datafield != "Raw Data")
                return;

            // The header row's cell count fixes how many cells each chamber row is read for; cells
            // 1 to count-1 are read by position, so a shorter chamber row throws
            // IndexOutOfRangeException.
            string line = sr.ReadLine();

            //header line contains "Cycle" and chamber #s
            string[] data = line.SplitCSV(separator);

            if (data.Length < 2)
                throw new FileLoadException("Data" + datafield + " table incorrect format");

            List<ChamberData> chamberData = ProbeTypeChamberData[probeType];

            // The table ends at the first blank line, at a blank first cell, or at the end of the
            // stream.
            while ((line = sr.ReadLine()) != null) //read from line
            {
                if (string.IsNullOrWhiteSpace(line))
                    break;

                //next line is new chamber
                string[] chamberLine = line.SplitCSV(separator);
                if (string.IsNullOrWhiteSpace(chamberLine[0]) )
                    break;

                //get chamber id
                Match m = System.Text.RegularExpressions.Regex.Match(chamberLine[0], chamberIDRegex);
                if (!m.Success)
                    throw new FileLoadException("Chamber ID incorrect format");

                int sampleInlet = Convert.ToInt32(m.Groups[1].Value);
                int detectorInlet = Convert.ToInt32(m.Groups[2].Value);

                //find the corresponding ChamberData object and populate the curve                    
                if (datafield == "Amplification Curves" )
                {                        
                    // Each chamber with this sample inlet, detector inlet and probe gets its own
                    // list, built from the same row.
                    foreach (ChamberData cd in 
                        chamberData.Where(x=>x.Sample.IFCInlet == sampleInlet && 
                        x.Detector.IFCInlet == detectorInlet && x.Probe == probeType))
                    {
                        List<double> curvePoints = new List<double>();

                        for (int i = 1; i < data.Length; i++)
                        {
                            if (!string.IsNullOrWhiteSpace(chamberLine[i]))
                                curvePoints.Add(chamberLine[i].GetDouble(0));
                        }

                        cd.AmplificationCurve = curvePoints;
                    }
                }

                if (datafield == "Raw Data")
                {
                    // A cell that Convert.ToInt32 rejects ends work on this row in the empty
                    // catch: the chamber being built keeps its previous RawData and later matches
                    // on this row are skipped, but the loop goes on to the next row.
                    try
                    {
                        foreach (ChamberData cd in
                            chamberData.Where(x => x.Sample.IFCInlet == sampleInlet && x.Detector.IFCInlet == detectorInlet && x.Probe == probeType))
                        {
                            List<int> rawDataPoints = new List<int>();

                            for (int i = 1; i < data.Length; i++)
                            {
                                if (!string.IsNullOrWhiteSpace(chamberLine[i]))
                                    rawDataPoints.Add(Convert.ToInt32(chamberLine[i]));
                            }

                            cd.RawData = rawDataPoints;
                        }
                    }
                    catch
                    {
                    }
                }
            }





    }

/// <summary>
/// Reads the per-chamber table that starts at the given title row, using three header rows: the
/// first gives each probe's starting column, the second locates the detector name column, and the
/// third is only checked for width. Each data row then finds or builds a detector and a sample by
/// inlet and writes four Ct values per probe into ChamberData.
/// </summary>
protected void ReadExperimentInformationTable(string line, StreamReader sr, char separator, IFCMapping assayPlateMapping, IFCMapping samplePlateMapping)
    {
        string[] lineData = line.SplitCSV(separator);

        int numCol = lineData.Length;

        // The title row sets the table width numCol; later rows shorter than that either throw,
        // for the header rows, or end the table, for data rows.
        if (lineData.Length < 10)
            throw new FileLoadException("Experiment Information table incorrect format");

        Dictionary<string, int> ProbeCtIndexLookup = new Dictionary<string, int>();

        // Every distinct non-blank cell other than the section title is kept with its first
        // column, and each key later becomes a probe type with four value columns starting there;
        // a cell "P1" first seen in column 4 gives ProbeCtIndexLookup["P1"] = 4.
        for (int i = 0; i < numCol; i++)
        {
            if (String.IsNullOrWhiteSpace(lineData[i]) || lineData[i] == headerExperimentInformation)
                continue;

            if (!ProbeCtIndexLookup.ContainsKey(lineData[i]))
                ProbeCtIndexLookup[lineData[i]] = i;
            else
                continue;
        }


        line = sr.ReadLine();
        string[] lineData2 = line.SplitCSV(separator);

        if (lineData2.Length < numCol)
            throw new FileLoadException("Experiment Information table incorrect format");

        Dictionary<string, int> lookup = new Dictionary<string, int>();

        //only go first time we find a probename
        for (int i = 0; i < numCol; i++)
        {
            // Keeps the first column of the second header row whose text is also a key from the
            // title row; that column is read as the detector name and the next one as the detector
            // type.
            if (ProbeCtIndexLookup.ContainsKey(lineData2[i]) && !lookup.ContainsKey(lineData2[i]))
                lookup[lineData2[i]] = i;
        }


        // The third header row is read past; only its width is checked.
        line = sr.ReadLine();
        string[] lineData3 = line.SplitCSV(separator);

        if (lineData3.Length < numCol)
            throw new FileLoadException("Experiment Information table incorrect format");

        if (numCol != lineData2.Length && numCol != lineData.Length)
            throw new FileLoadException("Experiment Information table incorrect format");

        while ((line = sr.ReadLine()) != null) //read from line
        {
            string[] currLine = line.SplitCSV(separator);

            // A short row or a blank first cell marks the end of the table, and that row has
            // already been consumed from the reader.
            if (currLine.Length < numCol || string.IsNullOrWhiteSpace(currLine[0]))
                break;


            //get chamber id
            Match m = System.Text.RegularExpressions.Regex.Match(currLine[0], chamberIDRegex);
            if (!m.Success)
                throw new FileLoadException("Chamber ID incorrect format");

            int sampleInlet = Convert.ToInt32(m.Groups[1].Value);
            int detectorInlet = Convert.ToInt32(m.Groups[2].Value);

            // Sample name, type and concentration sit in columns 1 to 3 of each data row.
            string sampleName = currLine[1];
            string sampleType = currLine[2];
            string sampleConcentration = currLine[3];

            //append detector and sample data
            DetectorData dd = Detectors.FirstOrDefault(x => x.IFCInlet == detectorInlet);
            if (dd == null)
            {
                // One DetectorData is built per inlet, from the first key in lookup, so the rows
                // after this one find the same detector. When lookup is empty, dd stays null and
                // the chambers below get a null Detector.
                foreach (string str in lookup.Keys)
                {
                    dd = new DetectorData
                    {
                        Index = Detectors.Count(),
                        IFCInlet = detectorInlet,
                        Name = currLine[lookup[str]],
                        DetectorType = currLine[lookup[str] + 1],
                    };


                    // With a mapping, a detector is stored, inside AssayMappingInletBased, only
                    // when its inlet is on the first source plate; otherwise dd serves this row's
                    // chambers but is not stored, so a later row with the same inlet builds
                    // another object. Without a mapping every new detector is stored.
                    if (assayPlateMapping != null && assayPlateMapping.SourcePlates[0].IFCInlets.IndexOf(dd.IFCInlet) != -1)
                        AssayMappingInletBased(assayPlateMapping, detectorInlet, dd);
                    else if (assayPlateMapping == null)
                        Detectors.Add(dd);
                    break;
                }
            }

            // Samples are shared across rows by sample inlet.
            SampleData sd = Samples.FirstOrDefault(x => x.IFCInlet == sampleInlet);
            if (sd == null)
            {
                sd = new SampleData
                {
                    Index = Samples.Count,
                    IFCInlet = sampleInlet,
                    Name = sampleName,
                    SampleType = sampleType,
                    Concentration = sampleConcentration
                };

                if (samplePlateMapping != null)
                {
                    // Every source plate is searched in order, and the sample is stored only from
                    // the first plate that lists its inlet; if none lists it, sd serves this row
                    // only and is rebuilt on the next row with that inlet.
                    for (int i = 0; i < samplePlateMapping.SourcePlates.Count; i++)
                    {
                        int samplePlateIndex = samplePlateMapping.SourcePlates[i].IFCInlets.IndexOf(sd.IFCInlet);
                        if (samplePlateIndex >= 0)
                        {
                            sd.SourcePlateIndex = i;
                            sd.IFCChamberOrder = samplePlateMapping.SourcePlates[i].IFCInletChipOrder[samplePlateIndex];
                            sd.SourcePlateWell = samplePlateMapping.SourcePlates[i].Wells[samplePlateIndex];
                            sd.SourcePlateWellName = samplePlateMapping.SourcePlates[i].WellNames[samplePlateIndex];
                            sd.IFCInletIndex = samplePlateIndex;
                            Samples.Add(sd);
                            break;
                        }
                    }
                }
                else if (samplePlateMapping == null)
                    Samples.Add(sd);
            }

            //handle each probe type/CTData separately
            foreach (string probeType in ProbeCtIndexLookup.Keys)
            {
                // Each probe key gets its own list the first time it is seen, so this table
                // defines which probes later cycle tables can refer to.
                if (!ProbeTypeChamberData.ContainsKey(probeType))
                    ProbeTypeChamberData[probeType] = new List<ChamberData>();

                // Chambers are matched by object reference on sample and detector, so a row whose
                // sample or detector was not stored creates a new chamber instead of updating one.
                ChamberData ch = ProbeTypeChamberData[probeType].FirstOrDefault(x => x.Sample == sd && x.Detector == dd && x.Probe == probeType);
                if (ch == null)
                {
                    ch = new ChamberData { Sample = sd, Detector = dd, Probe = probeType };
                    ProbeTypeChamberData[probeType].Add(ch);
                }

                // Four consecutive cells from the probe's start column: for start column 4 the Ct
                // value is in column 4, quality in 5, call in 6 and threshold in 7, and the
                // numeric ones fall back to NaN.
                int index = ProbeCtIndexLookup[probeType];
                ch.CtValue = currLine[index].GetDouble(double.NaN);
                ch.CtQuality = currLine[index + 1].GetDouble(double.NaN);
                ch.CtCall = currLine[index + 2];
                ch.CtThreshold = currLine[index + 3].GetDouble(double.NaN);
            }
        }


    }


        /// <summary>
        /// Builds a sample with its inlet and, when a mapping is given, copies its plate position
        /// from the first source plate that lists the inlet.
        /// </summary>
        SampleData CreateSampleDataFromInlet(int dataIndex, int sampleInlet, string sampleName, IFCMapping samplePlateMapping)
        {
            SampleData sample = new SampleData
            {
                Index = dataIndex,
                Name = sampleName,
            };
            sample.IFCInlet = sampleInlet;

            // Without a mapping, or when no plate lists the inlet, SourcePlateIndex, well and chip
            // order stay 0 and the well name stays null; the one caller stores the sample either
            // way.
            if (samplePlateMapping != null)
            {
                for (int i = 0; i < samplePlateMapping.SourcePlates.Count; i++)
                {
                    int samplePlateIndex = samplePlateMapping.SourcePlates[i].IFCInlets.IndexOf(sample.IFCInlet);
                    if (samplePlateIndex >= 0)
                    {
                        sample.SourcePlateIndex = i;
                        // Chip order, well and well name are read at the inlet's position in
                        // IFCInlets, so the four lists of a source plate must line up.
                        sample.IFCChamberOrder  = samplePlateMapping.SourcePlates[i].IFCInletChipOrder[samplePlateIndex];
                        sample.SourcePlateWell = samplePlateMapping.SourcePlates[i].Wells[samplePlateIndex];
                        sample.SourcePlateWellName = samplePlateMapping.SourcePlates[i].WellNames[samplePlateIndex];
                        sample.IFCInletIndex = samplePlateIndex;
                        break;
                    }
                }
            }

            return sample;
        }

       /// <summary>
       /// Reads a heatmap table whose header columns are samples and whose rows are assays, storing
       /// Ct or quality values into chambers for one probe. Samples and detectors are matched by
       /// Index, which is their column and row position, so a probe's Quality table finds the
       /// chambers its Ct table created when both list columns and rows in the same order.
       /// </summary>
       protected void ReadHeatmapSampleColumns(StreamReader sr, char separator, 
            string probeType, string datafield,  bool inletBased, 
            IFCMapping assayPlateMapping, IFCMapping samplePlateMapping)
        {
            // Only inlet-based heatmaps are accepted here.
            if (!inletBased)
                throw new FileLoadException("Heatmap export must be in Inlet-based view");

            string line = sr.ReadLine();
                  
            //line contains "Assay Name", "Assey Type", DetectorInlets
            string[] data = line.SplitCSV(separator);

            if (data.Length < 3)
                throw new FileLoadException("Heatmap " + datafield + " table incorrect format");

            // Header cells from the third on, skipping blanks, are read as integers, and a
            // non-numeric cell makes Convert.ToInt32 throw; the loop below uses these numbers as
            // sample inlets.
            List<int> DetectorInlets = data.Skip(2).Where(x => x != "").Select(x => Convert.ToInt32(x)).ToList();

            //get sample names
            line = sr.ReadLine();
            data = line.SplitCSV(separator);

            if (data.Length < 3)
                throw new FileLoadException("Heatmap " + datafield + " table incorrect format");

            // Unlike the inlets above, names are not filtered for blanks, and SampleNames[i]
            // throws ArgumentOutOfRangeException when there are fewer names than inlets.
            List<string> SampleNames = data.Skip(2).ToList();

            for (int i = 0; i < DetectorInlets.Count; i++)
            {
                int DetectorInlet = DetectorInlets[i];
                string SampleName = SampleNames[i];

                // A sample already at position i, from an earlier table, is kept unchanged, so a
                // second table only adds or updates chambers.
                SampleData sd = Samples.FirstOrDefault(x => x.Index == i);
                if (sd == null)
                {
                    sd = CreateSampleDataFromInlet(i, DetectorInlet, SampleName, samplePlateMapping);
                    Samples.Add(sd);
                }
            }



            if (!ProbeTypeChamberData.ContainsKey(probeType))
                ProbeTypeChamberData[probeType] = new List<ChamberData>();

            //assay line is next
            int assayLineIndex = -1;

            // Each row is one assay: inlet number in column 0, name in column 1, then one value
            // per sample column starting at column 2.
            while ((line = sr.ReadLine()) != null) //read from line
            {
                if (string.IsNullOrWhiteSpace(line))
                    break;

                data = line.SplitCSV(separator);
                if (data.Length == 0 || data[0] == "")
                    break;

                assayLineIndex++;

                int AssayInlet     = Convert.ToInt32(data[0]);
                string Assayname    = data[1];
                //Assay Type

                //detectorData to use for all measurements on this assay type
                DetectorData dd = Detectors.FirstOrDefault(x => x.Index == assayLineIndex);
                if (dd == null)
                {
                     dd = new DetectorData();
                     dd.Index = assayLineIndex;
                     dd.Name = Assayname;
                     dd.IFCInlet = AssayInlet;

                    //add the plate design data, if available
                    if (assayPlateMapping != null)
                    {
                            dd.IFCInletIndex = assayPlateMapping.SourcePlates[0].IFCInlets.IndexOf(dd.IFCInlet);
                            // This throws when the inlet is not on the first source plate, because
                            // IndexOf gives -1. Chip order, well and well name all use the found index.
                            dd.IFCChamberOrder = assayPlateMapping.SourcePlates[0].IFCInletChipOrder[dd.IFCInletIndex];  //IFCInlet-1
                            dd.SourcePlateWell = assayPlateMapping.SourcePlates[0].Wells[dd.IFCInletIndex];
                            dd.SourcePlateWellName = assayPlateMapping.SourcePlates[0].WellNames[dd.IFCInletIndex];
                    }

                    Detectors.Add(dd);
                }


                //the rest of the entries are the values:
                for (int i = 0; i < DetectorInlets.Count; i++)
                {
                    SampleData sd = Samples.FirstOrDefault(x => x.Index == i);
                    if (sd == null)
                        throw new FileLoadException("Could not locate sample");


                    ChamberData ch = ProbeTypeChamberData[probeType].FirstOrDefault(x => x.Sample == sd && x.Detector == dd && x.Probe == probeType);
                    if (ch == null)
                    {
                        ch = new ChamberData { Sample = sd, Detector = dd, Probe = probeType };
                        ProbeTypeChamberData[probeType].Add(ch);
                    }

                    // The field name is compared in upper case: Ct fills CtValue with NaN as the
                    // fallback, Quality stores the raw cell text in CtCall, and any other field
                    // leaves the chamber unchanged. Sample column i is read from data[i + 2], so
                    // the first sample is read from column 2.
                    if (datafield.ToUpper() == "CT")
                    {
                        ch.CtValue = data[i + 2].GetDouble(double.NaN);
                    }
                    else if  (datafield.ToUpper() == "QUALITY")
                    {
                        ch.CtCall = data[i + 2];
                    }

                }
            }


        }

        /// <summary>
        /// Reads a heatmap table whose header columns are assays and whose rows are samples, used
        /// for formats other than 192.24. Detectors are created from the two header rows, and each
        /// data row finds or builds a sample by row position and writes one value per detector.
        /// With a mapping, inletBased chooses whether column 0 holds inlet numbers or chip
        /// positions.
        /// </summary>
        protected void ReadHeatmapSampleRows(StreamReader sr, char separator, string probeType, string datafield,
            bool inletBased, IFCMapping assayPlateMapping, IFCMapping samplePlateMapping)
        {
            string line = sr.ReadLine();
         
            string[] data = line.SplitCSV(separator);

            if (data.Length < 3)
                throw new FileLoadException("Heatmap " + datafield + " table incorrect format");

            // The loop below assigns these numbers to detectors: the i-th number becomes the
            // IFCInlet of the detector with Index i.
            List<int> SampleInlets = data.Skip(2).Where(x => x != "").Select(x => Convert.ToInt32(x)).ToList();

            //get detector names
            line = sr.ReadLine();
            data = line.SplitCSV(separator);

            if (data.Length < 3)
                throw new FileLoadException("Heatmap " + datafield + " table incorrect format");

            //create detectorData instances
            List<string> DetectorNames = data.Skip(2).ToList();
             
            for (int i = 0; i < SampleInlets.Count; i++)
            {
                int SampleInlet = SampleInlets[i];

                //create assay index if we haven't already
                if (!Detectors.Any(x => x.Index == i))
                {
                    DetectorData dd = new DetectorData { Index = i, Name = DetectorNames[i] };

                    if (assayPlateMapping != null)
                    {
                        if (inletBased == true)
                           AssayMappingInletBased(assayPlateMapping, SampleInlet, dd);
                        else
                             AssayMappingNotInletBased(assayPlateMapping, SampleInlet, dd);                       
                    }
                    else
                    {
                        //add detector data
                        dd.IFCInlet = SampleInlet;
                        Detectors.Add(dd);
                    }
                }
            }

            //allocate data space
            if (!ProbeTypeChamberData.ContainsKey(probeType))
                ProbeTypeChamberData[probeType] = new List<ChamberData>();

            int sampleLineIndex = -1;
            while ((line = sr.ReadLine()) != null) //read from this line
            {
                if (string.IsNullOrWhiteSpace(line))
                    break;

                data = line.SplitCSV(separator);
                if (data.Length == 0 || data[0] == "")
                    break;

                sampleLineIndex++;

                // Column 0 holds the sample's inlet number, or its chip position when the data is
                // not inlet-based.
                int SampleInlet = Convert.ToInt32(data[0]);
                string SampleName = data[1];

                SampleData sd = Samples.FirstOrDefault(x=>x.Index == sampleLineIndex);
                if (sd == null)
                {
                     sd = new SampleData();
                     sd.Index = sampleLineIndex;
                     sd.Name = SampleName;

                    //add the plate design data, if available
                    if (samplePlateMapping != null)
                    {
                        if (inletBased == true)
                        {
                            // When the inlet is not on the first source plate, the sample is used
                            // for this row but not stored, so a later table finds nothing at this
                            // Index and builds it again.
                            sd.IFCInlet = SampleInlet;
                            sd.IFCInletIndex = samplePlateMapping.SourcePlates[0].IFCInlets.IndexOf(sd.IFCInlet);
                            if (sd.IFCInletIndex != -1)
                            {
                                // Chip order, well and well name all use the found index.
                                sd.IFCChamberOrder = samplePlateMapping.SourcePlates[0].IFCInletChipOrder[sd.IFCInletIndex];
                                sd.SourcePlateWell = samplePlateMapping.SourcePlates[0].Wells[sd.IFCInletIndex];
                                sd.SourcePlateWellName = samplePlateMapping.SourcePlates[0].WellNames[sd.IFCInletIndex];

                                Samples.Add(sd);
                            }
                        }
                        else
                        {
                            // Column 0 is a chip position here, and IFCInlet is that position's
                            // index in the plate's chip-order list plus one; with chip order [3,
                            // 1, 2], position 1 is found at index 1 and gives inlet 2.
                            sd.IFCChamberOrder = SampleInlet;
                            sd.IFCInlet = samplePlateMapping.SourcePlates[0].IFCInletChipOrder.IndexOf(SampleInlet) + 1;
                            sd.IFCInletIndex = samplePlateMapping.SourcePlates[0].IFCInlets.IndexOf(sd.IFCInlet);
                            sd.SourcePlateWell = samplePlateMapping.SourcePlates[0].Wells[sd.IFCInletIndex];
                            sd.SourcePlateWellName = samplePlateMapping.SourcePlates[0].WellNames[sd.IFCInletIndex];

                            Samples.Add(sd);
                        }
                    }
                    else
                    {
                        sd.IFCInlet = SampleInlet;
                        Samples.Add(sd);
                    }
                }

                // Every detector is visited by number: with a mapping by IFCInletIndex, so mapped
                // detectors must cover plate positions 0 to Count-1, otherwise by Index; a gap
                // throws.
                for (int i = 0; i < Detectors.Count; i++)
                {
                    DetectorData dd = null;
                    if (assayPlateMapping != null)
                    {
                        dd = Detectors.FirstOrDefault(x => x.IFCInletIndex == i);
                    }
                    else
                    {
                        dd = Detectors.FirstOrDefault(x => x.Index == i);
                    }

                    //we don't have a location for this          
                    if (dd == null)
                        throw new FileLoadException("Could not locate assay");


                    ChamberData ch = ProbeTypeChamberData[probeType].FirstOrDefault(x => x.Sample == sd && x.Detector == dd && x.Probe == probeType);
                    if (ch == null)
                    {
                        ch = new ChamberData { Sample = sd, Detector = dd, Probe = probeType };
                        ProbeTypeChamberData[probeType].Add(ch);
                    }

                    // Values are read by the detector's inlet number rather than by i: inlet n is
                    // taken from column n+1, so inlet 1 is read from column 2, the first value
                    // cell after inlet and name.
                    if (datafield.ToUpper() == "CT")
                    {
                        ch.CtValue =
                            data[dd.IFCInlet + 1].GetDouble(double.NaN);
                    }
                    else if (datafield.ToUpper() == "QUALITY")
                    {
                        ch.CtCall =
                            data[dd.IFCInlet + 1];
                    }
                }
            }


        }


        /// <summary>
        /// Always throws LorlemexException with UnsupportedInput, and its parameters are unused.
        /// </summary>
        void AssayMappingNotInletBased(IFCMapping assayPlateMapping, int detectorIndex, DetectorData dd)
        {
            //we need each chip "detector" tied to the assay using the probe designation...
            //cant't really do it, as the chip based data in export is random, and only chip id on the data...
            throw new LorlemexException("In this version of NPX Signature chip based run data (heatmaps) are not supported. Please use inlet based run data instead.", LorlemexExceptionType.UnsupportedInput);
        }

        /// <summary>
        /// Places a detector by inlet on the mapping's first source plate and adds it to Detectors
        /// only when that plate lists the inlet; otherwise dd keeps IFCInletIndex -1 and is not
        /// stored. The value passed as detectorIndex is stored as the inlet number.
        /// </summary>
        void AssayMappingInletBased(IFCMapping assayPlateMapping, int detectorIndex, DetectorData dd)
        {
            //assign the detector inlet
            dd.IFCInlet = detectorIndex;

            //assign their index based on their inlet.
            dd.IFCInletIndex = assayPlateMapping.SourcePlates[0].IFCInlets.IndexOf(dd.IFCInlet);                           
             
            //this detector assay is not part of this run (in case of 96.96)
            if (dd.IFCInletIndex > -1)
            {
                dd.IFCChamberOrder = assayPlateMapping.SourcePlates[0].IFCInletChipOrder[dd.IFCInletIndex];  //IFCInlet-1
                dd.SourcePlateWell = assayPlateMapping.SourcePlates[0].Wells[dd.IFCInletIndex];
                dd.SourcePlateWellName = assayPlateMapping.SourcePlates[0].WellNames[dd.IFCInletIndex];

                Detectors.Add(dd);
            }
        }


        /// <summary>
        /// Builds a new IFCInfo from the Chip Run Info row by fixed position, discarding any
        /// earlier one. Cells 1 to 9 must be present, and cells from 10 on are scanned for optional
        /// plate entries.
        /// </summary>
        protected void ReadChipInfoLine(string[] linedata)
        {
            #region Chip Run Info
            IFCInfo = new BiomarkIFCInfo();

            IFCInfo.Filename = linedata[1];
            IFCInfo.IFCBarcode = linedata[2];
            IFCInfo.IFCFormat = linedata[3]; //96.96=1 (but end user may use a 192.24 IFC) 192.24=6 or 192.24=7
            IFCInfo.Protocol = linedata[4];
            IFCInfo.ReferenceDye = linedata[5]; //Passive Refererence

            // Probe types come from one cell split on ':' with each part trimmed, so "P1: P2"
            // gives ["P1", "P2"].
            IFCInfo.ProbeTypes = linedata[6].Split(':').Select(x=>x.Trim()).ToList(); //multiple columns

            //run date/time as used on export not in a good format (may not be parsed by default); check against culture
            DateTime temp;
            // The date is tried with the current culture first and then with en-US; if both fail,
            // temp holds the DateTime.MinValue that TryParse sets on failure, and that value is
            // stored.
            if (!DateTime.TryParse(linedata[7], out temp))
            {
                CultureInfo provider = CultureInfo.CreateSpecificCulture("en-US");
                DateTime.TryParse(linedata[7], provider, DateTimeStyles.AssumeLocal, out temp);
            }

            IFCInfo.RunDateTime = temp;

            // Unlike the date, the duration uses TimeSpan.Parse, so an unreadable duration throws
            // FormatException and stops the whole import.
            IFCInfo.RunDuration = TimeSpan.Parse(linedata[8]);
            IFCInfo.InstrumentID = linedata[9]; //name of the machine(who run it)

            //optional header values: (SamplePlateName, SamplePlateBarCode, ReagentPlateName, ReagentPlateBarCode)
            for (int i = 10; i < linedata.Length; i++)
            {
                // Each optional cell is matched by its label anywhere in the cell; the label is
                // removed and the rest split on '/', so "SamplePlateName: A / Undefined" gives
                // ["A", ""] because sample plate names also drop the text Undefined. A later cell
                // with the same label replaces the earlier list.
                if (linedata[i].Contains("SamplePlateName:"))
                {
                    IFCInfo.SamplePlateNames = linedata[i].Replace("SamplePlateName:", "").Split('/')
                        .Select(x => x.Replace(@"Undefined", "").Trim()).ToList();
                }

                if (linedata[i].Contains("SamplePlateBarCode:"))
                {
                    IFCInfo.SamplePlateBarcodes = linedata[i].Replace("SamplePlateBarCode:", "").Split('/')
                        .Select(x => x.Trim()).ToList();
                }

                if (linedata[i].Contains("ReagentPlateName:"))
                {
                    IFCInfo.ReagentPlateNames = linedata[i].Replace("ReagentPlateName:", "").Split('/')
                        .Select(x => x.Trim()).ToList();
                }

                if (linedata[i].Contains("ReagentPlateBarCode:"))
                {
                    IFCInfo.ReagentPlateBarcodes = linedata[i].Replace("ReagentPlateBarCode:", "").Split('/')
                        .Select(x => x.Trim()).ToList();
                }
            }

            #endregion
        }


        #endregion


        #endregion

    }
}
