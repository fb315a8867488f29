/*
 * Integration tests that run Launcher.exe and StopLauncher.exe under mono on a shared virtual X
 * display. Each test first lays out a fresh temp app folder with the two launchers, stub Python
 * scripts and a stub pythonw.exe, then starts a launcher there. The tests check results in three
 * ways: windows through xdotool, the bot's log and pid file, and process state through /proc.
 * Dispose kills leftover bots and launchers, then removes the folder.
 */
using System.Diagnostics;
using Xunit;

namespace Launchers.Tests;

// One Xvfb for all tests; its display number is the first free one from :90.
public sealed class Display : IDisposable
{
    public readonly string Name;
    readonly Process xvfb;

    public Display()
    {
        // Skips every display whose lock file exists: if .X90-lock and .X91-lock exist, Name
        // becomes ":92".
        var n = 90;
        while (File.Exists($"/tmp/.X{n}-lock")) n++;
        Name = ":" + n;
        xvfb = Process.Start("Xvfb", Name + " -nolisten tcp")!;
        // Waits at most 100 × 100 ms = 10 s for the display socket, and goes on even if it never
        // appears.
        for (var i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{n}"); i++) Thread.Sleep(100);
    }

    public void Dispose()
    {
        xvfb.Kill();
        xvfb.WaitForExit();
    }
}

// All tests in one class, so none runs in parallel with the taskkill stand-in that ends every pythonw.exe.
public class LauncherTests : IClassFixture<Display>, IDisposable
{
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    readonly string display;
    /// <summary>
    /// Each test gets its own class instance, so each test gets its own temp folder, which Dispose
    /// deletes.
    /// </summary>
    readonly string app = Directory.CreateTempSubdirectory("fennodex").FullName;
    readonly List<Process> started = new();

    public LauncherTests(Display display) => this.display = display.Name;

    [Theory]
    [InlineData("_runtime")]
    [InlineData("python")]
    public void LauncherStartsBotHiddenWithRuntimeEnvironment(string runtimeDir)
    {
        LayOut(runtimeDir);
        var launcher = Mono("Launcher.exe");
        Assert.True(launcher.WaitForExit(20000));
        Assert.Equal(0, launcher.ExitCode);
        // An empty search means the launcher showed no box when the start succeeded.
        Assert.Empty(Xdotool("search --name FennoDex"));

        var pid = BotPid();
        // Ended polls for 5 s, so this asserts that the bot is still alive after that time.
        Assert.False(Ended(pid));
        Assert.Equal($"started pid={pid} args=['{app}/main.py'] cwd={app} PYTHONHOME={app}/{runtimeDir} " +
            $"PYTHONPATH={app}/;{app}/{runtimeDir}/site-packages", File.ReadAllLines(Log).Single());
    }

