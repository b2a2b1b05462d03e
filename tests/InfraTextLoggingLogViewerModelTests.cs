/*
 * Tests the plug-in's model with xUnit against small tab-separated files written into a fresh
 * temporary folder. The tests cover which files it accepts, which fields a full read gives, what a
 * preview read keeps, and how the time zone option changes timestamps. Each test builds lines with
 * Line, writes them with WriteFile and reads them through a model from CreateModel. xUnit makes a
 * new instance for each test, so each test has its own folder and dispose stack, and both are
 * released in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Threading;
using Core.Shared.Utilities.Dispose;
using InfraTextLoggingLogViewerPlugin;
using Xunit;

namespace InfraTextLoggingLogViewerPlugin.Tests
{
    public sealed class InfraTextLoggingLogViewerModelTests : IDisposable
    {
        private const string Time = "13:45:07.123456+05:00";
        /// <summary>
        /// The 1234560 ticks are the 0.123456 s written in Time. ConvertedTime moves that clock
        /// time from +05:00 into the local zone of the machine that runs the tests, so the expected
        /// values hold in any zone.
        /// </summary>
        private static readonly DateTime WrittenTime = new DateTime(2024, 1, 2, 13, 45, 7).AddTicks(1234560);
        private static readonly DateTime ConvertedTime =
            new DateTimeOffset(WrittenTime, TimeSpan.FromHours(5)).LocalDateTime;

        private readonly DisposeStack disposeStack = new DisposeStack();
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // The stack goes first, so everything the models pushed onto it is disposed before the
            // folder and its files are deleted.
            disposeStack.Dispose();
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData("a.TxtLog", 8, true)]
        [InlineData("a.log", 8, false)]
        [InlineData("a.txtlog", 0, false)]
        [InlineData("a.txtlog", 7, false)]
        public void CanOpenAcceptsATxtlogWhoseFirstLineHasEightFields(string name, int fields, bool expected)
        {
            // The header fields hold the word "field", not a date, so the expected result rests
            // only on the extension, matched regardless of case, and on the first line having
            // eight fields. With 0 fields the first line is empty, and the valid second line does
            // not make the file acceptable.
            var fileName = WriteFile(name, string.Join("\t", Enumerable.Repeat("field", fields)), Line("I", "", "m"));

            Assert.Equal(expected, CreateModel(false).CanOpen(fileName));
        }

        [Fact]
        public void ReadGivesTheFieldsOfEachLine()
        {
            // Eight lines, but six entries are expected: the line whose thread id is "abc" and the
            // line with an empty message give none. The Replace hits only the thread id, the one
            // field that equals "12".
            var fileName = WriteFile("read.txtlog",
                                     Line("I", "Trace.DEVELOPER", "[OrderStore] Order 12 stored"),
                                     Line("D", "General", "An Exception was thrown"),
                                     Line("W", "General", "error ignored"),
                                     Line("E", "General", "failed"),
                                     Line("C", "General", "stopped"),
                                     Line("i", "General", "odd letter"),
                                     Line("I", "General", "bad thread id").Replace("\t12\t", "\tabc\t"),
                                     Line("I", "General", ""));

            var entries = CreateModel(false).Read(fileName, 3, false);

            var first = entries[0];
            // The bracketed prefix becomes ClassName and leaves the message, and the category
            // "Trace.DEVELOPER" gives the Developer audience, where "General" gives Support.
            Assert.Equal((3, ConvertedTime, 12, 34, "Trace.DEVELOPER", Audience.Developer, "Worker", "OrderStore",
                          "Order 12 stored"),
                         (first.FileNameIndex, first.TimeStamp, first.ThreadId, first.ProcessId, first.Category,
                          first.Audience, first.Originator, first.ClassName, first.Message));
            // "D" with "Exception" in its message is expected as Error, "W" with "error" stays
            // Warning, and the lowercase "i" gives Unknown.
            Assert.Equal(new[] { Severity.Info, Severity.Error, Severity.Warning, Severity.Error, Severity.Critical,
                                 Severity.Unknown },
                         entries.Select(entry => entry.Severity));
            Assert.Equal(Audience.Support, entries[1].Audience);
            // Every line carries the same written time, so each later entry is expected one tick
            // later: ticks 0 to 5.
            Assert.Equal(Enumerable.Range(0, 6).Select(ticks => ConvertedTime.AddTicks(ticks)),
                         entries.Select(entry => entry.TimeStamp));
        }

        [Fact]
        public void PreviewGivesTimeStampAndSeverityOnly()
        {
            var fileName = WriteFile("preview.txtlog", Line("W", "General", "[Store] full"),
                                     Line("I", "General", "An exception"));

            var entries = CreateModel(false).Read(fileName, 0, true);

            // A preview keeps no message, and "An exception" under "I" stays Info, yet timestamps
            // are still made unique.
            Assert.Equal(new[] { (ConvertedTime, Severity.Warning, ""), (ConvertedTime.AddTicks(1), Severity.Info, "") },
                         entries.Select(entry => (entry.TimeStamp, entry.Severity, entry.Message)));
        }

        [Fact]
        public void IgnoreTimeZoneReadsTheTimeAsWritten()
        {
            var fileName = WriteFile("zone.txtlog", Line("I", "General", "started"));

            // A fresh model is made for each read, so each read starts from its own model.
            Assert.Equal(WrittenTime, CreateModel(true).Read(fileName, 0, false).Single().TimeStamp);
            Assert.Equal(WrittenTime, CreateModel(true).Read(fileName, 0, true).Single().TimeStamp);
            Assert.Equal(ConvertedTime, CreateModel(false).Read(fileName, 0, false).Single().TimeStamp);
        }

        private InfraTextLoggingLogViewerModel CreateModel(bool ignoreTimeZone)
        {
            return new InfraTextLoggingLogViewerModel(disposeStack, "txtlog", new CompositeCounter(), 4096,
                                                      ignoreTimeZone);
        }

        private string WriteFile(string name, params string[] lines)
        {
            var fileName = Path.Combine(folder, name);
            File.WriteAllLines(fileName, lines);
            return fileName;
        }

        private static string Line(string severity, string category, string message)
        {
            // Field order is date, time, severity letter, thread id 12, process id 34, category,
            // originator and message.
            return string.Join("\t", "24-01-02", Time, severity, "12", "34", category, "Worker", message);
        }
    }
}
