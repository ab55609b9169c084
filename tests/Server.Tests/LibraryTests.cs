using System.Text;
using PrilaLix;
using PrilaLix.Calculations;
using PrilaLix.Import;
using PrilaLix.Interface;
using PrilaLix.Logger;
using PrilaLix.NPXSig.Data;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Rules of the analysis library (006 PrilaLix) that the run import, normalization and export
/// jobs rest on, driven with a tiny instrument "Chip Run Info" heatmap export
/// (Data/Library/tiny_run.csv: 4 samples x 3 assays, one FAM-MGB probe).
/// </summary>
public class LibraryTests
{
    private static readonly string RunCsv = Path.Combine(AppContext.BaseDirectory, "Data", "Library", "tiny_run.csv");

    private sealed class ImportParameters : IStudyImportParameters
    {
        public RunInfo RunInfo { get; set; }
        public Panel SelectedPanel { get; set; }
        public IFCMapping AssayPlateMapping { get; set; }
        public IFCMapping SamplePlateMapping { get; set; }
    }

    /// <summary>One source plate listing the given inlets; inlet at list index i goes to well i+1 and chip order 10*(i+1).</summary>
    private static IFCMapping Mapping(params int[] inlets) => new IFCMapping
    {
        SourcePlates = new List<IFCMapping.IFCMappingPlate>
        {
            new IFCMapping.IFCMappingPlate
            {
                IFCInlets = inlets.ToList(),
                Wells = inlets.Select((_, i) => i + 1).ToList(),
                WellNames = inlets.Select((_, i) => $"A{i + 1}").ToList(),
                IFCInletChipOrder = inlets.Select((_, i) => 10 * (i + 1)).ToList(),
            }
        }
    };

