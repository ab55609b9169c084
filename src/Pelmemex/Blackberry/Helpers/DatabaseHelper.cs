/*
 * Installs a local PostgreSQL server for the application and wires its connection string into both
 * the stored configuration and the EF context. AutoInstallLocalDb generates a random superuser
 * password, writes it with the other installer options into a file beside the installer, runs the
 * installer and waits for it to exit. On exit code 0 it builds a localhost connection string,
 * persists it, points the context at it and applies migrations. Any failure is returned as a
 * Feedback value rather than thrown. MaskConnectionString hides credentials for display.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using EFDataAccessLibrary.Contexts;
using Pelmemex.Blackberry.Data;
using System.IO;
using System.Text;
using P11UtilsLibrary.BaseEncoding;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using Pelmemex.Blackberry.ConfigStore;
using System.Security.Cryptography;

namespace Pelmemex.Blackberry.Helpers
{
    public static class DatabaseHelper
    {
        private const string OPTIONS_FILE = "pgsql-options.cfg";

        /// <summary>
        /// Writes into the store's in-memory Data and then calls Store; any exception is logged to
        /// the console and reported as false.
        /// </summary>
        public static bool StoreConnectionString(IConfigStore<DatabaseConfig> dbConfigStore, string connectionString)
        {
            try
            {
                dbConfigStore.Data.DbConnectionString = connectionString;
                dbConfigStore.Store();
                return true;

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// A null or empty string returns false without touching the context; AutoInstallLocalDb
        /// treats false as a reason to ask for a restart instead of migrating.
        /// </summary>
        public static bool SetContextConnectionString(EFContext efContext, string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return false;
            }

            // Set the connection string on the context.
            try
            {
                efContext.Database.SetConnectionString(connectionString);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        public static string MaskConnectionString(string connectionString)
        {
            NpgsqlConnectionStringBuilder ncsb = new NpgsqlConnectionStringBuilder(connectionString);
            // Remove returns true only when the key was present, so a mask is added only for keys
            // that existed; for example "Host=x;Password=abc" gains a masked Password but no
            // Username.
            if (ncsb.Remove("Username"))
                ncsb.Add("Username", "⚹⚹⚹⚹⚹");
            if (ncsb.Remove("Password"))
                ncsb.Add("Password", "⚹⚹⚹⚹⚹");
            return ncsb.ToString();
        }


        /// <summary>
        /// Installer for local Postgres Server, with random password.
        /// </summary>
        public static async Task<Feedback> AutoInstallLocalDb(
            EFContext efContext,
            IConfigStore<DatabaseConfig> dbConfigStore)
        {
            string superPassword = CreateRandomPassword();

            Feedback feedback;

            try
            {
                // A nonzero exit code becomes Error feedback, and the connection steps below are
                // skipped.
                int exitCode = await RunDbInstaller(dbConfigStore, superPassword, OPTIONS_FILE);
                if (exitCode == 0)
                    feedback = new Feedback(FeedbackType.Ok, "Installation successful");
                else
                    feedback = new Feedback(FeedbackType.Error, $"Installation failed with exit code: {exitCode}");
                
                // Later outcomes overwrite earlier ones: a failed store (Error) replaces the
                // restart Warning, which in turn replaces the initial Ok.
                if (exitCode == 0)
                {
                    string connectionString = AutoInstallLocalDbConnectionString(superPassword);

                    bool storeResult = StoreConnectionString(dbConfigStore, connectionString);
                    // Migrations run only after the context accepts the new string, so they target
                    // the freshly installed server.
                    if (SetContextConnectionString(efContext, connectionString))
                        await efContext.Database.MigrateAsync();
                    else
                        feedback = new Feedback(FeedbackType.Warning, 
                            "Must restart the application to use the new Connection String");
                    
                    if (!storeResult)
                    {
                        string errorMessage = $"Could not store the Connection String: \"{connectionString}\"";
                        feedback = new Feedback(FeedbackType.Error, errorMessage);
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // A refused elevation prompt is recognised by its message text and reported as a
                // Warning; every other Win32Exception becomes an Error.
                if (ex.Message.Contains("The operation was canceled by the user"))
                {
                    Console.WriteLine("The installer was denied to change the system.");
                    feedback = new Feedback(FeedbackType.Warning, "The installer was denied to change the system.");
                }
                else
                {
                    Console.WriteLine(ex);
                    feedback = new Feedback(FeedbackType.Error, ex.Message);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                feedback = new Feedback(FeedbackType.Error, e.Message);
            }

            return feedback;
        }

        private static async Task<int> RunDbInstaller(
            IConfigStore<DatabaseConfig> dbConfigStore,
            string superPassword,
            string optionfile)
        {
            // Appends the option lines to the file in the installer directory, creating the file
            // if it is absent.
            var filePath = Path.Combine(dbConfigStore.Data.DbInstallerDirectory, optionfile);
            File.AppendAllLines(filePath, AutoInstallLocalDbOptions(superPassword));

            using var installerProcess = new Process();

            // UseShellExecute with the runas verb is what raises the elevation prompt on Windows
            // (other systems take no verb); a refused prompt surfaces as a Win32Exception.
            installerProcess.StartInfo = new ProcessStartInfo
            {
                FileName = dbConfigStore.Data.DbInstallerPath,
                Verb = OperatingSystem.IsWindows() ? "runas" : string.Empty,
                UseShellExecute = true,
                CreateNoWindow = false,
                ErrorDialog = true,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
            };
            // The flag and the path are added as separate arguments, so a path containing spaces
            // stays a single argument.
            foreach (var argument in new[] { "--optionfile", filePath })
            {
                installerProcess.StartInfo.ArgumentList.Add(argument);
            }

            installerProcess.Start();
            // Waits without blocking the caller; the exit code is returned for AutoInstallLocalDb
            // to judge success.
            await installerProcess.WaitForExitAsync();

            return installerProcess.ExitCode;
        }

        private static string[] AutoInstallLocalDbOptions(string password)
        {
            // Both the install prefix and the data directory sit under the common program files
            // folder: binaries go in one subfolder, database files in another.
            var programFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            var options = new[] {
                "mode=unattended",
                "enable-components=server,commandlinetools",
                "disable-components=pgAdmin,stackbuilder",
                "superaccount=postgres",
                $"superpassword={password}",
                "serviceaccount=npxs-postgres",
                "create_shortcuts=0",
                $"prefix={Path.Combine(programFolder, "Contoso Labs", "NPX Signature", "PostgreSQL")}",
                $"datadir={Path.Combine(programFolder, "Contoso Labs", "NPX Signature", "DbData")}",
            };
            return options;
        }

        private static string AutoInstallLocalDbConnectionString(string password)
        {
            // The user name matches the superaccount option and the password is the one given to
            // the installer, so both methods must be called with the same password; 5432 is the
            // PostgreSQL default port.
            return $"Host=localhost;Port=5432;Database=NPXSignature;Username=postgres;Password={password}";
        }

        private static string CreateRandomPassword()
        {
            // Ten random bytes are Base58-encoded, and only the final 12 characters are kept.
            byte[] bytes = RandomNumberGenerator.GetBytes(10);
            string password = Base58.ToBase58(bytes);
            password = password[^12..];

            // Insert some premutation
            for (int i = 0; i < 3; i++)
            {
                // Each pass inserts one symbol at index 1 plus a random value below 10 + i. The
                // bound grows as the string grows (12, 13 and then 14 characters), so no symbol is
                // ever first or last. The result is 15 characters containing %, - and . once each.
                password = password.Insert(1 + RandomNumberGenerator.GetInt32(10 + i),
                    i switch { 0 => "%", 1 => "-", 2=> ".", _=> "" });
            } 
            return password;
        }
    }


    /// <summary>
    /// Immutable pair of severity and message that AutoInstallLocalDb returns to its caller.
    /// </summary>
    public sealed class Feedback
    {
        public Feedback(FeedbackType type, string message)
        {
            Message = message;
            Type = type;
        }

        public FeedbackType Type { get; }
        public string Message { get; }
    }

}
