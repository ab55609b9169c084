/*
 * Holds the state of one user's open study: the Project, its StudyFile archive and the current
 * selections. Opening, creating, clearing and closing a study replace the project and archive and
 * reset every selection. Saving writes the project and adds the source files of non-default panels
 * used by its plates. InsertStudyFile and SaveStudy need a study to be open first.
 */
namespace Pelmemex.Blackberry.Data
{
    using global::Pelmemex.Blackberry.FileFormats;
    using global::Pelmemex.Blackberry.Interfaces;
    using PrilaLix;
    using PrilaLix.Interface;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class StudyData : IStudyData
    {
        public StudyData(string tempDataPath)
        {
            TempDataPath = tempDataPath;
        }

        public List<System.Guid> SelectedSamples { get; } = new List<System.Guid>();

        /// <summary>
        /// Maps one Guid to one selected run Guid; SelectedRuns holds the multi-select form. Both
        /// are emptied by ResetSelections.
        /// </summary>
        public Dictionary<System.Guid, System.Guid> SelectedRun { get; } = new Dictionary<System.Guid, System.Guid>();

        public Dictionary<System.Guid, List<System.Guid>> SelectedRuns { get; } = new Dictionary<System.Guid, List<System.Guid>>();

        private User olinkUser;
        public User OlinkUser 
        { 
            get
            {
                if (olinkUser == null)
                {
                    olinkUser = new User(Environment.UserDomainName + "\\" + Environment.UserName);
                }

                return olinkUser;
            }
        }

        public string TempDataPath { get; private set; }

        public Project CurrentProject { get; private set; }

        public StudyFile CurrentArchive { get; private set; }

        public Guid SelectedPanel { get; set; }

        public Guid SelectedQCControl { get; set; }


        void ResetSelections()
        {
            SelectedPanel = Guid.Empty;
            SelectedRun.Clear();
            SelectedRuns.Clear();
            SelectedSamples.Clear();

            SelectedQCControl = Guid.Empty;

        }

        /// <summary>
        /// Opens the project from path. The archive it will save to sits in the same folder with
        /// the same name and a .npx extension; for example, C:\data\run.oaf gives C:\data\run.npx.
        /// </summary>
        public void LoadOAFProject(string path, IAppData appData)
        {
            GC.Collect();

            string archivePathToWrite = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)) + ".npx";
            
            CurrentArchive = new StudyFile
            {
                FilePath = archivePathToWrite
            };

            CurrentProject = new Project(OlinkUser, appData, PanelType.None);

            CurrentProject.OpenFile(path);

            ResetSelections();
        }

        /// <summary>
        /// Here the archive is the file at path itself, and the project is filled from it. Both the
        /// project data and the auxiliary data are read before the selections are reset.
        /// </summary>
        public void LoadStudy(string path, IAppData appData)
        {

            GC.Collect();

            CurrentArchive = new StudyFile
            {
                FilePath = path
            };

            CurrentProject = new Project(OlinkUser, appData, PanelType.None);
            CurrentArchive.ReadOAFProject(CurrentProject);
            CurrentArchive.ReadAuxilaryData(CurrentProject);

            ResetSelections();

        }

        /// <summary>
        /// Drops the references without disposing the project, unlike CloseStudy.
        /// </summary>
        public void ClearStudy()
        {
            GC.Collect();

            CurrentArchive = null;
            CurrentProject = null;

            ResetSelections();
        }

        public void InsertStudyFile(string path)
        {
            CurrentArchive.InsertFile(path, Path.GetFileName(path));
        }

        /// <summary>
        /// Rejects PanelType.None before touching the current study, so a failed call leaves the
        /// open study in place.
        /// </summary>
        public void NewStudy(string archivePath, string name, PanelType panelTtype, IAppData appData)
        {
            GC.Collect();

            if (panelTtype == PanelType.None)
            {
                throw new LorlemexException("None Product/(panletype) is provided", LorlemexExceptionType.NoValidPanelTypeIsProvided);
            }

            CurrentArchive = new StudyFile
            {
                FilePath = archivePath
            };

            CurrentProject = new Project(OlinkUser, appData, panelTtype);
            CurrentProject.Name = name;
            ResetSelections();
        }

        private string GetSelecteUserPanelFileName()
        {
            // Flattens the nested panel collections and returns the full path of the selected
            // panel when it did not come from "default", or null otherwise.
            return CurrentProject.AllPanels.SelectMany(x => x.Value).Select(x => x.Value).FirstOrDefault(x => x.GUID == SelectedPanel && x.SourceFileName != "default")?.SourceFileFullPath;
        }

        private IEnumerable<string> GetAllUserPanelFilesFromPlates()
        {
            // Distinct keeps each panel file once even when several plates share a panel.
            return CurrentProject.Plates.Where(p => p.Panel.SourceFileName != "default").Select(x => x.Panel.SourceFileFullPath).Distinct();
        }

        /// <summary>
        /// Writes the project first, then attaches the source files of user panels. It then marks
        /// the project saved and returns true whenever no exception is thrown.
        /// </summary>
        public bool SaveStudy()
        {
            CurrentArchive.SaveProjectToFile(CurrentProject);
            
            var allUserPanels = GetAllUserPanelFilesFromPlates();
            
            if (allUserPanels is not null && allUserPanels.Any())
            {
                CurrentArchive.AddExtraFile(allUserPanels);
            }
            
            CurrentProject.IsSaved = true;

            return true;
        }

        public void CloseStudy()
        {
            // The finally block clears the project and archive even if Dispose throws. The
            // collection still runs only when no exception escapes.
            try
            {
                ResetSelections();

                CurrentProject?.Dispose();
            }
            finally
            {
                CurrentProject = null;
                CurrentArchive = null;
            }

            GC.Collect();
        }

    }

    public class UserCustomCertificate
    {
        public string LogoFilePath { get; set; }
        public string LabName { get; set; }
    }


    /// <summary>
    /// Nullable LastConnected and RunCount let an instrument carry no connection or run data.
    /// </summary>
    public class RemoteInstrumentConfig
    {
        public string HostName { get; set; }
        public string Status { get; set; }
        public DateTime? LastConnected { get; set; }
        public int? RunCount { get; set; }
    }

}
