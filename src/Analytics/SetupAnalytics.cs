using System;
using System.Diagnostics;
using System.IO;
using GALRALIX.CADCAM.Setup.Launcher;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;

namespace GALRALIX.CADCAM.Setup.Analytics
{
    /// <summary>
    /// Records the setup steps of one session as JSON lines in %TEMP%\SetupAnalytics_SESSIONID.json
    /// and keeps the user's consent in HKLM, where a later run and the installer read it. Failures
    /// to write the JSON are logged, never thrown, so analytics can not stop a setup.
    /// </summary>
    public class SetupAnalytics
    {
        private static Logger logger = LogManager.GetLogger("SetupAnalytics");

        // The same key that RegistryService reads the collector version from.
        private const string SETUPBASEKEY = @"SOFTWARE\Valtara Evvovik\CADCAM\Setup";
        private const string PARTICIPATIONVALUE = "SetupAnalyticsParticipation";
        private const string COLLECTORPATHVALUE = "SetupAnalyticsCollectorPath";
        // Older collectors do not take a /SessionID, so they are not used.
        private static readonly Version MINIMUMCOLLECTORVERSION = new Version(1, 0);

        private StreamWriter writer;

        public Guid SessionId { get; set; }

        public bool AnalyticsLogging { get; private set; }

        public bool ParticipateAnalytics
        {
            get
            {
                return RegistryService.GetHKLMRegistryString(SETUPBASEKEY, PARTICIPATIONVALUE) == "1";
            }
        }

        public bool LfsServiceAvailable
        {
            get
            {
                return RegistryService.CheckSetupAnalytics(MINIMUMCOLLECTORVERSION);
            }
        }

        private string jsonPath
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), "SetupAnalytics_" + SessionId.ToString().ToUpper() + ".json");
            }
        }

        /// <summary>
        /// Appends, because a session goes on after a restart and its records stay in one file.
        /// </summary>
        public void TryOpenStream()
        {
            logger.Trace("Begin TryOpenStream()");
            try
            {
                // Others may read while the launcher writes, so the collector can copy the file.
                writer = new StreamWriter(new FileStream(jsonPath, FileMode.Append, FileAccess.Write, FileShare.Read));
                writer.AutoFlush = true;
                AnalyticsLogging = true;
            }
            catch (Exception exception)
            {
                logger.Error("Could not open {0}: {1}", jsonPath, exception.Message);
                AnalyticsLogging = false;
            }
            logger.Trace("End TryOpenStream()");
        }

        /// <summary>
        /// Writes one JSON object a line.
        /// </summary>
        public void Log(string product, string stage, string action, object data)
        {
            var record = new
            {
                SessionId,
                Time = DateTime.UtcNow,
                Product = product,
                Stage = stage,
                Action = action,
                Data = data
            };
            writer.WriteLine(JsonConvert.SerializeObject(record, Formatting.None));
        }

        public void SetAnalyticsParticipation()
        {
            logger.Trace("Begin SetAnalyticsParticipation()");
            using (RegistryKey regkey = Registry.LocalMachine.CreateSubKey(SETUPBASEKEY))
            {
                regkey.SetValue(PARTICIPATIONVALUE, 1, RegistryValueKind.DWord);
            }
            logger.Trace("End SetAnalyticsParticipation()");
        }

        public void ClearSetupAnalyticsParticipation()
        {
            logger.Trace("Begin ClearSetupAnalyticsParticipation()");
            using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(SETUPBASEKEY, true))
            {
                regkey?.DeleteValue(PARTICIPATIONVALUE, false);
            }
            logger.Trace("End ClearSetupAnalyticsParticipation()");
        }

        /// <summary>
        /// Declining removes what was recorded so far; nothing is logged to the JSON afterwards.
        /// </summary>
        public void TryDeleteAnalyticsJson()
        {
            logger.Trace("Begin TryDeleteAnalyticsJson()");
            AnalyticsLogging = false;
            try
            {
                writer?.Dispose();
                writer = null;
                File.Delete(jsonPath);
            }
            catch (Exception exception)
            {
                logger.Error("Could not delete {0}: {1}", jsonPath, exception.Message);
            }
            logger.Trace("End TryDeleteAnalyticsJson()");
        }

        /// <summary>
        /// Hands this session's JSON to the installed log collector. App waits for it right before a
        /// possible reboot, so the collector is done before Windows restarts.
        /// </summary>
        public void RunLogCollector(bool waitForExit)
        {
            logger.Trace("Begin RunLogCollector()");
            string collectorPath = RegistryService.GetHKLMRegistryString(SETUPBASEKEY, COLLECTORPATHVALUE);
            if (string.IsNullOrEmpty(collectorPath) || !File.Exists(collectorPath))
            {
                logger.Warn("Log collector not found at {0}", collectorPath);
                return;
            }

            string arguments = "/SessionID=" + SessionId.ToString().ToUpper() + " \"" + jsonPath + "\"";
            logger.Info("Starting {0} {1}", collectorPath, arguments);
            using (Process collector = Process.Start(new ProcessStartInfo(collectorPath, arguments)))
            {
                if (waitForExit)
                {
                    collector.WaitForExit();
                    logger.Debug("Log collector exitcode = {0}", collector.ExitCode);
                }
            }
            logger.Trace("End RunLogCollector()");
        }
    }
}
