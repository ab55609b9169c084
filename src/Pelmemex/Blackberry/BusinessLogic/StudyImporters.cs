/*
 * Reads Biomark run data files into Plate lists, using one importer per file format. Each importer
 * keeps the StudyImportParameters and IStudySpecification given at construction. Import opens
 * RunInfo.Filename, passes a text reader to Project.ImportBiomarkCSVDataFile, and stamps run
 * metadata on every returned plate. Verify checks the file's checksums using IntegrityPassword.
 * StudyImportFactory picks the importer from a file extension and pairs it with the matching
 * specification from StudySpecificationFactory.
 */
using Pelmemex.Blackberry.FileFormats;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using P11UtilsLibrary.BaseEncoding;
using Pelmemex.Core.Integrity;
using P11UtilsLibrary.EllipticCurve;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PrilaLix;

namespace Pelmemex.Blackberry.BusinessLogic
{
    /// <summary>
    /// Imports plain CSV run files.
    /// </summary>
    public class CsvStudyImport : IStudyImportService
    {
        private StudyImportParameters _parameters;

        public IStudySpecification ImportSpecification { get; }

        public CsvStudyImport(StudyImportParameters parameters, IStudySpecification importStudySpecification)
        {
            _parameters = parameters;
            ImportSpecification = importStudySpecification;
        }

        public List<Plate> Import()
        {
            var plates = new List<Plate>();
            // FileShare.ReadWrite lets the file open even while another process holds it open for
            // writing.
            using (var readStream = new FileStream(_parameters.RunInfo.Filename,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The file is decoded as ISO-8859-1, where each byte maps to exactly one
                // character. Unlike the csvx path, there is no byte-order-mark detection.
                using (var sr = new StreamReader(readStream, Encoding.GetEncoding("ISO-8859-1")))
                {
                    plates = _parameters.Project.ImportBiomarkCSVDataFile(sr, _parameters);
                }
            }
            // The run name comes from the file name, so "C:\runs\Run42.csv" gives "Run42" on every
            // plate.
            plates.ForEach(pt =>
            {
                pt.RunName = Path.GetFileNameWithoutExtension(_parameters.RunInfo.Filename);
            });
            
            return plates;
        }

        public bool Verify()
        {
            // Uses the uncompressed-file checksum check, the same check CsvxStudyImport uses.
            return Q100File.ValidateUncompressedFileChecksums(_parameters.RunInfo.Filename, _parameters.IntegrityPassword);
        }
    }

    /// <summary>
    /// Imports encrypted CSV run files; the whole file is decrypted into memory before parsing.
    /// </summary>
    public class CsvxStudyImport : IStudyImportService
    {
        private StudyImportParameters _parameters;

        public IStudySpecification ImportSpecification { get; }

        public CsvxStudyImport(StudyImportParameters parameters, IStudySpecification importStudySpecification)
        {
            _parameters = parameters;
            ImportSpecification = importStudySpecification;
        }

        public List<Plate> Import()
        {
            var plates = new List<Plate>();
            using (var readStream = new FileStream(_parameters.RunInfo.Filename,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var memStream = new MemoryStream())
                {
                    // Decryption uses IntegrityPassword; a false result becomes a
                    // FileLoadException and no plates are parsed.
                    if (Cryptography.DecryptFile(readStream, memStream, _parameters.IntegrityPassword) == false)
                    {
                        throw new FileLoadException("Failed to decrypt datafile");
                    }
                    // Decryption writes into memStream and leaves its position past the data, so
                    // it is rewound before the reader starts at the first byte.
                    memStream.Position = 0;
                    // This StreamReader uses the default UTF-8 decoding with byte-order-mark
                    // detection, not the ISO-8859-1 used for .csv files.
                    using (var sr = new StreamReader(memStream))
                    {
                        plates = _parameters.Project.ImportBiomarkCSVDataFile(sr, _parameters);
                    }
                    plates.ForEach(pt =>
                    {
                        pt.RunName = Path.GetFileNameWithoutExtension(_parameters.RunInfo.Filename);
                    });
                }
            }
            return plates;
        }

        public bool Verify()
        {
            return Q100File.ValidateUncompressedFileChecksums(_parameters.RunInfo.Filename, _parameters.IntegrityPassword);
        }
    }

    /// <summary>
    /// Imports zipped Q100 packages, reading the data file and the run info from inside the
    /// archive.
    /// </summary>
    public class Q100ZipStudyImport : IStudyImportService
    {
        private readonly StudyImportParameters _parameters;
        public IStudySpecification ImportSpecification { get; }

