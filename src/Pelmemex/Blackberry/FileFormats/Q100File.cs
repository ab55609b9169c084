/*
 * Validates and reads Q100 result archives. These are zip files that carry an integrity.dat list
 * of tab-separated entry names and keyed hashes. ValidateCompressedFileChecksums hashes the CSV
 * entries of an archive with a password-keyed Checksum and records each entry that matches.
 * GetDatafileStream refuses any data entry that was not recorded, so validation must run first on
 * the same instance. The same password decrypts .csvx data entries. A static variant checks one
 * loose file against an integrity.dat in its own folder, and GetRunInfo reads optional run
 * metadata from runinfo.json.
 */
using System.Collections.Generic;
using System.IO.Compression;
using Pelmemex.Core.Integrity;
using Newtonsoft.Json;

namespace Pelmemex.Blackberry.FileFormats
{
    using System;
    using System.IO;
    using System.Linq;

    public class Q100File
    {

        /// <summary>
        /// Keys the checksum hash and also decrypts .csvx entries in GetDatafileStream.
        /// </summary>
        private readonly string integrityPassword;

        /// <summary>
        /// Lowercased full names of archive entries whose hash matched integrity.dat. Code in this
        /// class only adds to the list, so entries validated by earlier calls on this instance
        /// still count.
        /// </summary>
        private readonly List<string> checksumValidedEntries = new List<string>();

        public Q100File(string password)
        {
            this.integrityPassword = password;

        }

        /// <summary>
        /// Returns false when integrity.dat is absent or any listed CSV entry's hash differs.
        /// Returns true only when at least one entry is recorded as validated.
        /// </summary>
        public bool ValidateCompressedFileChecksums(string filePath)
        {
            using (ZipArchive archive = ZipFile.OpenRead(filePath))
            {
                var integrityFile = archive.Entries.FirstOrDefault(x => x.FullName.ToLower() == "integrity.dat");

                if (integrityFile == null)
                {
                    return false;
                }

                Dictionary<string, string> integrityEntries = new Dictionary<string, string>();
                using (TextReader fileReader = new StreamReader(integrityFile.Open()))
                {
                    string line;
                    while ((line = fileReader.ReadLine()) != null)
                    {
                        // Each line must split into exactly two tab-separated fields, name then
                        // hash. For example, "Result_All.csv\tAB12" stores result_all.csv -> ab12,
                        // a line with three fields is ignored, and a repeated name keeps its last
                        // hash.
                        string[] parts = line.Split('\t');
                        if (parts.Length == 2)
                        {
                            integrityEntries[parts[0].ToLower()] = parts[1].ToLower();
                        }
                    }
                }

                Checksum checksum = new Checksum()
                {
                    Password = this.integrityPassword
                };

                foreach (var entry in archive.Entries.Where(x => x.FullName.ToLower() != "integrity.dat"))
                {

                    // .tif entries are never hashed.
                    if (Path.GetExtension(entry.Name).ToLower() == ".tif")
                    {
                        continue;
                    }

                    // This test also passes .csvx, because that extension starts with .csv.
                    if (Path.GetExtension(entry.Name).ToLower().StartsWith(".csv"))
                    {
                        // CSV entries that integrity.dat does not list are passed over without
                        // failing the check; only listed ones are hashed.
                        if (integrityEntries.ContainsKey(entry.FullName.ToLower()))
                        {
                            using (var stream = entry.Open())
                            {
                                using (var memoryStream = new MemoryStream())
                                {
                                    // The entry is buffered into memory before hashing, and a
                                    // single mismatch ends the whole check with false at once.
                                    stream.CopyTo(memoryStream);
                                    if (checksum.CalculateHash(memoryStream) != integrityEntries[entry.FullName.ToLower()])
                                    {
                                        return false;
                                    }
                                    // Recording the name is what later lets GetDatafileStream hand
                                    // out this entry.
                                    this.checksumValidedEntries.Add(entry.FullName.ToLower());
                                }
                            }
                        }
                    }
                }
                return (this.checksumValidedEntries.Count() > 0);
            }
        }

