// Stands in for the log viewer's Core.Shared libraries: only the members that the plug-in and its host use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Threading;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Generics;

namespace Core.Shared.Interfaces.Dispose
{
    public interface IDisposeStack
    {
        T Push<T>(T item) where T : IDisposable;
    }
}

namespace Core.Shared.Interfaces.Threading
{
    public class CompositeCounter
    {
        private int count;

        public void Increment()
        {
            Interlocked.Increment(ref count);
        }

        public void Decrement()
        {
            Interlocked.Decrement(ref count);
        }
    }
}

namespace Core.Shared.Interfaces.Log
{
    public enum Severity
    {
        Unknown,
        Info,
        Warning,
        Error,
        Critical
    }

    public enum Audience
    {
        Support,
        Developer
    }

    public interface ILogModel
    {
        int FileNameIndex { get; }
        DateTime TimeStamp { get; }
        string Message { get; }
        Severity Severity { get; set; }
        int ThreadId { get; set; }
        int ProcessId { get; set; }
        Audience Audience { get; set; }
        string Originator { get; set; }
        string ClassName { get; set; }
        string Category { get; set; }
        void AppendMessage(string text, bool newLine);
    }
}

namespace Core.Shared.Utilities
{
    public static class StringExtensions
    {
        public static bool CompareIgnoreCase(this string text, string other)
        {
            return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool ContainsIgnoreCase(this string text, string part)
        {
            return text.Contains(part, StringComparison.OrdinalIgnoreCase);
        }

        public static string Left(this string text, int length)
        {
            return text.Length > length ? text.Substring(0, length) : text;
        }
    }
}

namespace Core.Shared.Utilities.Dispose
{
    public sealed class DisposeStack : IDisposeStack, IDisposable
    {
        private readonly Stack<IDisposable> items = new Stack<IDisposable>();

        public T Push<T>(T item) where T : IDisposable
        {
            items.Push(item);
            return item;
        }

        public void Dispose()
        {
            while (items.Count > 0)
            {
                items.Pop().Dispose();
            }
        }
    }

    public sealed class DisposableAction : IDisposable
    {
        private readonly Action onDispose;

        public DisposableAction(Action onCreate, Action onDispose)
        {
            this.onDispose = onDispose;
            onCreate();
        }

        public void Dispose()
        {
            onDispose();
        }
    }
}

namespace Core.Shared.Utilities.FileAndDisk
{
    public static class IOUtils
    {
        public static FileStream OpenFile(string fileName, FileMode fileMode, FileAccess fileAccess,
                                          FileShare fileShare, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return new FileStream(fileName, fileMode, fileAccess, fileShare);
                }
                // A missing file is not held by another process, so it is not waited for.
                catch (IOException) when (File.Exists(fileName) && stopwatch.Elapsed < timeout)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Core.Shared.Utilities.Generics
{
    public static class Empty<T> where T : new()
    {
        public static T Instance { get; } = new T();
    }
}

namespace Core.Shared.Utilities.Log
{
    public sealed class LogModel : ILogModel
    {
        public int FileNameIndex { get; init; }
        public DateTime TimeStamp { get; init; }
        public string Message { get; private set; } = string.Empty;
        public Severity Severity { get; set; }
        public int ThreadId { get; set; }
        public int ProcessId { get; set; }
        public Audience Audience { get; set; }
        public string Originator { get; set; }
        public string ClassName { get; set; }
        public string Category { get; set; }

        public void AppendMessage(string text, bool newLine)
        {
            Message += newLine ? Environment.NewLine + text : text;
        }
    }

    public static class LogModelUtils
    {
        private static readonly Regex ClassNamePrefix = new Regex(@"^\[([^\]]+)\]\s*(.*)$", RegexOptions.Singleline);

        public static (string message, string className) GetMessageAndClassName(string message)
        {
            var match = ClassNamePrefix.Match(message);
            return match.Success ? (match.Groups[2].Value, match.Groups[1].Value) : (message, string.Empty);
        }

