/*
 * Starts a Python interpreter on main.py from the executable's own folder, without showing a
 * console. Main first checks that the script exists, then gets an interpreter path from
 * FindPythonRuntime. It builds an environment whose PATH, PYTHONHOME and PYTHONPATH point at that
 * interpreter's folder, and starts the child process. Any failure up to and including the start
 * ends Main after a message box. After that, only a failure in the child's first two seconds is
 * reported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace QuadeNia
{
    internal static class Program
    {
        private const int DefaultPort = 5075;

        /// <summary>
        /// Windows Forms expects its UI calls, including MessageBox, to run on a single-threaded
        /// apartment thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Makes relative paths resolve against the application folder, even when the
            // executable is started from a shortcut or shell with another working folder.
            Directory.SetCurrentDirectory(appDir);

            var mainScript = Path.Combine(appDir, "main.py");
            // The script is checked before the runtime search, so a missing main.py is reported as
            // such and not as a runtime problem.
            if (!File.Exists(mainScript))
            {
                MessageBox.Show(
                    "لم يتم العثور على ملف تشغيل البرنامج الأساسي (main.py) داخل المجلد:\n" + appDir,
                    "FennoDex Bot Enterprise",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            var runtimePath = FindPythonRuntime(appDir);
            // FindPythonRuntime returns null when every search fails, which lands in this warning.
            if (string.IsNullOrEmpty(runtimePath) || !File.Exists(runtimePath))
            {
                MessageBox.Show(
                    "لم يتم العثور على محرك التشغيل المدمج (_runtime) الخاص بالبرنامج.\n\n" +
                    "يرجى التأكد من استخراج كامل ملفات البرنامج من الملف المضغوط وعدم حذف مجلد _runtime.",
                    "FennoDex Bot - تنبيه التشغيل",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // UseShellExecute must be false for EnvironmentVariables to reach the child, and
                // CreateNoWindow hides the console that python.exe would open. The script path is
                // quoted so that folders containing spaces still pass as one argument.
                var psi = new ProcessStartInfo
                {
                    FileName = runtimePath,
                    Arguments = $"\"{mainScript}\"",
                    WorkingDirectory = appDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                var runtimeDir = Path.GetDirectoryName(runtimePath);
                var scriptsDir = Path.Combine(runtimeDir, "Scripts");
                var sitePackages = Path.Combine(runtimeDir, "site-packages");
                var existingPath = Environment.GetEnvironmentVariable("PATH") ?? "";
                // Prepending the runtime folders lets them win over any other Python on the
                // inherited PATH. For example, runtimeDir C:\App\_runtime gives
                // "C:\App\_runtime;C:\App\_runtime\Scripts;" followed by the old PATH.
                psi.EnvironmentVariables["PATH"] = runtimeDir + ";" + scriptsDir + ";" + existingPath;
                // This is set to whichever interpreter folder was found, including a system-wide
                // install.
                psi.EnvironmentVariables["PYTHONHOME"] = runtimeDir;
                // appDir comes first, so modules beside main.py are imported ahead of same-named
                // packages in site-packages.
                psi.EnvironmentVariables["PYTHONPATH"] = appDir + ";" + sitePackages;

                var process = Process.Start(psi);
                if (process != null)
                {
                    // Waits at most 2000 ms. If the child is still running, the launcher returns
                    // and leaves it running. Exit code 0 within the window shows nothing; only a
                    // non-zero code produces the warning.
                    var exited = process.WaitForExit(2000);
                    if (exited && process.ExitCode != 0)
                    {
                        MessageBox.Show(
                            $"توقف البرنامج أثناء بدء التشغيل (كود الخطأ: {process.ExitCode}).\n\n" +
                            "يرجى مراجعة سجل الأخطاء في مجلد data أو تشغيل البرنامج كمسؤول.",
                            "FennoDex Bot - تنبيه",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures of Process.Start, for example an interpreter file that cannot
                // be executed.
                MessageBox.Show(
                    "تعذر تشغيل FennoDex Bot:\n" + ex.Message,
                    "FennoDex Bot Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Searches in a fixed order, and the first hit wins: _runtime, then a python subfolder,
        /// then fixed C:\PythonXY paths, then per-user installs, then registry entries. In every
        /// folder, pythonw.exe is preferred over python.exe. Returns null when nothing is found.
        /// </summary>
        private static string FindPythonRuntime(string appDir)
        {
            var bundled = Path.Combine(appDir, "_runtime");
            if (Directory.Exists(bundled))
            {
                var pythonw = Path.Combine(bundled, "pythonw.exe");
                if (File.Exists(pythonw)) return pythonw;
                var python = Path.Combine(bundled, "python.exe");
                if (File.Exists(python)) return python;
            }

            var localPython = Path.Combine(appDir, "python");
            if (Directory.Exists(localPython))
            {
                var pythonw = Path.Combine(localPython, "pythonw.exe");
                if (File.Exists(pythonw)) return pythonw;
                var python = Path.Combine(localPython, "python.exe");
                if (File.Exists(python)) return python;
            }

            var candidates = new[]
            {
                @"C:\Python314\pythonw.exe",
                @"C:\Python314\python.exe",
                @"C:\Python312\pythonw.exe",
                @"C:\Python312\python.exe",
                @"C:\Python311\pythonw.exe",
                @"C:\Python311\python.exe",
                @"C:\Python310\pythonw.exe",
                @"C:\Python310\python.exe"
            };

            foreach (var path in candidates)
            {
                if (File.Exists(path)) return path;
            }

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
            {
                var pythonRoot = Path.Combine(localAppData, "Programs", "Python");
                if (Directory.Exists(pythonRoot))
                {
                    // GetDirectories does not promise sorted output, so with several installed
                    // versions the one chosen depends on the order the file system returns.
                    foreach (var dir in Directory.GetDirectories(pythonRoot, "Python*"))
                    {
                        var pythonw = Path.Combine(dir, "pythonw.exe");
                        if (File.Exists(pythonw)) return pythonw;
                        var python = Path.Combine(dir, "python.exe");
                        if (File.Exists(python)) return python;
                    }
                }
            }

            try
            {
                // Reads the 64-bit view of the current user's hive. Any exception is swallowed, so
                // a registry problem falls through to returning null.
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
                using (var pythonCore = baseKey.OpenSubKey(@"Software\Python\PythonCore"))
                {
                    if (pythonCore != null)
                    {
                        foreach (var version in pythonCore.GetSubKeyNames())
                        {
                            using (var installPath = pythonCore.OpenSubKey(version + @"\InstallPath"))
                            {
                                if (installPath != null)
                                {
                                    // Takes the key's default value first and falls back to
                                    // ExecutablePath. Either value is then combined with the
                                    // executable names as though it were a folder.
                                    var path = installPath.GetValue(null) ?? installPath.GetValue("ExecutablePath");
                                    if (path != null)
                                    {
                                        var dir = path.ToString();
                                        var pythonw = Path.Combine(dir, "pythonw.exe");
                                        if (File.Exists(pythonw)) return pythonw;
                                        var python = Path.Combine(dir, "python.exe");
                                        if (File.Exists(python)) return python;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
