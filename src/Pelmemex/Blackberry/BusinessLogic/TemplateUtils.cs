/*
 * Manages plate sample templates held in the shared IBlackberryAppData: reading them, creating,
 * saving, deleting and importing them, and exporting them to disk. Every method except
 * SaveUserSampleTemplates locks the appData instance, which serializes it against other code
 * locking the same object. SaveUserSampleTemplates takes no lock itself and is called from inside
 * that lock by the other methods. Each change to the template set is followed by
 * SaveUserSampleTemplates, which rewrites SampleTemplates/sampletemplates.json under the user data
 * path with only the non-system templates. The export methods return the bytes they wrote or
 * copied.
 */
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Newtonsoft.Json;
using PrilaLix;
using PrilaLix.Import;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelmemex.Blackberry.BusinessLogic;

public static class TemplateUtils
{
    /// <summary>
    /// The folder is created on demand and the file fully overwritten on each call, so the saved
    /// file holds only the non-system templates.
    /// </summary>
    public static void SaveUserSampleTemplates(string userDataPath, IBlackberryAppData appData)
    {
        string templateDataPath = System.IO.Path.Combine(userDataPath, "SampleTemplates");
        if (!Directory.Exists(templateDataPath))
        {
            Directory.CreateDirectory(templateDataPath);
        }

        var templateFilePath = Path.Combine(templateDataPath, "sampletemplates.json");
        var jsonString = JsonConvert.SerializeObject(appData.AllPlateSampleTemplates.Where(x => !x.SystemTemplate), Formatting.Indented);
        File.WriteAllText(templateFilePath, jsonString);
    }

    /// <summary>
    /// The lock covers only reading the property; the caller enumerates the returned sequence after
    /// the lock is released, and the two mapping getters below behave the same way.
    /// </summary>
    public static IEnumerable<PlateSampleTemplate> GetSampleTemplates(IBlackberryAppData appData)
    {
        lock (appData)
        {
            return appData.AllPlateSampleTemplates;
        }
    }

    public static IEnumerable<IFCMapping> GetSampleIFCMappings(IBlackberryAppData appData)
    {
        lock (appData)
        {
            return appData.SamplePlateMappings;
        }
    }

    public static IEnumerable<IFCMapping> GetAssayIFCMappings(IBlackberryAppData appData)
    {
        lock (appData)
        {
            return appData.AssayPlateMappings;
        }
    }

    /// <summary>
    /// Gives the template a fresh Guid if it has none, adds it as a user template and persists; the
    /// result is looked up by Guid, so it is whichever instance appData holds, and First throws if
    /// none matches.
    /// </summary>
    public static PlateSampleTemplate SaveSampleTemplateewMethod(string userDataPath, PlateSampleTemplate template, IBlackberryAppData appData)
    {
        lock (appData)
        {
            if (template.Guid == Guid.Empty)
                template.Guid = Guid.NewGuid();
            appData.AddSampleTemplate(template, true);
            SaveUserSampleTemplates(userDataPath, appData);
            return appData.AllPlateSampleTemplates.First(x => x.Guid == template.Guid);
        }
    }

    /// <summary>
    /// Removal goes by Guid only, so any object carrying the stored template's Guid removes it
    /// before the file is rewritten.
    /// </summary>
    public static void DeleteSampleTemplate(string userDataPath, IBlackberryAppData appData, PlateSampleTemplate template)
    {
        lock (appData)
        {
            appData.RemoveSampleTemplate(template.Guid, true);
            SaveUserSampleTemplates(userDataPath, appData);
        }
    }

    public static PlateSampleTemplate NewSampleTemplate(IBlackberryAppData appData)
    {
        lock (appData)
        {
            var newTemplate = new PlateSampleTemplate()
            {
                Guid = Guid.NewGuid(),
                Name = "New",
                WellPlate = 96,
                PanelType = PanelType.Target96,
                SystemTemplate = false
            };

            // Rows run 1 to 96 / 12 = 8 and columns 1 to 12, giving 8 × 12 = 96 wells, all of
            // sample type; the template is not added to appData, so it must go through
            // SaveSampleTemplateewMethod to be kept.
            for (int row = 1; row <= 96 / 12; ++row)
                for (int column = 1; column <= 12; ++column)
                {
                    newTemplate.SampleWells.Add(new PlateSampleTemplate.SampleWellTemplate()
                    {
                        Row = row,
                        Column = column,
                        SampleType = SampleType.Sample.Name
                    });
                }
            return newTemplate;
        }
    }

    public static void ImportSampleTemplateFile(string userDataPath, IBlackberryAppData appData, string FilePath)
    {
        lock (appData)
        {
            // Every deserialized template is added as a user template before a single rewrite of
            // the saved file; a file holding JSON null makes ToList throw before anything is
            // added.
            JsonConvert.DeserializeObject<PlateSampleTemplate[]>(File.ReadAllText(FilePath)).ToList().ForEach (x => appData.AddSampleTemplate(x, true));
            SaveUserSampleTemplates(userDataPath, appData);
        }
    }

    /// <summary>
    /// Serves Templates/sample_manifest.xlsx under the config path and throws FileNotFoundException
    /// when it is absent.
    /// </summary>
    public static byte[] SaveSampleTemplateFile(string configDataPath, string filePath, IBlackberryAppData appData)
    {
        lock (appData)
        {
            var importTemplatesDataPath = Path.Combine(configDataPath, "Templates");
            const string fileName = "sample_manifest.xlsx";
            var templateFilePath = Path.Combine(importTemplatesDataPath, fileName);
            if (!File.Exists(templateFilePath))
            {
                throw new FileNotFoundException("Could not locate sample manifest template");
            }
            // A null or empty target skips the copy and only the bytes are returned; File.Copy
            // without overwrite throws if the target already exists.
            if (!string.IsNullOrEmpty(filePath))
            {
                File.Copy(templateFilePath, filePath);
            }
            return File.ReadAllBytes(templateFilePath);
        }
    }

    /// <summary>
    /// Locks appData and then studyData, in that order; a null studyData throws ArgumentException.
    /// </summary>
    public static byte[] ExportSampleTemplates(string filePath, IBlackberryAppData appData, IStudyData studyData)
    {
        lock (appData)
        {
            if (studyData == null)
            {
                throw new ArgumentException("No user study data");
            }
            lock (studyData)
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    if (!Directory.Exists(studyData.TempDataPath))
                    {
                        Directory.CreateDirectory(studyData.TempDataPath);
                    }

                    // With no target path a random name is made in the study temp folder and .json
                    // appended, e.g. x1y2z3.ab becomes x1y2z3.ab.json.
                    var tempFileName = Path.GetRandomFileName();
                    filePath = Path.Combine(studyData.TempDataPath, tempFileName);
                    filePath += ".json";
                }

                var jsonString = JsonConvert.SerializeObject(appData.AllPlateSampleTemplates.Where(x => !x.SystemTemplate), Formatting.Indented);
                File.WriteAllText(filePath, jsonString);
                // Reads the file back so the caller gets exactly the bytes written.
                return File.ReadAllBytes(filePath);

            }
        }
    }

}
