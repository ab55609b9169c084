/*
 * State of the current study: its user, project, archive, temp folder and the chosen panel, runs
 * and QC control, with operations to create, load, insert, save, clear and close a study.
 */
using Pelmemex.Blackberry.FileFormats;
using Pelmemex.Blackberry.Helpers;
using PrilaLix;
using PrilaLix.Interface;
using System.Collections.Generic;

namespace Pelmemex.Blackberry.Interfaces
{
    public interface IStudyData
    {
        User OlinkUser { get; }
        /// <summary>
        /// ExportSampleTemplates creates this folder when missing and writes temporary JSON exports
        /// into it.
        /// </summary>
        string TempDataPath { get; }
        Project CurrentProject { get; }
        StudyFile CurrentArchive { get; }
        System.Guid SelectedPanel { get; set; }
        Dictionary<System.Guid, System.Guid> SelectedRun { get; }
        Dictionary<System.Guid, List<System.Guid>> SelectedRuns { get; }
        System.Guid SelectedQCControl { get; set; }


        bool SaveStudy();
        void InsertStudyFile(string path);
        void CloseStudy();
        void LoadOAFProject(string path, IAppData appData);
        void LoadStudy(string path, IAppData appData);
        void ClearStudy();
        void NewStudy(string path, string name, PanelType panelTtype, IAppData appData);

    }

}