    [Theory]
    [InlineData(false, true, "FennoDex Bot Enterprise")]
    [InlineData(true, false, "FennoDex Bot - تنبيه التشغيل")]
    [InlineData(true, true, "FennoDex Bot - تنبيه")]
    public void LauncherWarnsWhenSomethingIsMissingOrTheBotDiesAtOnce(bool mainPy, bool runtime, string title)
    {
        LayOut();
        // The three cases are no main.py, no runtime folder, and a main.py that exits with code 3
        // at once; each case expects its own box title.
        if (!runtime) Directory.Delete(Path.Combine(app, "_runtime"), true);
        if (mainPy) File.WriteAllText(Path.Combine(app, "main.py"), "import sys\nsys.exit(3)\n");
        else File.Delete(Path.Combine(app, "main.py"));

        var launcher = Mono("Launcher.exe");
        Assert.Equal(title, CloseBox());
        Assert.True(launcher.WaitForExit(20000));
        Assert.Equal(0, launcher.ExitCode);
        // When main.py is missing, no bot may have run, so no log may exist.
        Assert.False(!mainPy && File.Exists(Log));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StopLauncherEndsTheBotAndConfirms(bool stopScript)
    {
        LayOut();
        if (!stopScript) File.Delete(Path.Combine(app, "stop_all_processes.py"));
        Assert.True(Mono("Launcher.exe").WaitForExit(20000));
        var pid = BotPid();
        // The parent is read now because its /proc entry is gone once StopLauncher has run.
        var runtimePid = ParentPid(pid);

        // The trailing ':' joins Stubs onto PATH, so StopLauncher finds the stub commands before
        // system ones.
        var stopLauncher = Mono("StopLauncher.exe", Stubs + ":");
        Assert.Equal("FennoDex Bot - إيقاف العمليات", CloseBox());
        Assert.True(stopLauncher.WaitForExit(20000));
        Assert.Equal(0, stopLauncher.ExitCode);
        Assert.True(Ended(pid) && Ended(runtimePid));
        // The log holds the stop line exactly when the stop script was left in place.
        Assert.Equal(stopScript, File.ReadAllText(Log).Contains($"stopped pid={pid}\n"));
    }

    string Log => Path.Combine(app, "data", "bot.log");

    string Pids => Path.Combine(app, "data", "bot.pids");

    void LayOut(string runtimeDir = "_runtime")
    {
        foreach (var file in new[] { "Launcher.exe", "StopLauncher.exe" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(app, file));
        foreach (var file in new[] { "main.py", "stop_all_processes.py" })
            File.Copy(Path.Combine(Stubs, file), Path.Combine(app, file));
        Directory.CreateDirectory(Path.Combine(app, runtimeDir));
        File.Copy(Path.Combine(Stubs, "_runtime", "pythonw.exe"), Path.Combine(app, runtimeDir, "pythonw.exe"));
    }

    Process Mono(string exe, string pathPrefix = "")
    {
        // Running with app as the working directory lets the launchers find main.py and the
        // runtime relative to it.
        var psi = new ProcessStartInfo("mono", exe) { WorkingDirectory = app };
        psi.Environment["DISPLAY"] = display;
        psi.Environment["PATH"] = pathPrefix + Environment.GetEnvironmentVariable("PATH");
        var process = Process.Start(psi)!;
        started.Add(process);
        return process;
    }

    string Xdotool(string args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["DISPLAY"] = display;
        using var xdotool = Process.Start(psi)!;
        // Reading stdout to the end before WaitForExit keeps a full pipe from blocking xdotool.
        var output = xdotool.StandardOutput.ReadToEnd().Trim();
        xdotool.WaitForExit();
        return output;
    }

    // Waits for the box, presses Return in it until it is gone, and gives its title.
    string CloseBox()
    {
        var window = "";
        // Polls up to 40 × 500 ms = 20 s and keeps only the first matching window id.
        for (var i = 0; i < 40 && window == ""; i++, Thread.Sleep(500))
            window = Xdotool("search --name FennoDex").Split('\n')[0];
        Assert.NotEqual("", window);
        var title = Xdotool("getwindowname " + window);
        // Presses Return up to 20 times, 1 s apart, until no FennoDex window remains.
        for (var i = 0; i < 20 && Xdotool("search --name FennoDex") != ""; i++, Thread.Sleep(1000))
            Xdotool($"windowfocus --sync {window} key Return");
        return title;
    }

    int BotPid()
    {
        // Waits up to 10 s for the pid file; Single fails unless it holds exactly one pid.
        for (var i = 0; i < 100 && !File.Exists(Pids); i++) Thread.Sleep(100);
        return int.Parse(File.ReadAllLines(Pids).Single());
    }

    /// <summary>
    /// Splits after the ')' that closes the name, so for "123 (pythonw.exe) S 120 …" the fields are
    /// ["", "S", "120", …]: index 1 is the state and index 2 is the parent pid.
    /// </summary>
    static string[] Stat(int pid) => File.ReadAllText($"/proc/{pid}/stat").Split(')')[1].Split(' ');

    static int ParentPid(int pid) => int.Parse(Stat(pid)[2]);

    /// <summary>
    /// A zombie ("Z") counts as not running, since an unreaped child keeps its stat file.
    /// </summary>
    static bool Running(int pid) => File.Exists($"/proc/{pid}/stat") && Stat(pid)[1] != "Z";

    static bool Ended(int pid)
    {
        for (var i = 0; i < 50; i++, Thread.Sleep(100))
            if (!Running(pid)) return true;
        return false;
    }

    public void Dispose()
    {
        // Kills each still-running bot and its parent so that no process outlives the test.
        if (File.Exists(Pids))
            foreach (var pid in File.ReadAllLines(Pids).Select(int.Parse).Where(Running))
            {
                var runtimePid = ParentPid(pid);
                Process.GetProcessById(pid).Kill();
                Process.GetProcessById(runtimePid).Kill();
            }
        foreach (var process in started.Where(process => !process.HasExited)) process.Kill();
        Directory.Delete(app, true);
    }
}
