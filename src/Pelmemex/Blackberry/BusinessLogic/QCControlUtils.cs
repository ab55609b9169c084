/*
 * Manages QC control data files kept under a "Datafiles" folder inside userDataPath, and turns QC
 * controls into QCControlVM view models. Import copies the source file into that folder and loads
 * it from there through QCSampleHelper; it deletes the copy again if the load throws or reports an
 * error. Removal first checks that the resolved path stays inside the folder, then drops the entry
 * from appData and deletes the file. The read methods translate QC controls either from app data
 * (all of them or only the valid ones) or from the open study's current project. Each method locks
 * the appData or studyData instance it was given, so calls that share that instance run one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Translation;
using Pelmemex.Blackberry.ViewModels;
using PrilaLix;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public static class QCControlUtils
    {
        public static void ImportQCControlDatafile(
            string filePath,
            string userDataPath,
            IBlackberryAppData appData)
        {
            // Other methods in this class that take the same appData instance also lock on it, so
            // an import and a removal never overlap.
            lock (appData)
            {
                var datafilePath = Path.Combine(userDataPath, "Datafiles");

                if (!Directory.Exists(datafilePath))
                {
                    Directory.CreateDirectory(datafilePath);
                }

                // Only the file name of the source is kept, so "C:\a\lot1.qc" and "D:\b\lot1.qc"
                // map to the same destination file.
                var destFile = Path.Combine(datafilePath, Path.GetFileName(filePath));

                // An existing copy is never overwritten; a second import under the same file name
                // fails here before anything is copied.
                if (File.Exists(destFile))
                {
                    throw new BBInputException("Qc Controle file already exists");
                }

                // The lot is loaded from its copy in Datafiles, so the loaded QC control keeps
                // that path; the copy is removed again when the load fails.
                File.Copy(filePath, destFile);
                string contents;
                try
                {
                    // The loader returns a string: empty means success, and any other text is an
                    // error message (see the check below). If appData is not a
                    // BlackberryApplicationData, the "as" cast passes null.
                    contents = QCSampleHelper.LoadQCControlFile(appData as BlackberryApplicationData, destFile);
                }
                catch
                {
                    // The failed copy is removed so that a retry is not rejected by the
                    // file-exists check above; the bare throw keeps the original exception and its
                    // stack trace.
                    File.Delete(destFile);
                    throw;
                }

                // A non-empty result is treated as a load failure even though no exception was
                // thrown, and the loader's text is appended to the message.
                if (contents.Length > 0)
                {
                    File.Delete(destFile);
                    throw new FileLoadException("Failed to load Focus QC Control Sample file: " + filePath + ". "
                                                + contents);
                }
            }
        }

        /// <summary>
        /// Deletes a QC control file that was imported earlier; filePath is taken as relative to
        /// the Datafiles folder, not as a full path.
        /// </summary>
        public static void RemoveQCControlDatafile(string filePath, string userDataPath, IBlackberryAppData appData)
        {
            lock (appData)
            {
                //check the datafiles directory for this file
                var datafilePath = Path.Combine(userDataPath, "Datafiles");

                //check the directory exists
                if (!Directory.Exists(datafilePath))
                {
                    // A freshly created folder is empty, so the existence check below then fails
                    // and the method throws.
                    Directory.CreateDirectory(datafilePath);
                }

                //check as data file exists
                //destination file
                var destFile = Path.GetFullPath(Path.Combine(datafilePath, filePath));
                // The trailing separator stops a sibling such as "Datafiles2" from passing the
                // prefix test. For example, with root "/u/Datafiles/", filePath "../x.qc" resolves
                // to "/u/x.qc", fails the test and throws.
                var datafileRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(datafilePath)) + Path.DirectorySeparatorChar;

                // Paths that escape the folder and files that do not exist are rejected with the
                // same generic exception.
                if (!destFile.StartsWith(datafileRoot, StringComparison.Ordinal) || !File.Exists(destFile))
                {
                    throw new Exception("Datafile does not exists");
                }

                //remove from list of QCControls
                appData.RemoveQCControlDataFile(filePath);

                // The entry leaves the app data list before the file is deleted, so if the delete
                // throws, the list entry is already gone.
                File.Delete(destFile);
            }
        }
        
        /// <summary>
        /// Throws ArgumentException both when no study is open and when no control matches;
        /// GetStudyQCControls returns null instead.
        /// </summary>
        public static QCControlVM GetStudyQCControl(string guid, IStudyData studyData)
        {
            // Checked before the lock, because locking on a null studyData would throw before the
            // no-study message is reached.
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            // The inner collections of AllQCControls are flattened, and the first control whose
            // GUID text equals guid is taken. The comparison uses == on strings, so it is exact
            // and case-sensitive against whatever GUID.ToString() produces.
            lock (studyData)
            {
                //need threadsafe access on project
                var qCControl = studyData.CurrentProject.AllQCControls
                    .SelectMany(x => x.Value.Values)
                    .FirstOrDefault(x => x.GUID.ToString() == guid);

                if (qCControl == null)
                {
                    throw new ArgumentException("Could not locate qCControl: " + guid);
                }

                return QCControlTranslator.GetQCControlInfoVMFromOlink(qCControl);
            }
        }
        
        /// <summary>
        /// The list is built inside the lock and returned as a separate snapshot, so callers can
        /// enumerate it after the lock is released.
        /// </summary>
        public static IEnumerable<QCControlVM> GetQCControlInfos(IBlackberryAppData appData)
        {
            //need threadsafe access on project
            lock (appData)
            {
                var qCControls = new List<QCControlVM>();

                foreach (var qcControl in appData.AllQCControls)
                {
                    // Each entry is cast to QCControl; an entry of any other type raises
                    // InvalidCastException.
                    var qcControlVM = QCControlTranslator.GetQCControlInfoVMFromOlink((QCControl)qcControl);
                    qCControls.Add(qcControlVM);
                }

                return qCControls;
            }
        }

        /// <summary>
        /// Same as GetQCControlInfos, but it keeps only the controls whose IsValid is true.
        /// </summary>
        public static IEnumerable<QCControlVM> GetValidQCControlInfos(IBlackberryAppData appData)
        {
            //need threadsafe access on project
            lock (appData)
            {
                var qCControls = new List<QCControlVM>();

                //get all the valid qc controls
                var validQCControls = appData.AllQCControls.Where(qccontrol => qccontrol.IsValid);
                
                // The deferred Where is enumerated here, inside the lock, so validity is read
                // under the same lock as the copy.
                foreach (var qcControl in validQCControls)
                {
                    var qcControlVM = QCControlTranslator.GetQCControlInfoVMFromOlink((QCControl)qcControl);
                    qCControls.Add(qcControlVM);
                }

                return qCControls;
            }

        }
        
        /// <summary>
        /// Returns null rather than throwing when there is no study or project; callers must handle
        /// the null.
        /// </summary>
        public static IEnumerable<QCControlVM> GetStudyQCControls(IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                return null;
            }
            lock (studyData)
            {
                return QCControlTranslator.GetAllQCControlVMsFromOlink(studyData.CurrentProject);
            }
        }
    }
}