        public Q100ZipStudyImport(StudyImportParameters parameters, IStudySpecification importStudySpecification)
        {
            _parameters = parameters;
            ImportSpecification = importStudySpecification;
        }

        public List<Plate> Import()
        {
            List<Plate> plates = new List<Plate>();
            var fileDto = new Q100File(_parameters.IntegrityPassword);
            fileDto.ValidateCompressedFileChecksums(_parameters.RunInfo.Filename);
            long fileSize = 0;
            // For projects that are not Part 11, the checksum stays empty and the size stays 0, so
            // every plate gets an empty RunDataID and Q100FileChecksum.
            string fileCheckSum = string.Empty;

            // these can only be calculated in part 11, where we have private encoding key to decode everything
            if (_parameters.Project.IsPart11 == true)
            {
                // The checksum of the whole file is stored as a Base58 string; its first six
                // characters later become RunDataID.
                fileCheckSum = P11UtilsLibrary.BaseEncoding.Base58.Encode(P11UtilsLibrary.EllipticCurve.Ecdsa.FileChecksum(_parameters.RunInfo.Filename));
                using (FileStream fileStream = System.IO.File.Open(_parameters.RunInfo.Filename, FileMode.Open, FileAccess.Read))
                {
                    fileSize = fileStream.Length;
                }
            }

            using (var zip = ZipFile.OpenRead(_parameters.RunInfo.Filename))
            {
                using (var reader = fileDto.GetDatafileStream(zip))
                using (var sr = new StreamReader(reader))
                {
                    plates = _parameters.Project.ImportBiomarkCSVDataFile(sr, _parameters);
                    var runInfo = fileDto.GetRunInfo(zip); //getting the run info from Q100 file.
                    // When the archive has no run info, plates keep whatever values the parser
                    // set, and RunName is not filled from the file name as the CSV importers do.
                    if (runInfo != null)
                    {
                        foreach (Plate p in plates)
                        {
                            p.RunName = runInfo.RunName; //run name originates in UI as the file
                            p.ReviewComments = runInfo.RunNote;
                            // Takes a six-character prefix, so a checksum "3xK9pQr…" gives
                            // "3xK9pQ"; Substring throws if the checksum is shorter than six
                            // characters.
                            p.RunDataID = string.IsNullOrEmpty(fileCheckSum) ? string.Empty : fileCheckSum.Substring(0, 6); // grab the first 6 charcters.
                            p.AssayType = runInfo.AssayType;
                            p.RunUser  = runInfo.User;
                            p.Q100FileChecksum = fileCheckSum;
                            p.Q100FileSizeInBytes = fileSize;
                            p.Q100FilePath = _parameters.RunInfo.Filename;
                        }
                    }
                }
            }
            return plates;
        }

        /// <summary>
        /// Builds its own Q100File, so it does not depend on Import having run first.
        /// </summary>
        public bool Verify()
        {
            Q100File q100File = new Q100File(_parameters.IntegrityPassword);

            return q100File.ValidateCompressedFileChecksums(_parameters.RunInfo.Filename);
        }
    }

    /// <summary>
    /// Holds the parameters that are passed to every importer and specification it creates.
    /// </summary>
    public class StudyImportFactory
    {
        private readonly StudyImportParameters _parameters;

        public StudyImportFactory(StudyImportParameters parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Lowercases the extension, so ".CSV" and ".csv" behave the same; a null fileType throws
        /// NullReferenceException.
        /// </summary>
        public IStudyImportService Create(string fileType)
        {
            var studySpecificationFactory = new StudySpecificationFactory(_parameters.Project, _parameters.UserSession);
            // GetStudyRule accepts the same four extensions and throws ArgumentException for any
            // other, so an unknown type fails here. The default branch below is reached only if
            // the two lists differ.
            var specification = studySpecificationFactory.GetStudyRule(fileType.ToLower());
            switch (fileType.ToLower())
            {
                case ".csv":
                    return new CsvStudyImport(_parameters,specification);
                case ".csvx":
                    return new CsvxStudyImport(_parameters, specification);
                // Both ".zip" and ".q100" use Q100ZipStudyImport, but they get different
                // specifications: ZipImportSpecification and Q100ImportSpecification.
                case ".zip":   //careful zip format and q100 format are also the same type of compression.
                    return new Q100ZipStudyImport(_parameters, specification);
                case ".q100":
                    return new Q100ZipStudyImport(_parameters, specification);
                default:
                    throw new ArgumentException($"Invalid file type: {fileType}");
            }
        }
    }
}
