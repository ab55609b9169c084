/*
 * Stores a study project as a zip archive at FilePath. The archive holds the serialized project as
 * study.oaf, its auxiliary data as auxilary.dat, and any extra or Q100 files added alongside. Each
 * method opens and disposes the archive on its own, so changes are written when that method
 * returns. FilePath must be set before any call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using PrilaLix;

namespace Pelmemex.Blackberry.FileFormats
{
    public class StudyFile
    {
        /// <summary>
        ///   <para>Full path of NPX project. Also used for updating NPX project.</para>
        /// </summary>
        public string FilePath { get; set; }

        ///<summary>
        ///Saves experiment data to NPX project.
        ///</summary>
        ///<param name="proj">project to save.</param>
        public void SaveProjectToFile(Project proj)
        {
            // A missing archive is first created empty so the Update open below has a zip to work
            // on.
            if (!File.Exists(this.FilePath))
            {
                this.CreateNPXFile();
            }

            using (ZipArchive archive = ZipFile.Open(this.FilePath, ZipArchiveMode.Update))
            {

                // Deleting first makes GetEntry below return null, so a fresh entry is always
                // created. Each save therefore starts from an empty entry rather than writing over
                // the old content.
                archive.GetEntry("study.oaf")?.Delete();
                var archiveFile = archive.GetEntry("study.oaf");

                if (archiveFile == null)
                {
                    archiveFile = archive.CreateEntry("study.oaf", CompressionLevel.Optimal);
                }

                proj.Save(archiveFile.Open());

                // auxilary.dat is replaced the same way, after study.oaf.
                archive.GetEntry("auxilary.dat")?.Delete();
                var auxFile = archive.GetEntry("auxilary.dat");

                if (auxFile == null)
                {
                    auxFile = archive.CreateEntry("auxilary.dat", CompressionLevel.Optimal);
                }

                proj.SaveAuxilaryFile(auxFile.Open());
            }
        }

        /// <summary>
        /// Adds each existing file at the archive root under its file name, replacing any entry of
        /// that name. Null, empty or missing paths are skipped without error. Two inputs with the
        /// same file name, such as a\x.csv and b\x.csv, leave only the second.
        /// </summary>
        public void AddExtraFile(IEnumerable<string> fileFullPaths)
        {
            using (ZipArchive archive = ZipFile.Open(this.FilePath, ZipArchiveMode.Update))
            {
                foreach (string file in fileFullPaths)
                {
                    if (!String.IsNullOrEmpty(file) && File.Exists(file))
                    {
                        archive.GetEntry(Path.GetFileName(file))?.Delete();
                        archive.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
                    }
                }
            }
        }

        ///<summary>
        ///Reads experiment data from NPX project.
        ///</summary>
        ///<param name="proj">project that will be loaded.</param>
        public List<Plate> ReadOAFProject(Project proj)
        {
            if (!File.Exists(this.FilePath))
            {
                throw new StudyFileException("NPX archive not found");
            }

            using (ZipArchive archive = ZipFile.Open(this.FilePath, ZipArchiveMode.Read))
            {
                var archiveFile = archive.GetEntry("study.oaf");

                // proj.OpenFile builds the plate list before the using block disposes the archive,
                // so all reading of the entry stream must finish within that call.
                return proj.OpenFile(archiveFile.Open(), archiveFile.Name);
            }

        }

        public void ReadAuxilaryData(Project proj)
        {
            if (!File.Exists(this.FilePath))
            {
                throw new StudyFileException("NPX archive not found");
            }

            using (ZipArchive archive = ZipFile.Open(this.FilePath, ZipArchiveMode.Read))
            {
                var archiveFile = archive.GetEntry("auxilary.dat");

                // A project without auxilary.dat is accepted and nothing is loaded.
                if (archiveFile != null)
                {
                    proj.LoadAuxilaryFile(archiveFile.Open(), archiveFile.Name);
                }
            }

        }

        /// <summary>
        /// Names of entries ending in .zip or .q100 in any case. ToList copies them before the
        /// archive closes, and each access reopens the file.
        /// </summary>
        public IEnumerable<string> Q100FileList
        {
            get
            {
                using (ZipArchive archive = ZipFile.Open(this.FilePath, ZipArchiveMode.Read))
                {
                    return archive.Entries.Where(x => Path.GetExtension(x.FullName).ToLower() == ".zip" || Path.GetExtension(x.FullName).ToLower() == ".q100").Select(x => x.FullName).ToList();
                }
            }
        }

        ///<summary>
        ///Creates empty NPX project file. Will overwrite existing file.
        ///</summary>
        public void CreateNPXFile()
        {
            if (String.IsNullOrWhiteSpace(this.FilePath))
            {
                throw new StudyFileException("NPX path not provided");
            }

            // The empty using block writes a zip with no entries.
            using (ZipArchive archive = ZipFile.Open(this.FilePath, ZipArchiveMode.Create))
            {
            }
        }

        /// <summary>
        /// Unlike AddExtraFile, refuses to replace an existing entry; archivePath may include
        /// folders.
        /// </summary>
        public void InsertFile(string filePath, string archivePath)
        {
            using (ZipArchive archive = ZipFile.Open(this.FilePath, ZipArchiveMode.Update))
            {
                if (archive.GetEntry(archivePath) != null)
                {
                    throw new StudyFileException("Entry already exists");
                }

                archive.CreateEntryFromFile(filePath, archivePath);
            }
        }

        public class StudyFileException : Exception
        {
            public StudyFileException(string msg) : base(msg)
            {

            }
        };

    }
}
