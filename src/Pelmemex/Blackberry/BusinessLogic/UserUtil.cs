/*
 * Persists per-user settings as indented JSON files in a Settings folder under the given user data
 * path, one file for each kind: certificate, recently used list, export, user, interface and study
 * options. Each getter creates the folder if missing and returns a default-constructed object when
 * its file does not exist, so a first run yields defaults without creating any settings file. Each
 * plain saver overwrites its file and returns the matching getter's result, so callers receive
 * what was read back from disk, as a new object. The two certificate setters instead read the
 * stored file, change one field and write it back, keeping the other stored fields.
 */
using Pelmemex.Blackberry.Data;
using Newtonsoft.Json;
using PrilaLix;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelmemex.Blackberry.BusinessLogic;
public static class UserUtil
{
    /// <summary>
    /// If certificate.json holds JSON null, the deserialized null is returned instead of the
    /// default.
    /// </summary>
    public static UserCustomCertificate GetUserCertificationConfig(string userDataPath)
    {
        UserCustomCertificate userCustomCertificate = new UserCustomCertificate();
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "certificate.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        if (File.Exists(filePath))
        {
            userCustomCertificate = JsonConvert.DeserializeObject<UserCustomCertificate>(File.ReadAllText(filePath));
        }

        return userCustomCertificate;
    }

    /// <summary>
    /// Starts from the stored certificate, or a fresh one, and takes only LabName from the
    /// argument, so a stored logo path survives a name change.
    /// </summary>
    public static UserCustomCertificate SetUserCertificateName(string userDataPath, UserCustomCertificate userCustomCertificate)
    {
        UserCustomCertificate osucc = new UserCustomCertificate();
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "certificate.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        if (File.Exists(filePath))
        {
            osucc = JsonConvert.DeserializeObject<UserCustomCertificate>(File.ReadAllText(filePath));
        }
        osucc.LabName = userCustomCertificate.LabName;
        File.WriteAllText(filePath, JsonConvert.SerializeObject(osucc, Formatting.Indented));
        return osucc;
    }

    /// <summary>
    /// Only fd.LogoFilePath is read from the argument; every other field comes from the stored
    /// file.
    /// </summary>
    public static UserCustomCertificate SetUserCertificateLogo(string userDataPath, UserCustomCertificate fd)
    {
        UserCustomCertificate osucc = new UserCustomCertificate();
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "certificate.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        if (File.Exists(filePath))
        {
            osucc = JsonConvert.DeserializeObject<UserCustomCertificate>(File.ReadAllText(filePath));
        }
        // A blank path or one naming no existing file clears the logo: the previously stored logo
        // file is deleted and the stored path set to null.
        if (string.IsNullOrWhiteSpace(fd.LogoFilePath) || !File.Exists(fd.LogoFilePath))
        {
            try
            {
                // File.Exists returns false for a null path, so no stored logo means nothing is
                // deleted; any deletion failure is swallowed and clearing is still saved.
                if (File.Exists(osucc.LogoFilePath))
                {
                    File.Delete(osucc.LogoFilePath);
                }
            }
            catch { }
            osucc.LogoFilePath = null;
        }
        else
        {
            // The logo is kept in the Settings folder under its own file name, e.g. source
            // pics/logo.png becomes Settings/logo.png, replacing any file of that name.
            var fileName2 = Path.GetFileName(fd.LogoFilePath);
            osucc.LogoFilePath = Path.Combine(settingsDataPath, fileName2);
            // Skips the copy when the source already is the stored file, since copying a file onto
            // itself fails; the ordinal comparison treats full paths that differ only in letter
            // case as different.
            if (!string.Equals(Path.GetFullPath(fd.LogoFilePath), Path.GetFullPath(osucc.LogoFilePath), System.StringComparison.Ordinal))
            {
                File.Copy(fd.LogoFilePath, osucc.LogoFilePath, true);
            }
        }
        File.WriteAllText(filePath, JsonConvert.SerializeObject(osucc, Formatting.Indented));
        return osucc;
    }

