/*
 * Maps the first argument, with its exact argument count, to one MergingTool job: it returns 0
 * once that job returns, and for anything else it prints the usage to standard error and returns
 * 1.
 */
using System;
using log4net.Config;

namespace Dashboard {
    /// <summary>
    /// Runs the one MergingTool job that the first argument names. GAP and SHIFT are read as
    /// TimeSpan.Parse reads them, so 2:00 is two hours.
    /// </summary>
    public class Program {
        private const string Usage = "Usage: Dashboard generate NUMBER GAP | generate-actual NUMBER GAP | remove | update SHIFT";

        public static int Main(string[] args) {
            // log4net's basic setup, which logs to the console, runs before the arguments are
            // parsed, so logging is in place before any job starts.
            BasicConfigurator.Configure();
            string command = args.Length > 0 ? args[0] : null;
            int number;
            TimeSpan span;

            // Counts are exact, so "generate 3 2:00 extra", or a GAP that TimeSpan cannot parse,
            // falls through to the usage.
            if (command == "generate" && args.Length == 3 && int.TryParse(args[1], out number) && TimeSpan.TryParse(args[2], out span)) {
                MergingTool.GenerateTestFiles(number, span);
            } else if (command == "generate-actual" && args.Length == 3 && int.TryParse(args[1], out number) && TimeSpan.TryParse(args[2], out span)) {
                MergingTool.GenerateActualTestFiles(number, span);
            } else if (command == "remove" && args.Length == 1) {
                MergingTool.RemoveTestFiles();
            } else if (command == "update" && args.Length == 2 && TimeSpan.TryParse(args[1], out span)) {
                MergingTool.Update(span);
            } else {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            return 0;
        }
    }
}
