/*
 * Starts the built Launcher.exe under mono from a temp program folder and observes it through
 * data/chat/server.log. In that folder, chat, runtime, packaging and scripts are symlinks into the
 * stubs folder, and launcher/Launcher.exe is a copy. LD_PRELOAD loads libkernel32.so, and
 * stubs/bin is put first on PATH. Dispose kills the tray's children first and then the tray. The
 * menu test drives a real tray icon through trayer and xdotool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Starts the built tray as stubs/start does, from a program folder made of stubs/ and the built
// exe, with a fresh data folder; the tests of this class run one at a time, so the port is free.
public sealed class TrayTests : IDisposable
{
    /// <summary>
    /// APortInUseStartsNoServer binds this port on loopback before starting the tray.
    /// </summary>
    private const int Port = 47810; // the port that the first-run stand-in writes
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    private readonly string temp = Path.Combine(Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N")), stubs, data;
    private Process tray;

    public TrayTests()
    {
        stubs = Bin;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "scripts"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
        stubs = Path.Combine(stubs, "stubs");
        data = Path.Combine(temp, "data");
        Directory.CreateDirectory(Path.Combine(temp, "launcher"));
        foreach (string part in new[] { "chat", "runtime", "packaging", "scripts" }) Shell("ln", "-s", Path.Combine(stubs, part), Path.Combine(temp, part));
        // The exe is copied one level down, so the symlinked folders sit beside its launcher
        // folder.
        File.Copy(Path.Combine(Bin, "Launcher.exe"), Path.Combine(temp, "launcher", "Launcher.exe"));
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    public void Dispose()
    {
        if (tray != null)
        {
            // The server goes first, while it is still the tray's child.
            Shell("pkill", "-KILL", "-P", tray.Id.ToString());
            // Kill throws InvalidOperationException when the tray has already exited, as it has
            // after Quit.
            try { tray.Kill(); } catch (InvalidOperationException) { }
            tray.WaitForExit();
        }
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    private static string Shell(string file, params string[] args)
    {
        // For args ["a", "b"] this builds "\"a\" \"b\"". Only stdout is redirected, and it is
        // returned trimmed.
        using (var process = Process.Start(new ProcessStartInfo(file, "\"" + String.Join("\" \"", args) + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }
    }

    // Right-clicks the icon, which trayer docks at the top left, and picks a menu item by keys.
    private static void Menu(params string[] keys)
    {
        // Position 12,12 falls on the docked icon, and button 3 is a right click; the one-second
        // pause lets the menu open before the keys are sent.
        Shell("xdotool", "mousemove", "12", "12", "click", "3");
        Thread.Sleep(1000);
        // For example, Menu("Up") sends "key Up Return".
        Shell("xdotool", new[] { "key" }.Concat(keys).Concat(new[] { "Return" }).ToArray());
    }

    private void Start()
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(temp, "launcher", "Launcher.exe") + "\" --data-dir \"" + data + "\"") { UseShellExecute = false };
        info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, "libkernel32.so");
        // stubs/bin comes first, so its commands shadow any of the same name on the existing PATH.
        info.EnvironmentVariables["PATH"] = Path.Combine(stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        tray = Process.Start(info);
    }

    private string WaitForLog(string text)
    {
        string path = Path.Combine(data, "chat", "server.log");
        string log = "";
        // The sleep is the loop's step, so it runs after each failed read: 240 tries at 250 ms
        // each is about a minute. A missing log file counts as empty.
        for (int tries = 0; tries < 240; tries++, Thread.Sleep(250))
            if ((log = File.Exists(path) ? File.ReadAllText(path) : "").Contains(text)) return log;
        throw new Xunit.Sdk.XunitException("server.log never got \"" + text + "\":\n" + log);
    }

    [Fact]
    public void FirstRunSetsUpDataAndStartsAServerThatAnswersThePinnedPoll()
    {
        Start();
        string log = WaitForLog("server GET /api/launcher 200");
        Assert.Contains("tray Server starting", log);
        Assert.True(File.Exists(Path.Combine(data, "chat", "config.json")) && File.Exists(Path.Combine(data, "chat", "certs", "cert.pem")));
    }

    [Fact]
    public void RestartAndQuitFromTheMenuLeaveNoServerBehind()
    {
        using (var panel = Process.Start("trayer", "--edge top --align left --widthtype request"))
            try
            {
                Shell("xdotool", "search", "--sync", "--classname", "panel");
                Start();
                WaitForLog("server GET /api/launcher 200");
                // pgrep -P lists the tray's direct children, which are recorded here to check
                // after Quit.
                string first = Shell("pgrep", "-P", tray.Id.ToString());
                Menu("Up", "Up", "Up", "Up"); // Restart server
                WaitForLog("tray Server restarted and responding");
                string second = Shell("pgrep", "-P", tray.Id.ToString());
                Menu("Up"); // Quit
                Assert.True(tray.WaitForExit(15000));
                WaitForLog("tray Server stopped; tray exiting");
                // A zombie has ended too; "ps" prints nothing for a process that is gone.
                foreach (string pid in new[] { first, second })
                    Assert.DoesNotMatch("^[^Z]", Shell("ps", "-o", "stat=", "-p", pid));
            }
            finally { panel.Kill(); }
    }

    [Fact]
    public void APortInUseStartsNoServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        try
        {
            Start();
            WaitForLog("tray Port " + Port + " is already in use");
            // The pause gives a server time to start if the tray wrongly launched one, before the
            // log is checked.
            Thread.Sleep(2000);
            Assert.DoesNotContain("Z server ", File.ReadAllText(Path.Combine(data, "chat", "server.log")));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void AServerThatDiesIsLogged()
    {
        Start();
        WaitForLog("server GET /api/launcher 200");
        // Only the tray's children are killed, so the tray stays alive to notice and log the exit.
        Shell("pkill", "-KILL", "-P", tray.Id.ToString());
        WaitForLog("tray The server exited");
    }

    [Fact]
    public void AFailedUpdateInstallerIsRunSilentlyAndReportedToTheServer()
    {
        string updates = Path.Combine(data, "updates");
        Directory.CreateDirectory(updates);
        // The script writes its arguments to a file named arguments in its working directory and
        // exits with status 1.
        File.WriteAllText(Path.Combine(updates, "setup.exe"), "#!/bin/sh\necho \"$@\" > arguments\nexit 1\n");
        Shell("chmod", "+x", Path.Combine(updates, "setup.exe"));
        Start();
        string log = WaitForLog("server launcher reported update-failed");
        Assert.Contains("tray Update installer exited (1)", log);
        // echo adds the newline, so this shows the installer got the single argument /S.
        Assert.Equal("/S\n", File.ReadAllText(Path.Combine(updates, "arguments")));
    }
}
