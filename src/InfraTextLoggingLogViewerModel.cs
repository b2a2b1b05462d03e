/*
 * Reads tab-split text logs with the .txtlog extension for a log viewer base class that does the
 * file handling, splitting and ordering. A file counts as compatible only if its first line splits
 * into exactly eight fields, read while holding a cross-process mutex. Each line is then mapped
 * into a log model built by a caller-supplied factory. Timestamps are parsed twice, with and
 * without the time zone offset, and the base's uniqueness shift is applied to both so
 * IgnoreTimeZone can pick either one. Any parse failure yields the empty model instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Threading;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Generics;
using Core.Shared.Utilities.Log;
using Fei.Infra.LogWriter;

namespace InfraTextLoggingLogViewerPlugin
{
    public sealed class InfraTextLoggingLogViewerModel : LogViewerModel<LogFileDetails>
    {
        /// <summary>
        /// Each line must split into exactly this many fields: IsFileCompatible rejects files whose
        /// first line differs, and Parse reads indices 0 through 7.
        /// </summary>
        private const int NrOfFields = 8;
        private const string LogDateFormat = "yy-MM-dd";
        /// <summary>
        /// The no-time-zone format is a prefix of this one, and its length (15 characters) is used
        /// to cut the offset off a raw time such as "14:03:22.123456+02:00".
        /// </summary>
        private const string LogTimeFormat = "HH:mm:ss.ffffffzzz";
        private const string LogTimeFormatNoTimeZone = "HH:mm:ss.ffffff";

        public InfraTextLoggingLogViewerModel(
            IDisposeStack disposeStack,
            string id,
            CompositeCounter activeLogModelsCounter,
            int maxColumnSize,
            bool ignoreTimeZone)
            : base(
                disposeStack,
                id,
                new LogViewerModelDetails
                {
                    Description = "Infra text log reader (*.txtlog)",
                    SupportedExtension = ".txtlog",
                    CanReturnActiveFiles = false,
                    LogMessageSplitCharacter = '\t',
                    FileNamePrefixStopsAt = '.'
                },
                activeLogModelsCounter,
                maxColumnSize,
                ignoreTimeZone
            )
        {
            // The mutex is pushed onto the dispose stack so it is disposed together with this
            // model.
            Mutex = DisposeStack.Push(new TextLoggingMutex());
        }

        private TextLoggingMutex Mutex { get; }

        #region Protected overrides

        protected override IDisposable LockFile()
        {
            // The first action takes the mutex and the second releases it, so a using block around
            // this call holds the lock for its body.
            return new DisposableAction(() => Mutex.WaitOne(),
                                        () => Mutex.ReleaseMutex());
        }

        protected override bool IsFileCompatible(string fileName)
        {
            var extension = Path.GetExtension(fileName);
            // Checking the extension first avoids opening and locking files of other types.
            if (!extension.CompareIgnoreCase(Details.SupportedExtension))
            {
                return false;
            }
            try
            {
                // Use a lock to ensure that we aren't reading/writing a file while something else is still writing
                using (LockFile())
                {
                    // FileShare.ReadWrite lets a writer keep the file open while it is read, and
                    // opening gives up after five seconds.
                    using (var fileStream = IOUtils.OpenFile(fileName, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite, TimeSpan.FromSeconds(5)))
                    {
                        using (var streamReader = new StreamReader(fileStream))
                        {
                            var firstLine = streamReader.ReadLine();
                            // An empty file, or one with a blank first line, cannot show the field
                            // count and is rejected.
                            if (string.IsNullOrEmpty(firstLine))
                            {
                                return false;
                            }

                            var split = Split(firstLine);
                            // The count must match exactly, so a first line with seven or nine
                            // fields marks the whole file incompatible.
                            return split.Count == NrOfFields;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A failure to lock, open or read is reported as incompatible rather than passed
                // to the caller.
                return false;
            }
        }

        protected override bool DetectFileFormat(LogFileDetails logFileDetails, IList<string> logLineSplit)
        {
            // The layout is fixed, so detection only records the field count and always succeeds.
            logFileDetails.NumberOfFields = NrOfFields;
            return true;
        }

        /// <summary>
        /// Only the date, time and severity are read here, so preview skips the integer and message
        /// parsing that Parse does.
        /// </summary>
        protected override ILogModel ParseForPreview(IList<string> logLineSplit, LogFileDetails logFileDetails,
                                                     Func<(int fileNameIndex, DateTime uniqueTimeStamp), ILogModel>
                                                         createLogModelFunc)
        {
            try
            {
                var date = logLineSplit[0];
                var time = logLineSplit[1];
                var severity = ParseSeverity(logLineSplit[2]);

                var (timeStamp, ignoreTimeZoneTimeStamp) = ParseDateTime(date, time, logFileDetails);

                var trace = createLogModelFunc((logFileDetails.FileNameIndex,
                                                logFileDetails.IgnoreTimeZone
                                                    ? ignoreTimeZoneTimeStamp
                                                    : timeStamp));
                trace.Severity = severity;

                return trace;
            }
            catch (Exception)
            {
                // A malformed line, such as a bad timestamp or too few fields, becomes the shared
                // empty instance.
                return Empty<LogModel>.Instance;
            }
        }

        protected override ILogModel Parse(IList<string> logLineSplit, LogFileDetails logFileDetails,
                                           Func<(int fileNameIndex, DateTime uniqueTimeStamp), ILogModel>
                                               createLogModelFunc)
        {
            try
            {
                var date = logLineSplit[0];
                var time = logLineSplit[1];
                var severity = ParseSeverity(logLineSplit[2]);
                // int.Parse throws on a non-numeric id, and the catch below then turns the line
                // into the empty model.
                var threadId = int.Parse(logLineSplit[3]);
                var processId = int.Parse(logLineSplit[4]);
                var category = logLineSplit[5];
                // Audience is taken from the same column that is stored as Category.
                var audience = ParseAudience(logLineSplit[5]);
                var originator = logLineSplit[6];
                
                var trimmedMessage = logLineSplit[7];
                // Lines with an empty message field are dropped as empty models.
                if (string.IsNullOrEmpty(trimmedMessage))
                {
                    return Empty<LogModel>.Instance;
                }
                var (message, className) = LogModelUtils.GetMessageAndClassName(trimmedMessage);
                trimmedMessage = message;

                // Only Info lines, including those marked D, are reclassified by message keywords;
                // W, E and C keep their explicit severity.
                if (severity == Severity.Info)
                {
                    // Determine the severity based on various keywords in the message
                    (severity, trimmedMessage) = LogModelUtils.GetSeverity(trimmedMessage, severity);
                }

                var (timeStamp, ignoreTimeZoneTimeStamp) = ParseDateTime(date, time, logFileDetails);

                var trace = createLogModelFunc((logFileDetails.FileNameIndex,
                                                logFileDetails.IgnoreTimeZone
                                                    ? ignoreTimeZoneTimeStamp
                                                    : timeStamp));

                trace.ThreadId = threadId;
                trace.ProcessId = processId;
                trace.Audience = audience;
                trace.Severity = severity;
                trace.Originator = originator;
                trace.ClassName = className;
                trace.Category = category;
                trace.AppendMessage(trimmedMessage, false);
                return trace;
            }
            catch (Exception)
            {
                return Empty<LogModel>.Instance;
            }
        }
        #endregion

        #region Private methods

        private static (DateTime timeStamp, DateTime ignoreTimeZoneTimeStamp) ParseDateTime(string date, string time,
                                                                                     LogFileDetails logFileDetails)
        {
            // The date and time are joined with a comma to match the joined format, and the parsed
            // zzz offset converts the result into local time.
            var timeStamp = DateTime.ParseExact(date + "," + time, LogDateFormat + "," + LogTimeFormat,
                                                CultureInfo.InvariantCulture);
            // The base may shift this stamp to keep entries unique, and the size of that shift is
            // reapplied below.
            var uniqueTimeStamp = GetUniqueTimeStamp(logFileDetails, timeStamp);
            // Cutting the time to 15 characters removes the offset, so "14:03:22.123456+02:00" is
            // read as the wall-clock time 14:03:22.123456, assumed to be local.
            var ignoreTimeZoneTimeStamp = DateTime.ParseExact(date + "," + time.Left(LogTimeFormatNoTimeZone.Length),
                                                              LogDateFormat + "," + LogTimeFormatNoTimeZone,
                                                              CultureInfo.InvariantCulture,
                                                              DateTimeStyles.AssumeLocal);
            // The same shift is added here, so if the unique stamp is one tick later than the
            // parsed one, the zone-free stamp also moves one tick and keeps the same order.
            ignoreTimeZoneTimeStamp += uniqueTimeStamp - timeStamp;
            return (uniqueTimeStamp, ignoreTimeZoneTimeStamp);
        }

        private static Audience ParseAudience(string category)
        {
            // The match is case-insensitive on a substring, so any category containing the word
            // counts. Every other category, including an empty one, is Support.
            if (category.ContainsIgnoreCase("Developer"))
            {
                return Audience.Developer;
            }

            return Audience.Support;
        }

        private static Severity ParseSeverity(string severity)
        {
            switch (severity)
            {
                case "D":
                case "I":
                    return Severity.Info;
                case "W":
                    return Severity.Warning;
                case "E":
                    return Severity.Error;
                case "C":
                    return Severity.Critical;
                default:
                    return Severity.Unknown;
            }
        }
        #endregion
    }
}
