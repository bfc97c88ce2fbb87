using System;
using System.IO;
using System.Reflection;

namespace ZentaRia
{
    /// <summary>
    /// Saves the error to a log file.
    /// </summary>
    public static class ErrorLog
    {
        private static object _lock = new object();
        private static int _logNumber = 0;

        /// <summary>
        /// Saves the exception log.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <param name="additionalInfo">The additional info.</param>
        public static void SaveExceptionLog(Exception ex, params string[] additionalInfo)
        {
            Console.WriteLine("Saving exception log...");

            // CodeBase is a file URI, and Uri.LocalPath turns it back into a filesystem path (the
            // URI is read whole: Mono's GetDirectoryName folds its "///"). Logs go in a "log"
            // folder beside the assembly.
            var location = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
            location = location + "\\log\\";

            string file;
            // The lock makes directory creation and the counter safe under concurrent calls. Calls
            // made in the same second still get distinct names.
            lock (_lock)
            {
                if (!Directory.Exists(location))
                {
                    Directory.CreateDirectory(location);
                }
                // The counter follows the seconds with no separator and is never reset while the
                // process runs.
                file = location + "log " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + _logNumber++ + ".txt";
            }

            using (var outFile = new StreamWriter(file))
            {
                // Each additional line is written first, followed by a blank line.
                foreach (var line in additionalInfo)
                {
                    outFile.WriteLine(line);
                    outFile.WriteLine();
                }

                // Writes one block per exception in the inner chain, outermost first.
                while (ex != null)
                {
                    outFile.WriteLine("Error message:");
	                outFile.WriteLine(ex.Message);
	                outFile.WriteLine();

                    outFile.WriteLine("User data:");
                    foreach (var key in ex.Data.Keys)
                        outFile.WriteLine(key + ":\t" + ex.Data[key]);
                    outFile.WriteLine();

                    outFile.WriteLine("Stack trace:");
	                outFile.WriteLine(ex.StackTrace);
	                outFile.WriteLine();
                    outFile.WriteLine();
                    outFile.WriteLine("-------------------------");
                    outFile.WriteLine();

                    ex = ex.InnerException;
                }

                outFile.Close();
            }
        }
    }
}
