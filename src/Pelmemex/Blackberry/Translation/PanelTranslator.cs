/*
 * Extension methods turn PrilaLix panel and assay objects into PanelVM and AssayVM view models.
 * GetAllPanelVMsFromOlink covers every panel in the project's panel collection, while
 * GetPanelVMsFromOlink covers only panels referenced by plates. Both build each entry through
 * GetPanelVMFromOlink, which maps every assay through GetAssayVMFromOlink and then reads the
 * control flags that method sets. GetPanelInfoVMFromOlink is a lighter mapping that keeps assay
 * names only and needs no project.
 */
using Pelmemex.Blackberry.ViewModels;
using PrilaLix;
using System.Collections.Generic;
using System.Linq;

namespace Pelmemex.Blackberry.Translation
{
    public static class PanelTranslator
    {

        /// <summary>
        /// Gets all panel VMs from olink.
        /// </summary>
        /// <param name="proj">The project.</param>
        /// <returns></returns>
        public static IEnumerable<PanelVM> GetAllPanelVMsFromOlink(
            this Project proj)
        {
            List<PanelVM> response = new List<PanelVM>();
            // AllPanels is walked as groups whose Value holds key/value entries of panels, and
            // nothing is deduplicated, so a panel listed in two groups yields two view models.
            foreach (var panelGroup in proj.AllPanels)
            {
                foreach (var panel in panelGroup.Value)
                {
                    response.Add(GetPanelVMFromOlink(panel.Value, proj));
                }
            }

            return response;
        }

        /// <summary>
        /// Gets unique used/loaded panel VMs from olink.
        /// </summary>
        /// <param name="proj">The project.</param>
        /// <returns></returns>
        public static IEnumerable<PanelVM> GetPanelVMsFromOlink(
            this Project proj)
        {
            List<PanelVM> response = new List<PanelVM>();
            foreach (var plate in proj.Plates)
            {
                // Deduplication is by panel Name with a linear scan, so the first plate carrying a
                // name decides the view model, and panels that share a name but differ in GUID
                // collapse into one.
                if (!response.Any(x => x.Name == plate.Panel.Name))
                {
                    response.Add(GetPanelVMFromOlink(plate.Panel, proj));
                }
            }

            return response;
        }

        /// <summary>
        /// Gets the panel information VM from olink.
        /// </summary>
        /// <param name="panel">The panel.</param>
        /// <returns></returns>
        public static PanelVM GetPanelInfoVMFromOlink(
            this Panel panel)
        {            
            PanelVM response = new PanelVM
            {
                Guid = panel.GUID,
                HashCode = panel.HashCode,
                Version = panel.Version,
                Name = panel.Name,
                ShortName = panel.ShortName,
                PanelType = panel.PanelType,
                Category = panel.Category,
                Detection = panel.Detection,
                SourceFile = panel.SourceFileName,
            };

            // Here a panel counts as a system panel only when its source file name is exactly
            // "default", which is a different test from the one GetPanelVMFromOlink uses.
            response.SystemPanel = response.SourceFile == "default";
            response.AssayNames = panel.Assays.Select(x => x.Name).ToList();

            return response;
        }

