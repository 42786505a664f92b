/*
 * Starts an application update by handing a downloaded package to a separate process that waits
 * for this process to exit. If an updater executable sits beside the application, a timestamped
 * copy is placed in a tools folder under the update work directory and started with pid, zip,
 * target, exe and version arguments. Otherwise a batch file runs a PowerShell script that waits,
 * extracts the zip, copies it over the install folder and restarts the exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FenraTec
{
    internal static class AppUpdateInstaller
    {
        /// <summary>
        /// Returns true once the helper process starts, not when the update finishes; any
        /// exception, such as a failed copy or launch, gives false with its message.
        /// </summary>
        public static bool StartInstall(AppUpdateInfo info, string packagePath, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                string updaterPath = Path.Combine(Application.StartupPath, "FenraTec.Updater.exe");
                if (File.Exists(updaterPath))
                {
                    string toolDir=Path.Combine(AppUpdateSettings.UpdateWorkDir,"tools");
                    if(!Directory.Exists(toolDir))
                        Directory.CreateDirectory(toolDir);
                    // The copy, not the file in the install folder, is what runs while that folder
                    // is updated; overwrite true covers two launches within the same second.
                    string updaterCopyPath=Path.Combine(toolDir,"FenraTec.Updater."+DateTime.Now.ToString("yyyyMMddHHmmss")+".exe");
                    File.Copy(updaterPath,updaterCopyPath,true);

                    // Null info passes an empty version string.
                    string arguments = BuildUpdaterArguments(packagePath, info == null ? "" : info.VersionText);
                    ProcessStartInfo psi = new ProcessStartInfo(updaterCopyPath, arguments);
                    psi.UseShellExecute = false;
                    psi.WorkingDirectory=toolDir;
                    Process.Start(psi);
                    return true;
                }

                string fallbackPath = Path.Combine(AppUpdateSettings.UpdateWorkDir, "apply_update_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bat");
                File.WriteAllText(fallbackPath, BuildFallbackBatch(packagePath), Encoding.Default);
                ProcessStartInfo fallbackInfo = new ProcessStartInfo(fallbackPath);
                fallbackInfo.UseShellExecute = true;
                fallbackInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(fallbackInfo);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Each value is quoted, so pid 4120 becomes --pid "4120".
        /// </summary>
        private static string BuildUpdaterArguments(string packagePath, string versionText)
        {
            return "--pid " + QuoteArgument(Process.GetCurrentProcess().Id.ToString()) +
                   " --zip " + QuoteArgument(packagePath) +
                   " --target " + QuoteArgument(Application.StartupPath) +
                   " --exe " + QuoteArgument(Path.GetFileName(Application.ExecutablePath)) +
                   " --version " + QuoteArgument(versionText == null ? "" : versionText);
        }

        private static string BuildFallbackBatch(string packagePath)
        {
            string targetDir = Application.StartupPath;
            string exeName = Path.GetFileName(Application.ExecutablePath);
            int pid = Process.GetCurrentProcess().Id;
            // A per-launch extract folder keeps one attempt's files apart from another's.
            string extractDir = Path.Combine(AppUpdateSettings.UpdateWorkDir, "extract_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            // Steps run in order: poll every 800 ms until the pid is gone, delete any stale
            // extract folder so extraction starts empty, extract, copy over the target, then
            // relaunch the exe.
            string script =
                "$appPid=" + pid +
                ";$zip='" + EscapePowerShellString(packagePath) +
                "';$target='" + EscapePowerShellString(targetDir) +
                "';$extract='" + EscapePowerShellString(extractDir) +
                "';$exe='" + EscapePowerShellString(exeName) +
                "';while(Get-Process -Id $appPid -ErrorAction SilentlyContinue){Start-Sleep -Milliseconds 800};" +
                "if(Test-Path $extract){Remove-Item $extract -Recurse -Force};" +
                "Add-Type -AssemblyName System.IO.Compression.FileSystem;" +
                "[System.IO.Compression.ZipFile]::ExtractToDirectory($zip,$extract);" +
                "Copy-Item (Join-Path $extract '*') $target -Recurse -Force;" +
                "Start-Process (Join-Path $target $exe)";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Doubling double quotes keeps the whole script inside one quoted -Command argument;
            // the single-quoted values were escaped earlier.
            sb.AppendLine("powershell -NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\"\"") + "\"");
            return sb.ToString();
        }

        private static string QuoteArgument(string value)
        {
            // Embedded quotes become backslash-quote, so a"b becomes "a\"b".
            string text = value == null ? "" : value.Replace("\"", "\\\"");
            return "\"" + text + "\"";
        }

        private static string EscapePowerShellString(string value)
        {
            // PowerShell single-quoted literals escape a quote by doubling it, so it's becomes
            // it''s.
            return (value == null ? "" : value).Replace("'", "''");
        }
    }
}
