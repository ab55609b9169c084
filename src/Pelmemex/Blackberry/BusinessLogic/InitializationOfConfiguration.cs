/*
 * Loads configuration content from fixed subfolders of a base path into the application data
 * object, and hands a Settings subfolder to two helpers that switch optional features. Loading
 * runs in a set order: panel data XML and QC control workbooks from Datafiles, then plate mappings
 * from Mappings, then sample plate templates from SampleTemplates. Each file is read whole and
 * passed on as text, except the workbooks, which are passed by path. The user flag goes to every
 * loader and also decides how errors are handled.
 */
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using System;
using System.IO;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public static class InitializationOfConfiguration
    {
        /// <summary>
        /// A missing folder is skipped without error. When user is false, the first file that fails
        /// is wrapped in a FileLoadException naming that file and thrown, so later files and
        /// folders are not loaded. When user is true, failures are swallowed and loading carries on
        /// with the next file.
        /// </summary>
        public static void LoadConfigurationFiles(IBlackberryAppData applicationData, string basePath, bool user)
        {
            string directoryPath = Path.Combine(basePath, "Datafiles");
            if (Directory.Exists(directoryPath))
            {
                string[] files = Directory.GetFiles(directoryPath, "*.xml");
                foreach (string file in files)
                {
                    try
                    {
                        applicationData.LoadPanelDataFileXML(File.ReadAllText(file), file, user);
                    }
                    catch (Exception ex)
                    {
                        if (!user) throw new FileLoadException("Failed to load Panel Data File: " + file, ex);
                    }
                }

                string[] files2 = Directory.GetFiles(directoryPath, "*.xlsx");
                foreach (string file in files2)
                {
                    try
                    {
                        QCSampleHelper.LoadQCControlFile(applicationData, file);
                    }
                    catch (Exception ex)
                    {
                        if (!user) throw new FileLoadException("Failed to load Focus QC Control Sample file: " + file, ex);
                    }
                }
            }

            directoryPath = Path.Combine(basePath, "Mappings");
            if (Directory.Exists(directoryPath))
            {
                string[] files = Directory.GetFiles(directoryPath, "*.json");
                foreach (string file in files)
                {
                    try
                    {
                        applicationData.AddPlateMappings(File.ReadAllText(file), user);
                    }
                    catch (Exception ex)
                    {
                        if (!user) throw new FileLoadException("Failed to plate mapping file: " + file, ex);
                    }
                }
            }

            directoryPath = Path.Combine(basePath, "SampleTemplates");
            if (Directory.Exists(directoryPath))
            {
                string[] files = Directory.GetFiles(directoryPath, "*.json");
                foreach (string file in files)
                {
                    try
                    {
                        applicationData.LoadSamplePlateTemplates(File.ReadAllText(file), user);
                    }
                    catch (Exception ex)
                    {
                        if (!user) throw new FileLoadException("Failed to load panel template file: " + file, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Both helpers get the same Settings path and user flag, the Octave helper first. Whether
        /// the folder exists is not checked here.
        /// </summary>
        public static void EnableCustomerSpecialSettings(IBlackberryAppData applicationData, string basePath, bool user)
        {
            string directoryPath = Path.Combine(basePath, "Settings");
            OctaveHelper.SetIfActivateOctaveMenue(applicationData, directoryPath, user);
            RndHelper.SetRndStatus(applicationData, directoryPath, user);
        }

    }
}