        /// <summary>
        /// Gets the panel VM from olink.
        /// </summary>
        /// <param name="panel">The panel.</param>
        /// <param name="project">The project.</param>
        /// <returns></returns>
        public static PanelVM GetPanelVMFromOlink(
            this Panel panel, Project project)
        {
            var response = new PanelVM();
            response.Guid = panel.GUID;
            response.HashCode = panel.HashCode;
            response.Version = panel.Version;
            response.Name = panel.Name;
            response.ShortName = panel.ShortName;
            response.PanelType = panel.PanelType;
            response.Category = panel.Category;
            response.Detection = panel.Detection;
            response.IsFocusAbsQuant = panel.IsFocusAbsQuant();
            response.AssayNames = panel.Assays.Select(x => x.Name).ToList();
            // Assays are added in ascending Index order, while AssayNames above keeps the panel's
            // own order.
            foreach (var assay in panel.Assays.OrderBy(x => x.Index))
            {
                response.Assays.Add(GetAssayVMFromOlink(assay));
            }

            // Each control slot takes the ShortName of the flagged assay with the highest
            // CtrlIndex, or null when none is flagged; for example "Inc Ctrl 1" (CtrlIndex 1) and
            // "Inc Ctrl 2" (CtrlIndex 2) give "Inc Ctrl 2". OrderByDescending is stable, so on a
            // tie the assay with the lower Index wins. The flags are set by GetAssayVMFromOlink,
            // so the loop above must run first.
            response.IncCtrlAssay = response.Assays.Where(x => x.IsIncCtrl)
                .OrderByDescending(x => x.CtrlIndex).Select(x => x.ShortName).FirstOrDefault();
            response.DetCtrlAssay = response.Assays.Where(x => x.IsDetCtrl)
                .OrderByDescending(x => x.CtrlIndex).Select(x => x.ShortName).FirstOrDefault();
            response.ExtCtrlAssay = response.Assays.Where(x => x.IsExtCtrl)
                .OrderByDescending(x => x.CtrlIndex).Select(x => x.ShortName).FirstOrDefault();

            response.SourceFile = panel.SourceFileName;
            // A null, empty or whitespace source file name marks a system panel.
            response.SystemPanel =
                string.IsNullOrWhiteSpace(response.SourceFile);

            // True when no plate using this panel's GUID still has its QC review incomplete; a
            // panel that no plate uses also counts as completed.
            response.CompletedQC = !project.Plates.Where(x => x.Panel.GUID == panel.GUID).Any(x => !x.QCReviewComplete);
            
            return response;
        }

        /// <summary>
        /// Gets the assay VM from olink.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <returns></returns>
        public static AssayVM GetAssayVMFromOlink(
            this Assay assay)
        {
            AssayVM response = new AssayVM();
            response.LorlemexId = assay.LorlemexID;
            response.ShortName = assay.ShortName;
            response.DisplayName = assay.ToString();
            response.Name = assay.Name;
            response.Obsolete = assay.Obsolete;
            // NaN in the source becomes null, so the view model holds no value instead of NaN.
            response.MaxLOD = double.IsNaN(assay.MaxLOD) ? null : assay.MaxLOD;
            // Source indexes are zero-based and are exposed one-based, so a source Index of 0
            // becomes 1; InletIndex is shifted the same way.
            response.Index = assay.Index + 1;
            response.DisplayIndex = assay.Index + 1;
            response.LowerLimitQuantification = assay.LLOQ;
            response.UpperLimitQuantification = assay.ULOQ;
            response.InletIndex = assay.InletIndex+1;
            response.IsInternalControl = assay.InternalControl;
            response.UseCalHigh = assay.UseCalHigh;
            response.UseCalLow = assay.UseCalLow;
            response.UseCalMedium = assay.UseCalMedium;
            response.ParameterA = assay.ParameterA;
            response.ParameterB = assay.ParameterB;
            response.ParameterC = assay.ParameterC;
            response.ParameterD = assay.ParameterD;
            response.PlateRow = assay.Row;
            response.PlateColumn = assay.Column;
            response.DisplayIndex = assay.DisplayIndex;
            response.DisplayName = assay.DisplayName;

            // Matching is by case-insensitive prefix. The "inc ctrl 2" test must come before "inc
            // ctrl" because the shorter prefix also matches "Inc Ctrl 2" names; for example "Inc
            // Ctrl 2" gets CtrlIndex 2 while "INC CTRL 1" gets 1. Assays that match no prefix keep
            // the default flags.
            if (assay.ShortName.ToLower().StartsWith("inc ctrl 2"))
            {
                response.IsIncCtrl = true;
                response.CtrlIndex = 2;
            }
            else if (assay.ShortName.ToLower().StartsWith("inc ctrl"))
            {
                response.IsIncCtrl = true;
                response.CtrlIndex = 1;
            }
            else if (assay.ShortName.ToLower().StartsWith("det ctrl"))
            {
                response.IsDetCtrl = true;
                response.CtrlIndex = 1;
            }
            else if (assay.ShortName.ToLower().StartsWith("ext ctrl"))
            {
                response.IsExtCtrl = true;
                response.CtrlIndex = 1;
            }

            return response;
        }

    }
}
