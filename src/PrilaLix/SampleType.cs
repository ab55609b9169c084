/*
 * Defines a closed set of sample kinds as shared instances, each with a numeric id, a display name
 * and a type name used for lookups. The constructors are private, so the static properties are the
 * only instances and callers compare them by reference. List returns all sixteen, and the From
 * methods search it by id or by type name. The CSV lookup also checks the type against the panel
 * kind. Two read-only lists group the control types.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PrilaLix
{
    public class SampleType : ISampleType
    {
        /// <summary>
        /// Uses the display name as the type name too, as for Sample, IPC, Control, QC and Any.
        /// </summary>
        private SampleType(int id, string name)
        {
            Id = id;
            Name = name;
            TypeName = name;
        }
        
        /// <summary>
        /// Used where the display name has spaces or punctuation: typeName is the lookup form, as
        /// with "Neg. Ctrl." and "NegCtrl".
        /// </summary>
        private SampleType(int id, string name, string typeName)
        {
            Id = id;
            Name = name;
            TypeName = typeName;
        }

        /// <summary>
        /// Builds a new list on each call. Enumeration follows this order, not the Id order.
        /// </summary>
        public static IEnumerable<ISampleType> List()
        {
            return new List<ISampleType>{
                Sample,
                IPC,
                NegCtrl,
                NotUsed,
                Control,
                Control1,
                Control2,
                Control3,
                Control4,
                Calibrator,
                CalibratorA,
                CalibratorB,
                CalibratorC,
                ReferenceControl,
                QC,
                Any};
        }

        /// <summary>
        /// Single throws if no type has the id, so ids must stay unique; an unknown id such as 16
        /// raises an exception rather than returning null.
        /// </summary>
        public static ISampleType FromId(int id)
        {
            return List().Single(s => s.Id == id);
        }

        /// <summary>
        /// Matches TypeName exactly and case-sensitively, not Name: "NegCtrl" finds NegCtrl, but
        /// "Neg. Ctrl." throws.
        /// </summary>
        public static ISampleType FromTypeName(string typename)
        {
            return List().Single(s => s.TypeName == typename);
        }

        /// <summary>
        /// Compares type names ignoring case, and a null or unknown name yields NotUsed instead of
        /// throwing; for example "calibratora" gives CalibratorA. The result is then checked
        /// against the panel and may still throw.
        /// </summary>
        public static ISampleType FromTypeNameCsv2(string sampleTypeName, PanelType panelType)
        {
            var res = List().SingleOrDefault(s => s.TypeName.ToUpper() == sampleTypeName?.ToUpper()) ?? SampleType.NotUsed;
            ValidatePanel(res, panelType);
            return res;
        }

        /// <summary>
        /// Rejects Calibrator on Target96 or Focus panels, IPC on any panel other than Target96,
        /// and plain Control on Focus; every other pairing passes. For example, IPC with Focus
        /// throws "IPC is not a valid sample type for: Focus".
        /// </summary>
        static void ValidatePanel(ISampleType sampleType, PanelType panelType)
        {
            bool isValid = true;
            if (sampleType == SampleType.Calibrator)
            {
                if (panelType == PanelType.Target96 || panelType == PanelType.Focus)
                {
                    isValid = false;
                }
            }
            if (sampleType == SampleType.IPC && panelType != PanelType.Target96)
            {
                isValid = false;
            }
            if (sampleType == SampleType.Control && panelType == PanelType.Focus)
            {
                isValid = false;
            }

            if (!isValid)
            {
                throw new System.Exception($"{sampleType.Name} is not a valid sample type for: {panelType}");
            }
        }
        public static ISampleType Sample { get; } = new SampleType(0, "Sample");
        public static ISampleType IPC { get; } = new SampleType(1, "IPC");
        public static ISampleType NegCtrl { get; } = new SampleType(2, "Neg. Ctrl.", "NegCtrl");
        public static ISampleType NotUsed { get; } = new SampleType(3, "Not Used", "NotUsed");
        public static ISampleType Control { get; } = new SampleType(4, "Control");
        public static ISampleType CalibratorA { get; } = new SampleType(5, "Calibrator A", "CalibratorA");
        public static ISampleType CalibratorB { get; } = new SampleType(6, "Calibrator B", "CalibratorB");
        public static ISampleType CalibratorC { get; } = new SampleType(7, "Calibrator C", "CalibratorC");
        public static ISampleType ReferenceControl { get; } = new SampleType(8, "Reference Control", "ReferenceControl");
        public static ISampleType QC { get; } = new SampleType(9, "QC");
        public static ISampleType Any { get; } = new SampleType(10, "Any");
        public static ISampleType Control1 { get; } = new SampleType(11, "Control 1", "Control1");
        public static ISampleType Control2 { get; } = new SampleType(12, "Control 2", "Control2");
        public static ISampleType Control3 { get; } = new SampleType(13, "Control 3", "Control3");
        public static ISampleType Control4 { get; } = new SampleType(14, "Control 4", "Control4");

        public static ISampleType Calibrator { get; } = new SampleType(15, "Calibrator", "Calibrator");


        /// <summary>
        /// Static initializers run in text order, so these lists must stay below the properties
        /// they reference; placed above them, they would capture nulls.
        /// </summary>
        public static readonly IList<ISampleType> AllControlTypes = new
          ReadOnlyCollection<ISampleType>(
            new List<ISampleType>
            {
                Control,
                Control1,
                Control2,
                Control3,
                Control4
            });

        /// <summary>
        /// Leaves out plain Control, in line with ValidatePanel refusing Control on Focus panels.
        /// </summary>
        public static readonly IList<ISampleType> FocusControlTypes = new
          ReadOnlyCollection<ISampleType>(
            new List<ISampleType>
            {
                Control1,
                Control2,
                Control3,
                Control4
            });

        /// <summary>
        /// FromId matches on Id; FromTypeName and FromTypeNameCsv2 match on TypeName.
        /// </summary>
        public int Id { get; }
        public string Name { get; }
        public string TypeName { get; }
    }

}
