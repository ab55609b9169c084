using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelmemex.Blackberry.ConfigStore;
using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Microsoft.AspNetCore.Http;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public static class ServerUtils
    {
        /// <summary>
        /// This method checks if the instrument supports octave (total disc) experiments
        /// </summary>
        public static bool SupportsOctave(IBlackberryAppData appData)
        {
            return appData.OctaveEnabled;
        }
        
        /// <summary>
        /// This method checks how many plates we can show in a heatmap
        /// </summary>
        public static int MaxPlatesToShowInHeatmap(IBlackberryAppData appData)
        {
            return appData.MaxPlatesToShowInHeatmap;
        }

        /// <summary>
        /// This method checks if the instrument supports rnd experiments
        /// </summary>
        public static bool SupportsRnD(IBlackberryAppData appData)
        {
            return appData.RnDEnabled;
        }

        /// <summary>
        /// This method checks purpose field of the licenses file for the input purpose.
        /// </summary>
        public static ReturnClassBool HasActiveLicense(string purpose, IConfigStore<LicenseConfig> licenseConfigStore)
        {
            // The result starts as false with an empty Problem. A non-empty Problem only ever
            // marks missing input, not a missing license.
            var passBackData = new ReturnClassBool();
            passBackData.theBolean = false;
            passBackData.Problem = "";
            
            if (string.IsNullOrEmpty(purpose))
            {
                passBackData.Problem = "License purpose is required";
                return passBackData;
            }

            // This is true only when some license has exactly this purpose (ordinal,
            // case-sensitive ==) and is active. A matching license that is not active does not
            // count.
            passBackData.theBolean =
                    LicenseHelper.GetLicenses(licenseConfigStore).FirstOrDefault(l => l.Purpose == purpose && l.IsActive) !=
                    null
                ? true
                : false;
            return passBackData;
        }
        
        public class ReturnClassBool
        {
            public bool theBolean { get; set; }
            public string Problem { get; set; }
        }

        /// <summary>
        /// This method lists all the licenses
        /// </summary>
        public static LicenseResponseDto[] Licenses(IConfigStore<LicenseConfig> licenseConfigStore)
        {
            // Every license is listed, whether active or not.
            return LicenseHelper.GetLicenses(licenseConfigStore).Select(l => new LicenseResponseDto
            {
                Active = l.IsActive,
                ExpiryDate = l.ExpiryDate,
                Perpetual = l.Perpetual,
                Key = l.LicenseKey,
                Purpose = l.Purpose
            })
                .ToArray();
        }

        
        /// <summary>
        /// This method adds one license
        /// </summary>
        public static ReturnClassBool Licenses(LicenseKeyRequestDto license, IConfigStore<LicenseConfig> licenseConfigStore)
        {
            var passBackData = new ReturnClassBool();
            passBackData.theBolean = false;
            passBackData.Problem = "";
            
            // The ?. operator sends a null request into this branch instead of throwing. Both
            // fields must be non-empty.
            if (string.IsNullOrEmpty(license?.LicenseKey) || string.IsNullOrEmpty(license?.InstrumentName))
            {
                passBackData.Problem = "License Key and Instrument Name are required";
                return passBackData;
            }

            // theBolean is whatever AddLicense reports, and Problem stays empty even when it
            // returns false.
            passBackData.theBolean = LicenseHelper.AddLicense(license.LicenseKey, license.InstrumentName, licenseConfigStore);
            return passBackData;
        }

        
        public sealed class LicenseResponseDto
        {
            public bool Active { get; set; }
            public string Key { get; set; }
            public string Purpose { get; set; }
            public string ExpiryDate { get; set; }
            public bool Perpetual { get; set; }
        }

        public sealed class LicenseKeyRequestDto
        {
            public string LicenseKey { get; set; }
            public string InstrumentName { get; set; }
        }

        
        /// <summary>
        /// This method uploads file and returns the path of the file uploaded
        /// </summary>
        public static object UploadFile(IFormFile file)
        {
            // An empty upload writes nothing and returns null.
            if (file.Length > 0)
            {
                //compose temp file
                var tempPath = Path.Combine(Path.GetTempPath(), "BlackberryTemp");

                //check that directory exists
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                // A random prefix keeps repeated uploads of the same name apart. For example, a
                // random "k3j2h1g0.x9z" and an upload "plate.csv" give "k3j2h1g0-plate.csv".
                // Path.GetFileName drops any directory part the client sent.
                var fileGuid = Path.GetRandomFileName();
                // now we can build the ultimate file name
                var filePath = Path.Combine(tempPath, Path.GetFileNameWithoutExtension(fileGuid) + "-" + Path.GetFileName(file.FileName));

                // FileMode.Create overwrites a file that already has this name.
                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    file.CopyTo(fileStream);
                }
                // The returned FileName includes the random prefix, not only the client's name.
                return new { Path = filePath, FileName = Path.GetFileName(filePath) };
            }

            return null;
        }

        public static byte[] Downloadfile(string filePath)
        {
            // A null or blank path and a missing file both return null, so the caller cannot tell
            // them apart.
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                if (File.Exists(filePath))
                {
                    return File.ReadAllBytes(filePath);
                }
            }
            return null;
        }

        
        /// <summary>
        /// Returns a list of startup failures, it removes the failures from the containers once reported
        /// </summary>
        /// <param name="licenseConfigStore"></param>
        /// <param name="databaseConfigStore"></param>
        /// <returns></returns>
        public static StartupFailureResponseDto[] StartupFailures(IConfigStore<LicenseConfig> licenseConfigStore, IConfigStore<DatabaseConfig> databaseConfigStore)
        {
            var failures = new List<StartupFailureResponseDto>();

            // Checking a store clears its failure, so each failure is reported only once. A second
            // call returns an empty array unless the store has failed again since. The entry is
            // added before ClearFailure so the failure is recorded before the flag is cleared.
            if (licenseConfigStore.HasFailure)
            {
                failures.Add(new StartupFailureResponseDto
                {
                    Description = "Could not read the license configuration file"
                });

                //"reports" the failure
                licenseConfigStore.ClearFailure();
            }

            if (databaseConfigStore.HasFailure)
            {
                failures.Add(new StartupFailureResponseDto
                {
                    Description = "Could not read the database configuration file"
                });

                //"reports" the failure
                databaseConfigStore.ClearFailure();
            }

            // Returns an empty array, never null, when nothing failed.
            return failures.ToArray();
        }
        
        public sealed class StartupFailureResponseDto
        {
            public string Description { get; set; } = string.Empty;
        }
    }
}