        /// <summary>
        /// Checks one unpacked file against integrity.dat in the same directory, matched by
        /// lowercased file name. A missing integrity.dat, an unlisted file or a hash mismatch gives
        /// false. So does any exception, such as a path with no directory part or an unreadable
        /// file.
        /// </summary>
        public static bool ValidateUncompressedFileChecksums(string filePath, string integrityPassword)
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(Path.GetDirectoryName(filePath));

                var files = folder.GetFiles("integrity.dat");

                if (files == null || files.Length < 1)
                {
                    return false;
                }

                Dictionary<string, string> integrityEntries = new Dictionary<string, string>();
                using (TextReader fileReader = new StreamReader(files[0].FullName))
                {
                    string line;
                    while ((line = fileReader.ReadLine()) != null)
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length == 2)
                        {
                            integrityEntries[parts[0].ToLower()] = parts[1].ToLower();
                        }
                    }
                }

                Checksum checksum = new Checksum()
                {
                    Password = integrityPassword
                };

                if (integrityEntries.ContainsKey(Path.GetFileName(filePath).ToLower()))
                {
                    using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            if (checksum.CalculateHash(memoryStream) == integrityEntries[Path.GetFileName(filePath).ToLower()])
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            { }
            return false;
        }

        /// <summary>
        /// Deserializes runinfo.json with Json.NET. A missing entry or JSON that fails to parse
        /// both give null, and no checksum validation is needed.
        /// </summary>
        public RunInfoData GetRunInfo(ZipArchive archive)
        {
            var archiveFile = archive.Entries.FirstOrDefault(x => x.FullName.ToLower() == "runinfo.json");

            if (archiveFile != null)
            {
                using (var stream = archiveFile.Open())
                {
                    using (TextReader reader = new StreamReader(stream))
                    {
                        try
                        {
                            return JsonConvert.DeserializeObject<RunInfoData>(reader.ReadToEnd());
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the first present of result_all.csvx, result_all.csv and result_heatmap.csv, in
        /// that order. Throws FileNotFoundException if none exists or the chosen one was not
        /// validated on this instance. If result_all.csvx exists but was not validated, the call
        /// throws even when result_all.csv was.
        /// </summary>
        public Stream GetDatafileStream(ZipArchive archive)
        {
            var dataFileEntry = archive.Entries.FirstOrDefault(x => x.FullName.ToLower() == "result_all.csvx");

            if (dataFileEntry == null)
            {
                dataFileEntry = archive.Entries.FirstOrDefault(x => x.FullName.ToLower() == "result_all.csv");
            }

            if (dataFileEntry == null)
            {
                dataFileEntry = archive.Entries.FirstOrDefault(x => x.FullName.ToLower() == "result_heatmap.csv");
            }

            if (dataFileEntry == null)
            {
                throw new FileNotFoundException("Could not locate data file in file");
            }

            if (!this.checksumValidedEntries.Contains(dataFileEntry.FullName.ToLower()))
            {
                throw new FileNotFoundException("Data file checksum not verified");
            }

            // Encrypted entries are decrypted fully into a new MemoryStream and rewound, so the
            // caller reads from the start and owns the returned stream.
            if (Path.GetExtension(dataFileEntry.FullName).ToLower() == ".csvx")
            {
                using (var stream = dataFileEntry.Open())
                {
                    MemoryStream decryptedStream = new MemoryStream();
                    if (Cryptography.DecryptFile(stream, decryptedStream, this.integrityPassword) == false)
                    {
                        throw new FileLoadException("Failed to decrypte data file");
                    }
                    decryptedStream.Position = 0;
                    return decryptedStream;
                }
            }
            else
            {
                // Plain CSV is returned as the live entry stream, which is readable only while the
                // caller's archive stays open.
                return dataFileEntry.Open();
            }
        }

        /// <summary>
        /// Target type for runinfo.json. Json.NET matches JSON keys to these property names without
        /// regard to case, and absent keys leave properties null.
        /// </summary>
        public class RunInfoData
        {
            public string IFCBarcode { get; set; }

            public string RunName { get; set; }

            public string RunNote { get; set; }

            public string AssayType { get; set; }

            public string User { get; set; }
        }
    }
}