        public static (Severity severity, string message) GetSeverity(string message, Severity severity)
        {
            var keywordSeverity = message.ContainsIgnoreCase("critical") ? Severity.Critical
                : message.ContainsIgnoreCase("error") || message.ContainsIgnoreCase("exception") ? Severity.Error
                : message.ContainsIgnoreCase("warning") ? Severity.Warning
                : severity;
            return (keywordSeverity > severity ? keywordSeverity : severity, message.Trim());
        }
    }

    public class LogViewerModelDetails
    {
        public string Description { get; set; }
        public string SupportedExtension { get; set; }
        public bool CanReturnActiveFiles { get; set; }
        public char LogMessageSplitCharacter { get; set; }
        public char FileNamePrefixStopsAt { get; set; }
    }

    public class LogFileDetails
    {
        public int FileNameIndex { get; set; }
        public bool IgnoreTimeZone { get; set; }
        public int NumberOfFields { get; set; }
        internal HashSet<DateTime> GivenTimeStamps { get; } = new HashSet<DateTime>();
    }

    public abstract class LogViewerModel<TLogFileDetails> where TLogFileDetails : LogFileDetails, new()
    {
        private readonly int maxColumnSize;
        private readonly bool ignoreTimeZone;

        protected LogViewerModel(IDisposeStack disposeStack, string id, LogViewerModelDetails details,
                                 CompositeCounter activeLogModelsCounter, int maxColumnSize, bool ignoreTimeZone)
        {
            DisposeStack = disposeStack;
            Details = details;
            this.maxColumnSize = maxColumnSize;
            this.ignoreTimeZone = ignoreTimeZone;
            DisposeStack.Push(new DisposableAction(activeLogModelsCounter.Increment,
                                                   activeLogModelsCounter.Decrement));
        }

        public LogViewerModelDetails Details { get; }

        protected IDisposeStack DisposeStack { get; }

        public bool CanOpen(string fileName)
        {
            return IsFileCompatible(fileName);
        }

        public IList<ILogModel> Read(string fileName, int fileNameIndex, bool preview)
        {
            var logFileDetails = new TLogFileDetails { FileNameIndex = fileNameIndex, IgnoreTimeZone = ignoreTimeZone };
            var entries = new List<ILogModel>();
            using (LockFile())
            {
                using (var streamReader = new StreamReader(IOUtils.OpenFile(fileName, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite, TimeSpan.FromSeconds(5))))
                {
                    var isFirstLine = true;
                    string line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        var split = Split(line);
                        if (isFirstLine && !DetectFileFormat(logFileDetails, split))
                        {
                            break;
                        }
                        isFirstLine = false;
                        var entry = preview
                            ? ParseForPreview(split, logFileDetails, CreateLogModel)
                            : Parse(split, logFileDetails, CreateLogModel);
                        if (!ReferenceEquals(entry, Empty<LogModel>.Instance))
                        {
                            entries.Add(entry);
                        }
                    }
                }
            }
            return entries;
        }

        protected IList<string> Split(string line)
        {
            return line.Split(Details.LogMessageSplitCharacter).Select(field => field.Left(maxColumnSize)).ToList();
        }

        protected static DateTime GetUniqueTimeStamp(LogFileDetails details, DateTime timeStamp)
        {
            while (!details.GivenTimeStamps.Add(timeStamp))
            {
                timeStamp = timeStamp.AddTicks(1);
            }
            return timeStamp;
        }

        protected abstract IDisposable LockFile();

        protected abstract bool IsFileCompatible(string fileName);

        protected abstract bool DetectFileFormat(TLogFileDetails logFileDetails, IList<string> logLineSplit);

        protected abstract ILogModel ParseForPreview(IList<string> logLineSplit, TLogFileDetails logFileDetails,
                                                     Func<(int fileNameIndex, DateTime uniqueTimeStamp), ILogModel>
                                                         createLogModelFunc);

        protected abstract ILogModel Parse(IList<string> logLineSplit, TLogFileDetails logFileDetails,
                                           Func<(int fileNameIndex, DateTime uniqueTimeStamp), ILogModel>
                                               createLogModelFunc);

        private static ILogModel CreateLogModel((int fileNameIndex, DateTime uniqueTimeStamp) key)
        {
            return new LogModel { FileNameIndex = key.fileNameIndex, TimeStamp = key.uniqueTimeStamp };
        }
    }
}