    public static List<MRU> GetUserMRU(string userDataPath)
    {
        List<MRU> mrus = new List<MRU>();
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "mru.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        if (File.Exists(filePath))
        {
            // An empty JSON array yields an empty list; a file holding JSON null makes ToList
            // throw.
            mrus = JsonConvert.DeserializeObject<MRU[]>(File.ReadAllText(filePath)).ToList();
        }

        return mrus;
    }

    /// <summary>
    /// Returns the list re-read from mru.json, not the array passed in; a null array is written as
    /// JSON null, which makes that re-read throw.
    /// </summary>
    public static List<MRU> SaveUserMRU(string userDataPath, MRU[] mrus)
    {
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "mru.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        File.WriteAllText(filePath, JsonConvert.SerializeObject(mrus, Formatting.Indented));

        return GetUserMRU(userDataPath);
    }

    /// <summary>
    /// Missing export.json yields default ExportDataSettings; a file holding JSON null yields null.
    /// </summary>
    public static ExportDataSettings GetUserExportSettings(string userDataPath)
    {
        ExportDataSettings exportDataSettings = new ExportDataSettings();
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "export.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        if (File.Exists(filePath))
        {
            exportDataSettings = JsonConvert.DeserializeObject<ExportDataSettings>(File.ReadAllText(filePath));
        }

        return exportDataSettings;
    }

    /// <summary>
    /// Writes the whole object over the stored one; nothing is merged as in the certificate
    /// setters.
    /// </summary>
    public static ExportDataSettings SaveUserExportSettings(string userDataPath, ExportDataSettings settings)
    {
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "export.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        File.WriteAllText(filePath, JsonConvert.SerializeObject(settings, Formatting.Indented));

        return GetUserExportSettings(userDataPath);
    }

    /// <summary>
    /// Same read pattern as the other getters, using user.json.
    /// </summary>
    public static UserOptions GetUserOptions(string userDataPath)
    {
        UserOptions userOptions = new UserOptions();
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "user.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        if (File.Exists(filePath))
        {
            userOptions = JsonConvert.DeserializeObject<UserOptions>(File.ReadAllText(filePath));
        }

        return userOptions;
    }

    public static UserOptions SaveUserOptions(string userDataPath, UserOptions settings)
    {
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "user.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        File.WriteAllText(filePath, JsonConvert.SerializeObject(settings, Formatting.Indented));

        return GetUserOptions(userDataPath);
    }

    /// <summary>
    /// Same read pattern, using interface.json.
    /// </summary>
    public static InterfaceOptions GetInterfaceOptions(string userDataPath)
    {

        InterfaceOptions interfaceOptions = new InterfaceOptions();
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "interface.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        if (File.Exists(filePath))
        {
            interfaceOptions = JsonConvert.DeserializeObject<InterfaceOptions>(File.ReadAllText(filePath));
        }

        return interfaceOptions;
    }

    public static InterfaceOptions SaveInterfaceOptions(string userDataPath, InterfaceOptions settings)
    {
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "interface.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        File.WriteAllText(filePath, JsonConvert.SerializeObject(settings, Formatting.Indented));

        return GetInterfaceOptions(userDataPath);
    }

    /// <summary>
    /// Same read pattern, using study.json.
    /// </summary>
    public static StudyOptions GetStudyOptions(string userDataPath)
    {

        StudyOptions studyOptions = new StudyOptions();
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "study.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        if (File.Exists(filePath))
        {
            studyOptions = JsonConvert.DeserializeObject<StudyOptions>(File.ReadAllText(filePath));
        }

        return studyOptions;
    }

    /// <summary>
    /// The returned object is a fresh deserialization, so it is never the caller's instance.
    /// </summary>
    public static StudyOptions SaveStudyOptions(string userDataPath, StudyOptions settings)
    {
        var settingsDataPath = System.IO.Path.Combine(userDataPath, "Settings");
        if (!Directory.Exists(settingsDataPath))
        {
            Directory.CreateDirectory(settingsDataPath);
        }
        const string fileName = "study.json";
        var filePath = Path.Combine(settingsDataPath, fileName);
        File.WriteAllText(filePath, JsonConvert.SerializeObject(settings, Formatting.Indented));

        return GetStudyOptions(userDataPath);
    }
}
