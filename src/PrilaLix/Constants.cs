/*
 * Declares shared project and normalization contracts, string constants for number formats and
 * labels, and the enums used for plates, panels, exports, printing and QC. Several enums are
 * stored in files or JSON by number or by name, so their order and names are part of the stored
 * format.
 */
namespace PrilaLix
{
    /// <summary>
    /// Project contract: editable report details and flags, the plates, and project-level
    /// operations such as auditing with a reason.
    /// </summary>
    public interface IProject
    {
        string Name { get; set; }
        string SampleType { get; set; }
        string CustomerName { get; set; }
        string CustomerEmail { get; set; }
        string BusinessDeveloperManagerName { get; set; }
        string BusinessDeveloperManagerEmail { get; set; }
        string AnalysisLabName { get; set; }
        string AnalysisLabEmail { get; set; }
        string Reviewer { get; set; }
        string PerformedBy { get; set; }
        string ReportComment { get; set; }
        string Comment { get; set; }
        bool RandomizedSamples { get; set; }
        bool IgnoreQc { get; set; }
        bool ExcludeControlStrip { get; set; }
        DataDisplayOption DataDisplayOption { get; }

        System.Collections.Generic.List<Plate> Plates { get; }

        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Sample, Panel>>> FlaggedSamples();
        void Audit(string auditReason);
        void TransformToBiomark();
    }
    public interface Normalization
    {
        bool Normalize(System.Collections.Generic.List<Plate> plates);
        string NormalizationDescription { get; }
    };

    public static class Constants
    {
        /// <summary>
        /// A .NET custom format string with five fixed decimals; for example, 1.5 becomes
        /// "1.50000".
        /// </summary>
        public const string Format5d = "0.00000";
        /// <summary>
        /// Two fixed decimals; for example, 0.456 becomes "0.46".
        /// </summary>
        public const string Format2d = "0.00";
        public const string NaN = "NaN";
        public const string GreaterULOQ = "> ULOQ";
        public const string LessLLOQ = "< LLOQ";
        public const string CtData = "Ct Data";
        public const string NpxData = "Npx Data";
        public const string Fail = "Fail";
        public const string Warning = "Warning";
        public const string Pass = "Pass";
        public const string NoData = "No Data";

        public const string SystemDefaultPanelFileName = "default";
    }
    public enum AssayType
    {
        Standard,
        IncubationControl,
        AmplificationControl,
        ExtensionControl
    }

    public enum Block
    {
        A,
        B,
        C,
        D
    }

    public enum AnovaType
    {
        Row,
        Column,
        Plate
    }

    public enum HeatmapSortOrder
    {
        Row,
        Column,
        InletBasedOrder,
        ChipBasedOrder
    }

    public enum DisplayType
    {
        CtValue,
        NPXValue,
        NPXLinear,
        Quantified
    }

    public enum CVStatus
    {
        Pass,
        Warning,
        Error
    }

    /// <summary>
    /// Pass is 0 and Fail is 1; plate files before version 8 store this value as an Int32.
    /// </summary>
    public enum QualityResult
    {
        Pass,
        Fail
    }

    public enum ExportFormat
    {
        Excel,
        CSV
    }

    public enum ExportLayout
    {
        Wide,
        Long
    }

    public enum PlateLayout
    {
        LeftRight,
        OddEven
    }

    /// <summary>
    /// OafFileWriter writes these as Int32, from 0 for WellPlate96 to 4 for Unknown, so reordering
    /// would change the meaning of stored plates.
    /// </summary>
    public enum PlateType
    {
        WellPlate96,
        WellPlate192,
        WellPlate384,
        WellPlate48,
        Unknown
    }

    /// <summary>
    /// Where a plate stands after its normalization check: Errored while PlateErrored is set,
    /// else Done.
    /// </summary>
    public enum PlateStateType
    {
        Errored,
        Done
    }

    public enum PrintItems
    {
        Space,
        VerticalTable,
        Table,
        NoPageBreak,
        Line,
        SmallLine,
        IndentedLine,
        BlueLine,
        Image,
        Appendix,
        PageBreak,
        CoverPage,
        WebLink,
        BoxPlot,
        NoSpace,
        SignatureField,
        KeyValue,
        UserInfo,
        Title
    }

    /// <summary>
    /// Numbering starts at 1, so default(ValueMask), which is 0, is not a named member.
    /// </summary>
    public enum ValueMask
    {
        ActualValue = 1,
        NaN = 2,
        GreaterThanULOQ = 3,
        LessThanLLOQ = 4,
        Empty = 5,
        NoData = 6
    }
    public enum DataDisplayOption { ActualValue,LOD, NaN };

    public enum LorlemexExceptionType
    {
        CouldNotLoadPanelError,
        IdentifyPanelError,
        IdentifyAssayError,
        ExtCtrlMissingError,
        ControlMissingError,
        SampleNotFoundError,
        PanelMissingError,
        PluginError,
        ExportError,
        UnsupportedInput,
        MissingSampleControlfile,
        NoValidPanelTypeIsProvided,
        FailedLoadingPlate,
        NotSupportedStudyFileExtension,
        MultiplePanelsNotAllowed
    }
    /// <summary>
    /// The tags Double=0, Float=1, Int=2 and String=3 are written to plate files, so their order is
    /// part of the format.
    /// </summary>
    public enum CustomValue { Double, Float, Int, String}
    public enum DataType
    {
        Unknown,
        Int,
        Float,
        String,
        Section
    }

    [System.Flags]
    public enum TableEdges
    {
        None = 0,
        Above = 1,
        Below = 2,
        Left = 3,
        Right = 4,
        Horizontal = 5,
        Vertical = 6,
        BelowHeader = 7
    }

    /// <summary>
    /// Json.NET serializes these by name through StringEnumConverter, so renaming a member changes
    /// the JSON.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum PanelType
    {
        None = 0,
        Target96,
        Target48,
        Focus,
        Flex,
        FlexFootprint
    }

    /// <summary>
    /// Each member is a separate bit, so members can be combined; for example, Top | Left is 5.
    /// </summary>
    public enum AnchorStyles
    {
        None = 0x0,
        Top = 0x1,
        Bottom = 0x2,
        Left = 0x4,
        Right = 0x8,
    }

    /// <summary>
    /// Stored in plate files as an Int16; the Display attributes give readable names to some
    /// members.
    /// </summary>
    public enum NormalisationMethod
    {
        None = 0,
        [System.ComponentModel.DataAnnotations.Display(Name = "IPC Normalized")]
        IPCNormalised,
        [System.ComponentModel.DataAnnotations.Display(Name = "Intensity Normalized")]
        IntensityNormalised,
        ControlNormalised,
        Mixed,
        [System.ComponentModel.DataAnnotations.Display(Name = "Intensity Normalized (v.2)")]
        SampleIntensityNormalized,
        [System.ComponentModel.DataAnnotations.Display(Name = "Calibrator Normalized")]
        CalibratorNormalized,
        NgsPlateControlNormalized,
        NgsIntensityNormalized
    }

    /// <summary>
    /// Each member is a separate bit, so statuses combine; for example, BelowLOD | BelowLLOQ is 9.
    /// </summary>
    [System.Flags]
    public enum LODStatus
    {
        None = 0,
        BelowLOD = 1,
        AboveLOD = 2,
        BelowParamA = 4,
        BelowLLOQ = 8,
        AboveULOQ = 16,
        GreaterOrEqualMaxLOD = 32
    }
}
