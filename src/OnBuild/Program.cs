/*
 * Rewrites a header file in place before a build, keeping only include lines whose target exists
 * under the project directory. Main passes the project path to this step when the first argument
 * is "PreBuild". Each file operation goes through a retry helper that waits longer after each
 * failure.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;

namespace OnBuild
{
    class Program
    {
        /// <summary>
        /// Calls func up to five times and rethrows the fifth failure. The waits before retries are
        /// 10·i⁵ ms: 10, 320, 2430 and 10240.
        /// </summary>
        private static T SafeExecute<T>(Func<T> func)
        {
            int i = 1;

            while (true)
            {
                try
                {
                    return func();
                }
                catch
                {
                    if (i == 5)
                        throw;

                    Thread.Sleep(10 * (int)Math.Pow(i, 5));
                    i++;
                }
            }
        }

        private static void OnPreBuild(string projectPath)
        {
            var includesPath = Path.Combine(projectPath, "Workspace", "Assembly", "Includes.h");
            if (!new FileInfo(includesPath).Exists)
            {
                MessageBox.Show($"File not found '{includesPath}'");
                return;
            }

            var first = true;
            // All lines are read before CreateText truncates the same file.
            var includesAllLines = SafeExecute(() => File.ReadAllLines(includesPath));
            using (var includesFile = SafeExecute(() => File.CreateText(includesPath)))
            {
                foreach (var line in includesAllLines)
                {
                    // Lines that don't match the include pattern, including blank lines and
                    // comments, are dropped from the output.
                    var match = Regex.Match(line, @"^\s*#\s*include\s*[<\""]([^\"">]+)[>\""]\s*$");
                    if (match.Success)
                    {
                        // Include targets resolve against projectPath, not against the header's
                        // own folder.
                        var path = Path.Combine(projectPath, match.Groups[1].Value);

                        if (SafeExecute(() => new FileInfo(path).Exists))
                        {
                            // A newline goes before each kept line except the first, so the output
                            // has no trailing newline.
                            if (!first)
                                includesFile.WriteLine();

                            includesFile.Write(line);
                            first = false;
                        }
                    }
                }
            }
        }

        static void Main(string[] args)
        {
            // The project path is expected in args[1]; any other first argument does nothing.
            if (args[0] == "PreBuild")
            {
                OnPreBuild(args[1]);
                return;
            }
        }
    }
}
