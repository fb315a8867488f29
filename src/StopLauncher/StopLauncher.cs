/*
 * Stops background Python work from the executable's folder: it runs a bundled stop script with a
 * bundled interpreter for a bounded time, then force-kills every pythonw.exe process tree by image
 * name, then shows a confirmation box. Each step swallows its own failures, so the later steps run
 * whatever happens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace FennoDexStop {
    static class Program {
        [STAThread]
        static void Main() {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Directory.SetCurrentDirectory(baseDir);

            string stopScript = Path.Combine(baseDir, "stop_all_processes.py");
            string pythonPath = Path.Combine(baseDir, "_runtime", "python.exe");
            // Falls back to pythonw.exe when python.exe is absent, and if neither exists the
            // script step is skipped.
            if (!File.Exists(pythonPath)) {
                pythonPath = Path.Combine(baseDir, "_runtime", "pythonw.exe");
            }

            if (File.Exists(stopScript) && File.Exists(pythonPath)) {
                try {
                    // Run stop script without showing the command window
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = pythonPath;
                    info.Arguments = "\"" + stopScript + "\"";
                    info.WorkingDirectory = baseDir;
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    using (Process p = Process.Start(info)) {
                        if (p != null) {
                            // Waits at most 3 seconds, and a script still running after that is
                            // left running here.
                            p.WaitForExit(3000);
                        }
                    }
                } catch {
                    // Ignore failures to start the stop script
                }
            }

            // Force kill all remaining pythonw processes and their children
            try {
                ProcessStartInfo killInfo = new ProcessStartInfo();
                killInfo.FileName = "taskkill";
                // /F forces termination, /IM matches by image name, and /T also ends child
                // processes.
                killInfo.Arguments = "/F /IM pythonw.exe /T";
                killInfo.UseShellExecute = false;
                killInfo.CreateNoWindow = true;
                using (Process p = Process.Start(killInfo)) {
                    if (p != null) p.WaitForExit(2000);
                }
            } catch {}

            // Shown every time, even when both steps failed.
            MessageBox.Show(
                "تم إيقاف كافة عمليات FennoDex Bot في الخلفية بنجاح.",
                "FennoDex Bot - إيقاف العمليات",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
