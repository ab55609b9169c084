using Pelmemex.Blackberry.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BMServiceReference;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Pelmemex.Blackberry.Interfaces;
using Newtonsoft.Json;
using static System.Net.Mime.MediaTypeNames;

namespace Pelmemex.Blackberry.BusinessLogic
{
    public static class InstrumentUtils
    {
        #region internalClass
        /// <summary>
        /// Holds the arguments for the instrument calls that go through
        /// RunMethodHandlingInstrumetException. Each call reads only the fields it needs.
        /// </summary>
        private class MethodParameters
        {
            public string Host { get; set; }
            public string Barcode { get; set; }
            public RemoteInstrumentConfig RemoteInstrumentConfig { get; set; }
        }

        /// <summary>
        /// Return structure that might include a return object or a problem description.
        /// </summary>
        public class InstrumentReturnClass
        {
            public object ReturnObject { get; set; }
            public string Problem { get; set; }
        }
        #endregion

        /// <summary>
        /// Serializes every read and write of the Remote config.json in this process, so an add and
        /// a remove cannot interleave.
        /// </summary>
        private static readonly Object fileLocker = new Object();

        /// <summary>
        /// Runs a method that do communication with a MiCA3 instrument. Return an InstrumentReturnClass with result
        /// or error description.
        /// </summary>
        /// <param name="MethodToRun">Method that communicates with the instrument</param>
        /// <param name="mp">Parameters passed to the method</param>
        /// <returns></returns>
        private static InstrumentReturnClass RunMethodHandlingInstrumetException(Func<MethodParameters, object> MethodToRun, MethodParameters mp)
        {
            var ret = new InstrumentReturnClass
            {
                ReturnObject = null
            };
            try
            {
                ret.ReturnObject = MethodToRun(mp);
                return ret;
            }
            catch (FaultException<BMServiceFaultData> ex)
            {
                // A fault without a detail payload falls back to the exception message, so Problem
                // is non-empty for every caught fault.
                if (ex.Detail != null)
                {
                    ret.Problem = ex.Detail.ErrorMessage;
                }
                else
                {
                    ret.Problem = ex.Message;
                }

                return ret;
            }
            catch (CommunicationException ex)
            {
                ret.Problem = ex.Message;
                return ret;
            }
        }

        /// <summary>
        /// Connects to the instrument given by the host name of the config.
        /// </summary>
        /// <param name="bm"></param>
        /// <returns></returns>
        private static BMServiceClient ConnectToInstrument(RemoteInstrumentConfig bm)
        {
            return ConnectToInstrument(bm.HostName);
        }
        /// <summary>
        /// Prepare basic http binding connection.
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        private static BMServiceClient ConnectToInstrument(string host)
        {
            // Plain HTTP on fixed port 8085 with the BMService path. The host string goes into the
            // URL as given.
            var addr = $"http://{host}:{8085}/BMService";
            var client = new BMServiceClient(BMServiceClient.EndpointConfiguration.BasicHttpBinding_IBMService, addr);
            return client;
        }

        private static RemoteInstrumentConfig GetInstrumentStatus(MethodParameters mp)
        {
            var client = ConnectToInstrument(mp.RemoteInstrumentConfig);
            // Both calls are made before Abort, and one client is used for the status and the log
            // count.
            var state = client.GetInstrumentStatus();
            var logs = client.GetInstrumentLogCount();
            client.Abort();

            // When the status comes back null, the config is left unchanged and null is returned.
            // UpdateInstrumentStatus then reports that as a failed connection.
            if (state == null) return null;
            mp.RemoteInstrumentConfig.Status = state.State;
            // The timestamp is in UTC. The passed-in config object is changed in place and is also
            // the return value.
            mp.RemoteInstrumentConfig.LastConnected = DateTime.UtcNow;

            if (logs != null)
            {
                mp.RemoteInstrumentConfig.RunCount = logs.Count;
            }
            else
            {
                // A null log count clears RunCount instead of keeping an older value.
                mp.RemoteInstrumentConfig.RunCount = null;
            }
            
            return mp.RemoteInstrumentConfig;
        }

        private static byte[] FetchInstrumentRunDatafile(MethodParameters mp)
        {
            var client = ConnectToInstrument(mp.Host);
            var barr = client.GetRunDatafile(mp.Barcode);
            client.Abort();
            return barr;
        }

        private static object GetInstrumentRunData(MethodParameters bm)
        {
            var client = ConnectToInstrument(bm.RemoteInstrumentConfig);
            var logs = client.GetAllInstrumentLogs();            
            return logs;
        }

        private static object GetInstrumentScreenshot(MethodParameters bm)
        {
            var client = ConnectToInstrument(bm.RemoteInstrumentConfig);
            var barr = client.GetScreenshotJPG();
            client.Abort();
            return barr;
        }

        public static IEnumerable<RemoteInstrumentConfig> GetRemoteInstrumentHosts(string userDataPath)
        {
            lock (fileLocker)
            {
                List<RemoteInstrumentConfig> config = new List<RemoteInstrumentConfig>();
                string configFile = Path.Combine(userDataPath, "Remote", "config.json");

                if (File.Exists(configFile))
                {
                    // If the file holds the JSON null, config becomes null and null is returned.
                    config = JsonConvert.DeserializeObject<List<RemoteInstrumentConfig>>(File.ReadAllText(configFile));
                }

                return config;
            }           
        }

