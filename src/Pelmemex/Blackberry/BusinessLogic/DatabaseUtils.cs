/*
 * Handles database configuration requests: reading, storing and testing the connection string,
 * setting a salted connection password, running migrations and installing a local database. Each
 * public method returns a small result object whose Problem string is empty on success; StatusCode
 * is set to 400 for some failures the caller caused. Several operations are gated by an emergency
 * password, which ValidateEmergencyPassword checks against the stored "salt$hash" value. The
 * methods share state only through the config store and EF context passed in, and changes are
 * persisted by calling Store() on the config store.
 */
using AuthenticationLibrary.Providers;
using Microsoft.EntityFrameworkCore;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Pelmemex.Blackberry.BusinessLogic {
    public static class DatabaseUtils {

        /// <summary>
        /// EmergencyPassword is only consulted by SetConnectionString, and only when the current
        /// string is masked.
        /// </summary>
        public sealed class DbConfigRequestDto {
            public string ConnectionString { get; set; }
            public string EmergencyPassword { get; set; }
        }

        /// <summary>
        /// Filled by GetConnectionString to tell the caller what the current user may do next.
        /// </summary>
        public sealed class DbConfigResponseDto {
            public string ConnectionString { get; set; } = string.Empty;
            public bool IsMasked { get; set; }
            public bool HasPassword { get; set; }
            public bool CanSetPassword { get; set; }
            public bool CanProvidePassword { get; set; }
        }

        public sealed class EmergencyDbConfigRequestDto {
            public string Password { get; set; }
        }

        /// <summary>
        /// When UseStored is true, TestConnectionString ignores ConnectionString and tests the
        /// context's current string instead.
        /// </summary>
        public sealed class TestDbConnectionRequestDto {
            public string ConnectionString { get; set; }
            public bool UseStored { get; set; }
        }

        public sealed class ConnectionPasswordRequestDto {
            public string ConnectionPassword { get; set; }
        }

        /// <summary>
        /// An empty Problem means success; the methods here test Problem, not Result, to detect a
        /// failed password check.
        /// </summary>
        public class ReturnClassBool {
            public bool Result { get; set; }
            public string Problem { get; set; }  //exception message is also caught
            public int? StatusCode { get; set; } //if the result should be 400 and not 500
        }

        public class ReturnClassString {
            public string Message { get; set; }
            public string Problem { get; set; } //exception message is also caught
            public int? StatusCode { get; set; } //if the result should be 400 and not 500
        }

        public class ReturnClassDbConfigResponseDto {
            public DbConfigResponseDto ReturnValue { get; set; }
            public string Problem { get; set; } //exception message is also caught
            public int? StatusCode { get; set; } //if the result should be 400 and not 500
        }

        /// <summary>
        /// Applied to the trimmed password, so "  abcd " (4 characters after trimming) is rejected.
        /// </summary>
        private const int CONNECTION_PASSWORD_MIN_LENGTH = 5;

        public static int Status(EFDataAccessLibrary.Contexts.EFContext efContext) {
            return (int)efContext.State; //enum to int
        }

        /// <summary>
        /// The emergency password is checked only when one is supplied and a password is stored; a
        /// valid one returns the unmasked string. Without either, no check runs and isMasked
        /// decides masking. Example: isAuthorized true and isDbOperational false give
        /// CanSetPassword false and CanProvidePassword equal to hasPassword.
        /// </summary>
        public static ReturnClassDbConfigResponseDto GetConnectionString(EmergencyDbConfigRequestDto req, bool hasPassword, bool isMasked, ConfigStore.IConfigStore<Data.DatabaseConfig> dbConfigStore, bool isAuthorized, bool isDbOperational) {
            var res = new ReturnClassDbConfigResponseDto();
            res.Problem = "";
            res.ReturnValue = null;
            res.StatusCode = 0;

            // A supplied password is silently ignored when hasPassword is false, falling to the
            // unchecked branch.
            if (!string.IsNullOrWhiteSpace(req.Password) & hasPassword) {
                var passCheck = ValidateEmergencyPassword(req.Password, dbConfigStore);
                if (string.IsNullOrEmpty(passCheck.Problem)) {
                    res.ReturnValue = new DbConfigResponseDto {
                        ConnectionString = dbConfigStore.Data.DbConnectionString,
                        IsMasked = false,
                        HasPassword = true,
                        CanSetPassword = false,
                        CanProvidePassword = true
                    };
                } else {
                    // On a failed check ReturnValue stays null, and the check's problem and status
                    // are passed through.
                    res.Problem = passCheck.Problem;
                    res.StatusCode = passCheck.StatusCode;
                }
            } else {
                res.ReturnValue = new DbConfigResponseDto {
                    ConnectionString = isMasked ? Helpers.DatabaseHelper.MaskConnectionString(dbConfigStore.Data.DbConnectionString) : dbConfigStore.Data.DbConnectionString,
                    IsMasked = isMasked,
                    HasPassword = hasPassword,
                    CanSetPassword = isAuthorized & isDbOperational,
                    CanProvidePassword = hasPassword && !isDbOperational // Only offer when DB is NOT operational
                };
            }

            return res;
        }

        /// <summary>
        /// The steps run in a fixed order: emergency-password gate (only if masked), persist, apply
        /// to the context, then test the connection. A failure at any step returns early with
        /// Result false.
        /// </summary>
        public static async Task<ReturnClassBool> SetConnectionString(DbConfigRequestDto dbConfig, bool isMasked, ConfigStore.IConfigStore<Data.DatabaseConfig> dbConfigStore, EFDataAccessLibrary.Contexts.EFContext efContext) {
            var res = new ReturnClassBool();
            res.Problem = "";
            res.Result = false;
            if (isMasked) {
                if (string.IsNullOrWhiteSpace(dbConfig.EmergencyPassword)) {
                    res.Problem = "A superadmin must set the connection string";
                    return res;

                }

                var validatePasswordRes = ValidateEmergencyPassword(dbConfig.EmergencyPassword, dbConfigStore);
                if (!string.IsNullOrEmpty(validatePasswordRes.Problem)) {
                    return validatePasswordRes;
                }
            }

            // A null DTO or string becomes an empty string, which is still stored and later counts
            // as success without a connection attempt.
            var storageConnectionString = dbConfig?.ConnectionString?.Trim() ?? string.Empty;

            if (!Helpers.DatabaseHelper.StoreConnectionString(dbConfigStore, storageConnectionString)) {
                res.Problem = "Could not store the connection string";
                return res;
            }


            //apply the new connection string to the context
            if (!Helpers.DatabaseHelper.SetContextConnectionString(efContext, storageConnectionString)) {
                // The new value was already persisted above, so it is only the running context
                // that still uses the old one.
                res.Problem = "Restart the application for the change to take effect";
                res.StatusCode = 400;
                return res;
            }

            //check if it's possible to connect to the database
            res.Result = string.IsNullOrEmpty(storageConnectionString) || await CanConnect(efContext);
            // Result is true for an empty string without connecting; otherwise it reflects a live
            // attempt using the string just applied to the context.
            return res;
        }

        /// <summary>
        /// A null request makes UseStored false, so the empty string is passed to TestConnection.
        /// </summary>
        public static async Task<bool> TestConnectionString(TestDbConnectionRequestDto request, EFDataAccessLibrary.Contexts.EFContext efContext) {
            if (request?.UseStored ?? false) {
                return await CanConnect(efContext);
            }
            return await EFDataAccessLibrary.Contexts.EFContext.TestConnection(request?.ConnectionString?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// The checks run in order: an operational database, then authorization, then length. The
        /// password is then stored as base64(salt) + "$" + hash, overwriting any previous one.
        /// </summary>
        public static ReturnClassBool ConnectionPassword(ConnectionPasswordRequestDto req, bool isDbOperational, bool isAuthorized, ConfigStore.IConfigStore<Data.DatabaseConfig> dbConfigStore) {
            var res = new ReturnClassBool();
            res.Result = false;
            res.StatusCode = 0;
            res.Problem = "";
            if (!isDbOperational) {
                res.Problem = "Cannot set the connection password without an operational database";
                return res;
            }

            if (!isAuthorized) {
                res.Problem = "A superadmin must set the connection password";
                return res;
            }

            var plainPassword = req.ConnectionPassword?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(plainPassword) || plainPassword.Length < CONNECTION_PASSWORD_MIN_LENGTH) {
                res.Problem = "Unacceptable password";
                return res;
            }

            //after super-securely hashing the password (:
            var salt = PasswordUtils.GenerateSalt();
            var hash = PasswordUtils.ComputeHash(plainPassword, salt);
            // Standard base64 never contains '$', so ValidateEmergencyPassword can split on the
            // first '$' to recover the salt.
            var connectionPassword = Convert.ToBase64String(salt) + "$" + hash;

            if (!StoreConnectionPassword(connectionPassword, dbConfigStore)) {
                res.Problem = "Could not store the password";
                return res;
            }

            res.Result = true;
            return res;
        }

        /// <summary>
        /// The password gate applies only when a password is stored. Any migration exception is
        /// turned into Problem with StatusCode 0 rather than thrown.
        /// </summary>
        public static async Task<ReturnClassBool> UpdateDatabase(EmergencyDbConfigRequestDto req, bool hasPassword, ConfigStore.IConfigStore<Data.DatabaseConfig> dbConfigStore, EFDataAccessLibrary.Contexts.EFContext efContext) {
            var res = new ReturnClassBool();
            res.Result = false;
            res.Problem = "";
            res.StatusCode = 0;
            
            if (hasPassword) {
                if (string.IsNullOrWhiteSpace(req.Password)) {
                    res.Problem = "A connection password is required to update the database schema";
                    return res;
                }

                var passCheck = ValidateEmergencyPassword(req.Password, dbConfigStore);
                if (!string.IsNullOrEmpty(passCheck.Problem)) {
                    return passCheck;
                }
            }

            try {
                // Applies any pending EF Core migrations to the database of the context's current
                // connection string.
                await efContext.Database.MigrateAsync();
                res.Result = true;
                return res;
            } catch (Exception ex) {
                res.Problem = ex.Message;
                return res;
            }
        }

        /// <summary>
        /// Unlike UpdateDatabase, a failed password check copies only the problem text, so
        /// StatusCode stays 0.
        /// </summary>
        public static async Task<ReturnClassString> AutoInstallLocalDb(EmergencyDbConfigRequestDto req, bool hasPassword, ConfigStore.IConfigStore<Data.DatabaseConfig> dbConfigStore, EFDataAccessLibrary.Contexts.EFContext efContext) {
            var res = new ReturnClassString();
            res.Message = "";
            res.Problem = "";
            res.StatusCode = 0;

            if (hasPassword) {
                if (string.IsNullOrWhiteSpace(req.Password)) {
                    res.Problem = "A connection password is required to install the database";
                    return res;
                }

                var passCheck = ValidateEmergencyPassword(req.Password, dbConfigStore);
                if (!string.IsNullOrEmpty(passCheck.Problem)) {
                    res.Problem = passCheck.Problem;
                    return res;
                }
            }

            Helpers.Feedback feedback = await Helpers.DatabaseHelper.AutoInstallLocalDb(efContext, dbConfigStore);
            // Ok fills Message; Warning yields a 400 Problem; Error and any other type yield
            // Problem with status 0.
            switch (feedback.Type) {
                case Helpers.FeedbackType.Ok:
                    res.Message = feedback.Message;
                    break;
                case Helpers.FeedbackType.Warning:
                    res.StatusCode = 400;
                    res.Problem = feedback.Message;
                    break;
                case Helpers.FeedbackType.Error:
                    res.Problem = feedback.Message;
                    break;
                default:
                    res.Problem = feedback.Message;
                    break;
            }

            return res;
        }

        /// <summary>
        /// Assigns the new value and then persists it. Any exception is written to the console and
        /// reported as false.
        /// </summary>
        private static bool StoreConnectionPassword(string connectionPassword, ConfigStore.IConfigStore<Data.DatabaseConfig> dbConfigStore) {
            try {
                dbConfigStore.Data.ConnectionPassword = connectionPassword;
                dbConfigStore.Store();
                return true;
            } catch (Exception ex) {
                Console.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// The supplied password is trimmed, then hashed with the salt decoded from the stored
        /// "salt$hash" value, and the result is compared as a string with the stored hash text.
        /// Empty input and a mismatch give status 400; a malformed stored value leaves StatusCode
        /// null. For example, a stored value whose salt is 24 base64 characters gives split 24 and
        /// passes the length checks if the hash part has at least 32 characters.
        /// </summary>
        private static ReturnClassBool ValidateEmergencyPassword(string password, ConfigStore.IConfigStore<Data.DatabaseConfig> dbConfigStore) {
            var res = new ReturnClassBool();
            res.Problem = "";
            res.Result = false;

            // Despite its name, this holds the trimmed plain password supplied by the client, not
            // a hash.
            var clientConnectionPasswordHash = password?.Trim() ?? string.Empty;
            if (String.IsNullOrEmpty(clientConnectionPasswordHash)) {
                res.Problem = "Unacceptable password";
                res.StatusCode = 400;
                return res;
            }

            var storedConnectionPassword = dbConfigStore.Data.ConnectionPassword;
            var split = storedConnectionPassword.IndexOf('$');
            // IndexOf returns -1 when there is no '$', so a missing separator is also rejected
            // here.
            if (split < 16) {
                res.Problem = "Could not process the stored password (missing or too small salt)";
                return res;
            } else {
                // Everything after the first '$' is treated as the hash text.
                var storedConnectionPasswordHash = storedConnectionPassword.Substring(split + 1);
                if (storedConnectionPasswordHash.Length < 32) {
                    res.Problem = "Could not process the stored password (missing or too small hash)";
                    return res;
                }

                var decodedBase64Salt = Convert.FromBase64String(storedConnectionPassword.Substring(0, split));
                var clientConnectionPasswordHashComputed = PasswordUtils.ComputeHash(clientConnectionPasswordHash, decodedBase64Salt);
                if (storedConnectionPasswordHash != clientConnectionPasswordHashComputed) {
                    res.Problem = "Incorrect password";
                    res.StatusCode = 400;
                    return res;
                }
            }
            // Every failure above returns early, so reaching this point means the password
            // matched.
            if (string.IsNullOrEmpty(res.Problem)) {
                res.Result = true;
            }
            return res;
        }


        /// <summary>
        /// Reads the connection string currently applied to the context; a null or empty one
        /// reports false without a connection attempt.
        /// </summary>
        private static Task<bool> CanConnect(EFDataAccessLibrary.Contexts.EFContext efContext) {
            var cs = efContext.Database.GetConnectionString();
            return string.IsNullOrEmpty(cs)
                ? Task.FromResult(false)
                : EFDataAccessLibrary.Contexts.EFContext.TestConnection(cs);
        }
    }
}
