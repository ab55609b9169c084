/*
 * Static helpers for panel definitions. They select and list the panels of the open study, list
 * user and default panels, and add or delete user panel XML files in the Datafiles folder under
 * the user data path. Study operations need a study with a current project and lock the study data
 * object. Application-data operations lock the application data object. Importing or removing a
 * panel file changes the loaded panel set, then calls ReloadAffectedQCFiles, which removes and
 * reloads each QC control file whose panel short name matches an affected Focus panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelmemex.Blackberry.ViewModels;
using System.IO;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.Translation;
using PrilaLix;
using Pelmemex.Blackberry.Helpers;
namespace Pelmemex.Blackberry.BusinessLogic
{
    public static class PanelUtils
    {
        /// <summary>
        /// Refreshes the QC control files tied to the given panels against the panels now loaded.
        /// appData must be a BlackberryApplicationData, or the cast throws InvalidCastException.
        /// </summary>
        private static void ReloadAffectedQCFiles(IEnumerable<Panel> panels, IBlackberryAppData appData)
        {
            // Only Focus panels are considered. Ordering by descending version before grouping
            // keeps the highest version of each short name, so each short name's QC files are
            // reloaded once.
            foreach (var addedPanel in panels.Where(p => p.PanelType == PanelType.Focus).OrderByDescending(p => p.Version).GroupBy(p => p.ShortName).Select(p => p.First()))
            {
                // Short names are compared ignoring case, so a QC file for "abc" is reloaded for
                // panel "ABC". ToList takes a snapshot before the body removes and reloads files.
                foreach (var affectedQCFile in appData.AllQCControls.Where(x => x.PanelShortName.ToUpper() == addedPanel.ShortName.ToUpper()).ToList())
                {
                    // The lock is taken for each file, so the removal and reload of one file
                    // happen together.
                    lock (appData)
                    {
                        appData.RemoveQCControlDataFile(affectedQCFile.FileName);
                        QCSampleHelper.LoadQCControlFile(((BlackberryApplicationData)appData), affectedQCFile.QCFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Only the panel's Guid is stored, and GetSelectedPanels later uses it as a filter.
        /// </summary>
        public static void SelectPanel(PanelVM panel, IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
                throw new ArgumentException("No study opened");

            lock (studyData)
            {
                studyData.SelectedPanel = panel.Guid;
            }
        }

        public static IEnumerable<PanelVM> GetSelectedPanels(IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
                throw new ArgumentException("No study opened");

            lock (studyData)
            {
                var panels = PanelTranslator.GetPanelVMsFromOlink(studyData.CurrentProject);
                // Guid.Empty means nothing is selected, so every panel of the project is returned.
                // Otherwise only panels whose Guid matches are returned.
                if (studyData.SelectedPanel != Guid.Empty)
                    return panels.Where(x => x.Guid == studyData.SelectedPanel);
                return panels;
            }
        }

        public static void ImportPanelDatafile(string filePath, IBlackberryAppData appData, string userDataPath)
        {
            lock (appData)
            {
                // The folder is created on demand, so the first import works on a fresh user
                // folder.
                var newFilePath = Path.Combine(userDataPath, "Datafiles");
                if (!Directory.Exists(newFilePath))
                    Directory.CreateDirectory(newFilePath);

                var newFullFilePath = Path.Combine(newFilePath, Path.GetFileName(filePath));

                // This check runs before any reading or loading, so a name clash leaves the loaded
                // panel data unchanged.
                if (File.Exists(newFullFilePath))
                    throw new Exception("Panel Data File already exists");

                var fileContents = File.ReadAllText(filePath);
                // Panels are loaded before the copy, so if loading throws, the file is never
                // placed in Datafiles.
                var panels = appData.LoadPanelDataFileXML(fileContents, newFullFilePath, true);
                // An XML without a panel definition loads nothing: it is refused, not copied.
                if (!panels.Any())
                    throw new BBInputException("The file holds no panel definition");

                ReloadAffectedQCFiles(panels, appData);

                File.Copy(filePath, newFullFilePath);
            }
        }

        public static void RemovePanelDatafile(string filePath, IBlackberryAppData appData, string userDataPath)
        {
            lock (appData)
            {
                var newFilePath = Path.Combine(userDataPath, "Datafiles");
                if (!Directory.Exists(newFilePath))
                    Directory.CreateDirectory(newFilePath);

                // Here filePath is a file name without extension, so "x" becomes Datafiles/x.xml.
                var newFullFilePath = Path.Combine(newFilePath, filePath + ".xml");

                if (!File.Exists(newFullFilePath))
                    throw new Exception("Panel Data File does not exists");

                File.Delete(newFullFilePath);

                // The panels that RemoveUserPanelDataFileXML returns decide which QC files are
                // reloaded.
                ReloadAffectedQCFiles(appData.RemoveUserPanelDataFileXML(filePath), appData);
            }
        }

        public static PanelVM GetStudyPanel(string guid, IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
                throw new ArgumentException("No study opened");

            lock (studyData)
            {
                // AllPanels is searched across all of its inner dictionaries. The match uses the
                // GUID's string form, so guid must be given in that same format.
                var panel = studyData.CurrentProject.AllPanels.SelectMany(x => x.Value.Values).FirstOrDefault(x => x.GUID.ToString() == guid);
                if (panel == null)
                    throw new ArgumentException("Could not locate panel: " + guid);
                return PanelTranslator.GetPanelVMFromOlink(panel, studyData.CurrentProject);
            }
        }

        /// <summary>
        /// User panels come first with SystemPanel false, then default panels with SystemPanel
        /// true. The list is built entirely under the lock.
        /// </summary>
        public static IEnumerable<PanelVM> GetAllPanelInfos(IBlackberryAppData appData)
        {
            lock (appData)
            {
                List<PanelVM> panels = new List<PanelVM>();
                foreach(var panel in appData.UserPanels)
                {
                    var vm = PanelTranslator.GetPanelInfoVMFromOlink(panel);
                    vm.SystemPanel = false;
                    panels.Add(vm);
                }

                foreach (var panel in appData.DefaultPanels)
                {
                    var vm = PanelTranslator.GetPanelInfoVMFromOlink(panel);
                    vm.SystemPanel = true;
                    panels.Add(vm);
                }

                return panels;
            }
        }

        public static IEnumerable<PanelVM> GetStudyPanels(IStudyData studyData)
        {
            // Unlike the other study methods, a missing study returns null here instead of
            // throwing, so callers must check for null.
            if (studyData == null || studyData.CurrentProject == null)
                return null;

            lock (studyData)
            {
                return PanelTranslator.GetPanelVMsFromOlink(studyData.CurrentProject);
            }
        }
    }
}
