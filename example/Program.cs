// Does the log viewer's part: makes the plug-in's model as the viewer does, asks it whether it can open each
// file and prints the entries that it reads, one tab-separated line each.
using System;
using System.Linq;
using Core.Shared.Interfaces.Threading;
using Core.Shared.Utilities.Dispose;
using InfraTextLoggingLogViewerPlugin;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Arguments that start with "--" are options; all others are file names, kept in
            // order, so the index given to Read is a file's position among the file names only.
            // For example, "--preview a.txtlog b.txtlog" gives a.txtlog index 0 and b.txtlog index
            // 1.
            var fileNames = args.Where(arg => !arg.StartsWith("--")).ToList();
            // Whatever the model pushes onto this stack is disposed when this block ends, after
            // every file has been read.
            using (var disposeStack = new DisposeStack())
            {
                var model = new InfraTextLoggingLogViewerModel(disposeStack, "txtlog", new CompositeCounter(), 4096,
                                                               args.Contains("--ignore-time-zone"));
                for (var fileNameIndex = 0; fileNameIndex < fileNames.Count; fileNameIndex++)
                {
                    var fileName = fileNames[fileNameIndex];
                    // A file that the model rejects is reported and skipped, but its index is
                    // still used up, so later files keep their positions.
                    if (!model.CanOpen(fileName))
                    {
                        Console.WriteLine($"{fileName}: not a file for the {model.Details.Description}");
                        continue;
                    }
                    foreach (var entry in model.Read(fileName, fileNameIndex, args.Contains("--preview")))
                    {
                        // The format prints six fractional digits, so the microseconds of each
                        // timestamp show.
                        Console.WriteLine(string.Join("\t", entry.FileNameIndex,
                                                      entry.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss.ffffff"),
                                                      entry.Severity, entry.ThreadId, entry.ProcessId, entry.Category,
                                                      entry.Audience, entry.Originator, entry.ClassName,
                                                      entry.Message));
                    }
                }
            }
        }
    }
}