    private static StreamReader Reader(string text) => new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));

    private static (Project project, Plate plate) ImportTinyRun(StreamReader runFile = null)
    {
        var panel = new Panel("Tiny", new[] { "IL6", "TNF", "Ext Ctrl" }) { PanelType = PanelType.Target96 };
        var appData = new AppData(() => false, new[] { panel }, new List<IQCControl>(), new List<PlateSampleTemplate>(),
            new List<IFCMapping>(), new List<IFCMapping>(), false);
        var project = new Project(new User("tester"), appData, PanelType.Target96);
        using var sr = runFile ?? new StreamReader(RunCsv, Encoding.Latin1);
        var plates = project.ImportBiomarkCSVDataFile(sr, new ImportParameters
        {
            RunInfo = new RunInfo("tiny_run.csv", null, null, false, false),
            SelectedPanel = panel,
            AssayPlateMapping = Mapping(1, 2, 3),
            // The sample plate lists inlet 2 before inlet 1.
            SamplePlateMapping = Mapping(2, 1, 3, 4),
        });
        var plate = plates.Single();
        project.Plates.Add(plate);
        return (project, plate);
    }

    [Fact]
    public void ImportReadsChipRunInfoSamplesAndCtValuesThroughTheInletMapping()
    {
        var (_, plate) = ImportTinyRun();

        Assert.Equal("1362000001", plate.ChipBarcode);
        Assert.Equal("TinyPlate", plate.Name);
        Assert.Equal(new[] { "IPC 1", "IPC 2", "Neg Ctrl", "Sample A" }, plate.Samples.Keys.OrderBy(k => k).ToArray());
        Assert.Equal(SampleType.IPC, plate.Samples["IPC 1"].Type);
        Assert.Equal(SampleType.NegCtrl, plate.Samples["Neg Ctrl"].Type);
        Assert.Equal(SampleType.Sample, plate.Samples["Sample A"].Type);

        // Inlet 1 is at index 1 of the sample plate: chip order 20, not the 10 at inlet-1.
        Assert.Equal(20, plate.Samples["IPC 1"].IFCChamberIndex);
        Assert.Equal(10, plate.Samples["IPC 2"].IFCChamberIndex);

        var sampleA = plate.Samples["Sample A"];
        Assert.Equal(new[] { 18d, 24d, 16d }, sampleA.Datapoints.Values.Select(dp => dp.CtValue).ToArray());
        Assert.All(sampleA.Datapoints.Values, dp => Assert.False(dp.Failed));
    }

    [Fact]
    public void ImportReadsAnExperimentInformationTableWithTwoProbes()
    {
        // The tiny run as a table: one row per chamber, a detector and Ct block for each probe.
        var ct = new[] { ("IPC 1", new[] { 20, 22, 15 }), ("IPC 2", new[] { 21, 23, 15 }), ("Neg Ctrl", new[] { 25, 26, 15 }), ("Sample A", new[] { 18, 24, 16 }) };
        var assays = new[] { "IL6", "TNF", "Ext Ctrl" };
        var header = File.ReadLines(RunCsv).Take(8);
        var rows = ct.SelectMany((s, si) => assays.Select((a, ai) =>
            $"S{si + 1:00}-A{ai + 1:00},{s.Item1},Unknown,1,{a},Test,{s.Item2[ai]},0.9,Pass,0.1,{a},Test,{s.Item2[ai] + 10},0.9,Pass,0.1"));
        var table = string.Join("\n", header.Concat(new[]
        {
            "Experiment Information,,,,,,FAM-MGB,FAM-MGB,FAM-MGB,FAM-MGB,,,VIC-MGB,VIC-MGB,VIC-MGB,VIC-MGB",
            "Chamber,Sample,Sample,Sample,FAM-MGB,FAM-MGB,Ct,Ct,Ct,Ct,VIC-MGB,VIC-MGB,Ct,Ct,Ct,Ct",
            "ID,Name,Type,rConc,Name,Type,Value,Quality,Call,Threshold,Name,Type,Value,Quality,Call,Threshold",
        }).Concat(rows));

        var (_, plate) = ImportTinyRun(Reader(table));

        Assert.Equal(new[] { "IPC 1", "IPC 2", "Neg Ctrl", "Sample A" }, plate.Samples.Keys.OrderBy(k => k).ToArray());
        Assert.Equal(new[] { 20d, 22d, 15d }, plate.Samples["IPC 1"].Datapoints.Values.Select(dp => dp.CtValue).ToArray());
        Assert.Equal(new[] { 18d, 24d, 16d }, plate.Samples["Sample A"].Datapoints.Values.Select(dp => dp.CtValue).ToArray());
    }

    [Fact]
    public void ParsingWithoutMappingsFindsCtValuesAndCurvesByInlet()
    {
        const string Curves = "\nAmplification Curves for Probe FAM-MGB\nChamber,1,2\nS04-A02,0.1,0.2\n";
        // Samples in rows (the tiny run), then samples in columns (a 192.24 chip).
        var rows = new BiomarkCSVImport();
        rows.ParseCSVFile(Reader(File.ReadAllText(RunCsv) + Curves), null, null);
        var columns = new BiomarkCSVImport();
        columns.ParseCSVFile(Reader(string.Join("\n",
            File.ReadLines(RunCsv).First().Replace("96.96 (136x)", "192.24 (139x)"),
            "Export Type,Heatmap Results (Inlet-based View)",
            "FAM-MGB Ct",
            ",,1,2,3,4",
            ",,IPC 1,IPC 2,Neg Ctrl,Sample A",
            "1,IL6,20,21,25,18",
            "2,TNF,22,23,26,24",
            "3,Ext Ctrl,15,15,15,16",
            "") + Curves), null, null);

        foreach (var importer in new[] { rows, columns })
        {
            var sampleA = importer.ProbeTypeChamberData["FAM-MGB"].Where(ch => ch.Sample.Name == "Sample A").ToList();
            Assert.Equal(new[] { 18d, 24d, 16d }, sampleA.Select(ch => ch.CtValue).ToArray());
            Assert.Equal(new[] { 0.1, 0.2 }, sampleA[1].AmplificationCurve);
        }
    }

    [Fact]
    public void TextLogLinesHoldTheEntry()
    {
        var line = new TextOLogEntryFormatter().FormatLogEntry(new OLogEntry
        {
            Timestamp = new DateTime(2026, 12, 13, 10, 0, 0), Level = "Error", Message = "Import failed", Source = "Project\\Import", Exception = "System.IO.IOException: disk"
        });
        foreach (var part in new[] { "2026-12-13T10:00:00", "Error", "Import failed", "Project\\Import", "System.IO.IOException: disk" })
            Assert.Contains(part, line);
    }

    [Fact]
    public void IpcNormalizationGivesNpxFromExtensionAndIpcMedian()
    {
        var (project, plate) = ImportTinyRun();
        plate.NormalisationMethod = NormalisationMethod.IPCNormalised;
        // The tiny panel has no incubation and detection controls, which the plate QC needs.
        project.IgnoreQc = true;

        project.RedoAllNormalization();

        Assert.Equal(PlateStateType.Done, plate.State);
        // Sample A, IL6: (18 - 16) - median(20 - 15, 21 - 15) = -3.5, NPX = 0 - (-3.5).
        // TNF: (24 - 16) - median(22 - 15, 23 - 15) = 0.5, NPX = -0.5.
        var npx = plate.Samples["Sample A"].Datapoints.Values.Select(dp => dp.NpxValue).ToArray();
        Assert.Equal(3.5, npx[0], 5);
        Assert.Equal(-0.5, npx[1], 5);
    }
}
