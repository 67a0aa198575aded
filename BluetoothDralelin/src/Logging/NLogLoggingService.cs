using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace Dralelin.Logging
{
    /// <summary>
    /// Logging service that writes through NLog into the CSV file the log page reads:
    /// &lt;LocalApplicationData&gt;/logs/nlog_dralelin.csv, one header row, older files moved to
    /// logs/archives. The log page splits each line on every comma and reads the time stamp from
    /// field 0, the level from field 2 and the message from field 9, so the message is written
    /// without commas or line breaks: a comma becomes ';' and a line break becomes "::", which the
    /// page shows again as a line break.
    /// </summary>
    public class NLogLoggingService : ILoggingService
    {
        public const string LOG_FOLDER = "logs";
        public const string ARCHIVE_FOLDER = "archives";
        public const string LOG_FILENAME = "nlog_dralelin.csv";

        private readonly Logger mLogger;

        public NLogLoggingService()
        {
            // Create: the folder may not exist yet on first start, and GetFolderPath gives an empty
            // path for a folder that does not exist.
            string logsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), LOG_FOLDER);

            CsvLayout csvLayout = new CsvLayout
            {
                Delimiter = CsvColumnDelimiterMode.Comma,
                WithHeader = true
            };
            csvLayout.Columns.Add(new CsvColumn("time", "${longdate}"));
            csvLayout.Columns.Add(new CsvColumn("logger", "${logger}"));
            csvLayout.Columns.Add(new CsvColumn("level", "${level:uppercase=true}"));
            csvLayout.Columns.Add(new CsvColumn("processid", "${processid}"));
            csvLayout.Columns.Add(new CsvColumn("processname", "${processname}"));
            csvLayout.Columns.Add(new CsvColumn("threadid", "${threadid}"));
            csvLayout.Columns.Add(new CsvColumn("threadname", "${threadname}"));
            csvLayout.Columns.Add(new CsvColumn("machinename", "${machinename}"));
            csvLayout.Columns.Add(new CsvColumn("sequenceid", "${sequenceid}"));
            csvLayout.Columns.Add(new CsvColumn("message", "${message}"));

            FileTarget fileTarget = new FileTarget("csv")
            {
                FileName = Path.Combine(logsPath, LOG_FILENAME),
                ArchiveFileName = Path.Combine(logsPath, ARCHIVE_FOLDER, "nlog_dralelin.{#}.csv"),
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveAboveSize = 1024 * 1024,
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                MaxArchiveFiles = 1,
                // The log page reads the file while the application keeps writing to it.
                KeepFileOpen = false,
                Layout = csvLayout
            };

            LoggingConfiguration config = new LoggingConfiguration();
            config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget);
            LogManager.Configuration = config;

            mLogger = LogManager.GetLogger("Dralelin");
        }

        public void Info(string format, params object[] args)
        {
            Write(LogLevel.Info, format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write(LogLevel.Warn, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write(LogLevel.Error, format, args);
        }

        private void Write(LogLevel aLevel, string aFormat, object[] aArgs)
        {
            string message = aFormat ?? string.Empty;
            if (aArgs != null && aArgs.Length > 0)
            {
                try
                {
                    message = string.Format(message, aArgs);
                }
                catch (FormatException)
                {
                    // Like NLog itself, a format that does not fit its arguments is logged as
                    // written rather than failing the caller.
                    message = string.Format("{0}::{1}", message, string.Join("::", aArgs));
                }
            }

            message = message.Replace("\r\n", "::").Replace("\n", "::").Replace("\r", "::").Replace(",", ";");

            mLogger.Log(aLevel, message);
        }
    }
}
