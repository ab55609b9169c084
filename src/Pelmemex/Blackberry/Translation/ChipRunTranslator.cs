/*
 * Turns PrilaLix plates into ChipRunVM view models. It can build one view model per chip barcode
 * for a whole project, or one for a single plate. Both extension methods copy the same run
 * metadata fields. The project variant takes those fields from the first plate of each barcode
 * group and lists every plate name of the group in Runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelmemex.Blackberry.ViewModels;
using PrilaLix;
using ChipRunVM = Pelmemex.Blackberry.ViewModels.ChipRunVM;

namespace Pelmemex.Blackberry.Translation
{
    public static class ChipRunTranslator
    {
        /// <summary>
        /// Groups plates by ChipBarcode in the order each barcode first appears. For example,
        /// plates A and B on chip X and plate C on chip Y give two view models, with Runs {A, B}
        /// and {C}. Metadata comes only from the first plate of a group, so differing values on
        /// later plates are not carried over. RunName is not set here, unlike in the single-plate
        /// overload. A project with no plates gives an empty list.
        /// </summary>
        public static IEnumerable<ChipRunVM> GetChipRunVMFromOlink(this PrilaLix.Project proj)
        {
            var chipRunViewModelList = new List<ViewModels.ChipRunVM> { };
            foreach (var group in proj.Plates.GroupBy(x => x.ChipBarcode))
            {
                var first = group.First();
                // RunTime is stored as total seconds, so a run of 1 min 30 s becomes 90.
                ChipRunVM vm = new ChipRunVM
                {
                    Runs = group.Select(x => x.Name).ToArray(),
                    Panel = first.Panel.Name,
                    PanelVersion = first.Panel.Version,
                    Barcode = first.ChipBarcode,
                    ProbeType = first.ProbeType,
                    RunDate = first.RunDate,
                    ChipRunFile = first.PelmemexFile,
                    ApplicationBuild = first.ApplicationBuild,
                    ApplicationVersion = first.ApplicationVersion,
                    Instrument = first.InstrumentName,
                    RunTime = first.RunTime.TotalSeconds,
                    BaselineCorrectionMethod = first.BaselineCorrectionMethod,
                    QualityThreshold = first.QualityThreshold,
                    ReferenceDye = first.ReferenceDye,
                    ReagentPlateBarcode = first.ReagentPlateBarcode,
                    SamplePlateBarcode = first.SamplePlateBarcode
                };
                vm.IFC = first.IFCFormat;
                chipRunViewModelList.Add(vm);
            }
            return chipRunViewModelList;
        }

        /// <summary>
        /// Single-plate variant: Runs holds just this plate's name, and RunName and IFC are filled
        /// directly in the initializer.
        /// </summary>
        public static ChipRunVM GetChipRunVMFromOlink(this PrilaLix.Plate plate)
        {
            ChipRunVM vm = new ViewModels.ChipRunVM
            {
                Runs = new string[] { plate.Name },
                RunName = plate.RunName,
                Panel = plate.Panel.Name,
                PanelVersion = plate.Panel.Version,
                Barcode = plate.ChipBarcode,
                ProbeType = plate.ProbeType,
                RunDate = plate.RunDate,
                ChipRunFile = plate.PelmemexFile,
                ApplicationBuild = plate.ApplicationBuild,
                ApplicationVersion = plate.ApplicationVersion,
                Instrument = plate.InstrumentName,
                RunTime = plate.RunTime.TotalSeconds,
                BaselineCorrectionMethod = plate.BaselineCorrectionMethod,
                QualityThreshold = plate.QualityThreshold,
                ReferenceDye = plate.ReferenceDye,
                ReagentPlateBarcode = plate.ReagentPlateBarcode,
                SamplePlateBarcode = plate.SamplePlateBarcode,
                IFC = plate.IFCFormat
            };

            return vm;
        }
    }
}