        /// <summary>
        /// Uses the provided config to connect to a MiCA3 instrument and get current status of it.
        /// </summary>
        /// <param name="bm">Config of the instrument, including its host name</param>
        /// <returns>InstrumentReturnClass where Status is set or Problem (i.e. error description) if no result</returns>
        public static InstrumentReturnClass UpdateInstrumentStatus(RemoteInstrumentConfig bm)
        {
            var ret = RunMethodHandlingInstrumetException(GetInstrumentStatus, new MethodParameters { RemoteInstrumentConfig = bm });

            // Covers the case where GetInstrumentStatus returned null without throwing.
            if (ret.ReturnObject == null && string.IsNullOrEmpty(ret.Problem))
            {
                ret.Problem = "Remote connection failed";
            }

            return ret;
        }

        /// <summary>
        /// Returns the saved list. A host that is already present, compared case-insensitively, is
        /// not added again, but the file is still rewritten.
        /// </summary>
        public static List<RemoteInstrumentConfig> AddRemoteHost(string userDataPath, RemoteInstrumentConfig bm)
        {
            lock (fileLocker)
            {
                string path = Path.Combine(userDataPath, "Remote");

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                string configFile = Path.Combine(path, "config.json");
                List<RemoteInstrumentConfig> config = new List<RemoteInstrumentConfig>();

                if (File.Exists(configFile))
                {
                    config = JsonConvert.DeserializeObject<List<RemoteInstrumentConfig>>(File.ReadAllText(configFile));
                }

                // HostName must be non-null on both the new entry and every stored entry, or
                // ToUpper throws.
                if (config.Any(x => { return x.HostName.ToUpper() == bm.HostName.ToUpper(); }) == false)
                {
                    config.Add(bm);
                }

                // The whole list is rewritten while the lock is held.
                File.WriteAllText(configFile, JsonConvert.SerializeObject(config, Formatting.Indented));

                return config;
            }
        }

        /// <summary>
        /// Removes every entry whose HostName matches case-insensitively. If nothing matches, the
        /// file is still written back.
        /// </summary>
        public static List<RemoteInstrumentConfig> RemoveRemoteHost(string userDataPath, RemoteInstrumentConfig bm)
        {
            lock (fileLocker)
            {
                string path = Path.Combine(userDataPath, "Remote");

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                string configFile = Path.Combine(path, "config.json");
                List<RemoteInstrumentConfig> config = new List<RemoteInstrumentConfig>();

                if (File.Exists(configFile))
                {
                    config = JsonConvert.DeserializeObject<List<RemoteInstrumentConfig>>(File.ReadAllText(configFile));
                }

                config.RemoveAll(x => { return x.HostName.ToUpper() == bm.HostName.ToUpper(); });
                File.WriteAllText(configFile, JsonConvert.SerializeObject(config, Formatting.Indented));

                return config;
            }
        }

        /// <summary>
        /// Use a connection parameters to fetch .q100 file of a run and save it to file with current study paths.
        /// </summary>
        /// <param name="host">IP adress of instrument</param>
        /// <param name="barcode">barcode of run with .q100 file</param>
        /// <param name="studyData">The current opened study where the .q100 file should be saved</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">When studyData is null. This function needs an open study.</exception>
        public static InstrumentReturnClass FetchInstrumentRunDatafile(string host, string barcode, IStudyData studyData)
        {
            if (studyData == null || studyData.CurrentProject == null)
            {
                throw new ArgumentException("No study opened");
            }

            var ret = RunMethodHandlingInstrumetException(FetchInstrumentRunDatafile, new MethodParameters { Host = host, Barcode = barcode });

            // Returns early on failure so ReturnObject is never cast when there is no data.
            if (!string.IsNullOrEmpty(ret.Problem)) return ret;

            // Save file to disk
            if (!Directory.Exists(studyData.TempDataPath))
            {
                Directory.CreateDirectory(studyData.TempDataPath);
            }

            string path = Path.Combine(studyData.TempDataPath, barcode + ".q100");
            // The barcode becomes part of a file name. A value containing separators or ".." could
            // resolve outside TempDataPath, so it is rejected.
            if (!IsInsideFolder(studyData.TempDataPath, path))
            {
                ret.ReturnObject = null;
                ret.Problem = "Invalid barcode";
                return ret;
            }

            // Any earlier copy of this run's file is replaced.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.WriteAllBytes(path, (byte[])ret.ReturnObject);

            // On success, ReturnObject is an anonymous object with a FilePath property instead of
            // the raw bytes.
            ret.ReturnObject = new { FilePath = path };

            return ret;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // The trailing separator stops a sibling folder from matching as a prefix. For
            // example, with base "C:\tmp\" the path "C:\tmp2\x" is rejected.
            string baseDir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Get screenshot from an instrument
        /// </summary>
        /// <param name="bm">Contains parameters to communicate with instrument like host IP address</param>
        /// <returns>InstrumentReturnClass with return object of type byte[] holding a JPG image</returns>        
        public static InstrumentReturnClass GetInstrumentScreenshot(RemoteInstrumentConfig bm)
        {
            return RunMethodHandlingInstrumetException(GetInstrumentScreenshot, new MethodParameters { RemoteInstrumentConfig = bm });
        }

        /// <summary>
        /// Get data about preloaded runs of an instrument
        /// </summary>
        /// <param name="bm">Contains parameters to communicate with instrument like host IP address</param>
        /// <returns>InstrumentReturnClass with return object holding the run logs of the instrument</returns>
        public static InstrumentReturnClass GetInstrumentRunData(RemoteInstrumentConfig bm)
        {
            return RunMethodHandlingInstrumetException(GetInstrumentRunData, new MethodParameters { RemoteInstrumentConfig = bm });
        }


    }
}
