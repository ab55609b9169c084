/*
 * Holds one assay's settings as plain settable properties. Nothing here checks or derives values,
 * so any rule linking them, such as the control flags or the A–D parameters, lives in the code
 * that fills or reads the object.
 */
namespace Pelmemex.Blackberry.ViewModels
{
    public class AssayVM
    {
        public string Name { get; set; }
        public int Index { get; set; }
        public int InletIndex { get; set; }
        public int PlateRow { get; set; }
        public int PlateColumn { get; set; }
        public string ShortName { get; set; }
        public string DisplayName { get; set; }
        public int DisplayIndex { get; set; }
        /// <summary>
        /// CtrlIndex defaults to -1 rather than 0, so an assay never given a control index can be
        /// told apart from one at index 0.
        /// </summary>
        public int CtrlIndex { get; set; } = -1;
        public string LorlemexId { get; set; }

        public bool IsInternalControl { get; set; }
        public bool IsDetCtrl { get; set; }
        public bool IsIncCtrl { get; set; }
        public bool IsExtCtrl { get; set; }

        public bool Obsolete { get; set; }

        /// <summary>
        /// MaxLOD is nullable, so a missing limit reads as null rather than 0.
        /// </summary>
        public double? MaxLOD { get; set; }

        public double LowerLimitQuantification { get; set; }
        public double UpperLimitQuantification { get; set; }

        public bool UseCalLow { get; set; }
        public bool UseCalMedium { get; set; }
        public bool UseCalHigh { get; set; }

        public double ParameterA { get; set; }
        public double ParameterB { get; set; }
        public double ParameterC { get; set; }
        public double ParameterD { get; set; }
    }
}
