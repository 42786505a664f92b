/*
 * Replaces an application's files from a zip package and then starts the application again. Main
 * parses "--key value" arguments and waits for the process given by pid to end. It then extracts
 * the package beside itself, copies the extracted tree over the target folder and launches the
 * named exe there. Each step runs only after the one before it returns, and any exception ends the
 * chain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace FenraTec.Updater
{
    internal static class Program
    {
        /// <summary>
        /// Returns 2 when the arguments are incomplete or the package file is missing, and 1 when
        /// any later step throws. It returns 0 once the restart has been attempted, even when the
        /// exe is not found and nothing is started.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                var arguments = UpdateArguments.Parse(args);
                if (!arguments.IsValid)
                {
                    return 2;
                }

                WaitForProcessExit(arguments.ProcessId);

                var extractDir = PrepareExtractDir(arguments.PackagePath);
                CopyDirectory(extractDir, arguments.TargetDir);
                RestartApplication(arguments.TargetDir, arguments.ExeName);
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        private static void WaitForProcessExit(int processId)
        {
            if (processId <= 0)
            {
                return;
            }

            // Polls at most 600 times, 500 ms apart. The wait therefore ends after about 300
            // seconds even if the process is still running, and the update goes on.
            for (var i = 0; i < 600; i++)
            {
                try
                {
                    using (var process = Process.GetProcessById(processId))
                    {
                        if (process == null || process.HasExited)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                    // GetProcessById throws when no process has this id, and that is taken to mean
                    // the process has exited.
                    break;
                }

                Thread.Sleep(500);
            }
        }

        private static string PrepareExtractDir(string packagePath)
        {
            var baseDir = Path.GetDirectoryName(packagePath);
            // The folder sits beside the package and is named from the current time to the second.
            // A folder left from the same second is deleted so that extraction starts empty.
            var extractDir = Path.Combine(baseDir, "extract_" + DateTime.Now.ToString("yyyyMMddHHmmss"));

            if (Directory.Exists(extractDir))
            {
                Directory.Delete(extractDir, true);
            }

            ZipFile.ExtractToDirectory(packagePath, extractDir);

            var directories = Directory.GetDirectories(extractDir);
            var files = Directory.GetFiles(extractDir);
            // A package whose entries all sit under one top-level folder is unwrapped. That
            // folder, not the extract folder, becomes the copy source, so its contents land
            // directly in the target.
            if (directories.Length == 1 && files.Length == 0)
            {
                return directories[0];
            }

            return extractDir;
        }

        private static void CopyDirectory(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // Directories are created first so that empty ones also appear in the target.
            foreach (var directory in 
                Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                // For a source ...\app and a directory ...\app\img\icons, cutting off the prefix
                // and the separator leaves img\icons.
                var relativeDir = directory.Substring(sourceDir.Length).TrimStart(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                var destinationDir = Path.Combine(targetDir, relativeDir);
                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }
            }

            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                var relativeFile = file.Substring(sourceDir.Length).TrimStart(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                var destinationFile = Path.Combine(targetDir, relativeFile);
                var destinationFileDir = Path.GetDirectoryName(destinationFile);
                if (!Directory.Exists(destinationFileDir))
                {
                    Directory.CreateDirectory(destinationFileDir);
                }

                // Existing target files are overwritten.
                File.Copy(file, destinationFile, true);
            }
        }

        private static void RestartApplication(string targetDir, string exeName)
        {
            // A missing exe ends the update without a restart, and Main still returns 0.
            if (string.IsNullOrEmpty(exeName))
            {
                return;
            }

            var exePath = Path.Combine(targetDir, exeName);
            if (!File.Exists(exePath))
            {
                return;
            }

            var info = new ProcessStartInfo(exePath);
            info.WorkingDirectory = targetDir;
            Process.Start(info);
        }

        private sealed class UpdateArguments
        {
            public int ProcessId;
            public string PackagePath;
            public string TargetDir;
            public string ExeName;

            public bool IsValid
            {
                get
                {
                    return ProcessId > 0
                        && !string.IsNullOrEmpty(PackagePath)
                        && File.Exists(PackagePath)
                        && !string.IsNullOrEmpty(TargetDir)
                        && !string.IsNullOrEmpty(ExeName);
                }
            }

            public static UpdateArguments Parse(string[] args)
            {
                var arguments = new UpdateArguments();
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                for (var i = 0; i < args.Length; i++)
                {
                    var key = args[i];
                    // A token starting with "--" takes the next token as its value, and both
                    // tokens are consumed. Any other token is ignored, and so is a final "--key"
                    // with nothing after it. Keys match case-insensitively and a repeated key
                    // keeps its last value, so "--PID 7 --pid 9" gives 9.
                    if (key.StartsWith("--") && i + 1 < args.Length)
                    {
                        map[key.Substring(2)] = args[i + 1];
                        i++;
                    }
                }

                int processId;
                // A missing or non-numeric pid leaves ProcessId at 0, which IsValid rejects.
                if (int.TryParse(Read(map, "pid"), out processId))
                {
                    arguments.ProcessId = processId;
                }
                arguments.PackagePath = Read(map, "zip");
                arguments.TargetDir = Read(map, "target");
                arguments.ExeName = Read(map, "exe");
                return arguments;
            }

            private static string Read(Dictionary<string, string> map, string key)
            {
                string value;
                // Missing keys read as an empty string, never null, so the IsNullOrEmpty checks in
                // IsValid catch them.
                return map.TryGetValue(key, out value) ? value : "";
            }
        }
    }
}
