/*
 * Keeps one running instance per data directory and lets later launches signal it. The full,
 * lowercased data path is hashed into a session-local name shared by a mutex and two events ending
 * in _quit and _open. A quit launch sets the quit event and waits for the mutex to come free.
 * Other launches try to take the mutex: if it is held they set the open event and exit, otherwise
 * they run the tray context.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        bool background = false;
        bool quit = false;
        string dataDir = Environment.GetEnvironmentVariable("ICY_AI_DATA_DIR");

        for (int index = 0; index < args.Length; index++)
        {
            // A trailing --data-dir with no value falls through to the unknown-argument branch.
            if (args[index] == "--data-dir" && index + 1 < args.Length)
                dataDir = args[++index];
            else if (args[index] == "--background")
                background = true;
            else if (args[index] == "--quit")
                quit = true;
            else
            {
                MessageBox.Show("Unknown launcher argument: " + args[index], "ICY AI");
                Environment.ExitCode = 1;
                return;
            }
        }

        if (String.IsNullOrWhiteSpace(dataDir))
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belnovex", "ICY AI");
        // Made absolute so relative and absolute spellings of one folder hash to the same name.
        dataDir = Path.GetFullPath(dataDir);

        string appId;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(dataDir.ToLowerInvariant()));
            // Keeps the first 24 hex digits, which are the first 12 bytes of the hash.
            appId = "Local\\ICYAI_" + BitConverter.ToString(hash).Replace("-", "").Substring(0, 24);
        }

        if (quit)
        {
            try
            {
                // If no instance created the quit event, the catch below ends this launch with
                // exit code 0.
                using (EventWaitHandle quitHandle = EventWaitHandle.OpenExisting(appId + "_quit"))
                    quitHandle.Set();
                using (Mutex waitMutex = new Mutex(false, appId))
                {
                    bool ended;
                    // Acquiring the mutex within 15 seconds means the running instance ended; an
                    // abandoned mutex is also counted as ended.
                    try { ended = waitMutex.WaitOne(15000); }
                    catch (AbandonedMutexException) { ended = true; }
                    if (ended)
                        waitMutex.ReleaseMutex();
                    else
                        Environment.ExitCode = 1;
                }
            }
            catch (WaitHandleCannotBeOpenedException) { }
            return;
        }

        using (Mutex mutex = new Mutex(false, appId))
        {
            bool owned;
            // A zero timeout only tests ownership, so a second launch never blocks.
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
            {
                // A background launch just exits, while a visible launch asks the owner to show
                // itself.
                if (!background)
                {
                    try
                    {
                        using (EventWaitHandle openHandle = EventWaitHandle.OpenExisting(appId + "_open"))
                            openHandle.Set();
                    }
                    catch (WaitHandleCannotBeOpenedException) { }
                }
                return;
            }

            try
            {
                Directory.SetCurrentDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var app = new TrayContext(dataDir, appId, background))
                    Application.Run(app);
            }
            catch (Exception error)
            {
                // Logging is best effort; its own failure is swallowed so the message box still
                // shows.
                try
                {
                    string logDir = Path.Combine(dataDir, "chat");
                    Directory.CreateDirectory(logDir);
                    File.AppendAllText(Path.Combine(logDir, "setup.log"), DateTime.UtcNow.ToString("o") + " " + error.Message + Environment.NewLine);
                }
                catch { }
                MessageBox.Show(error.Message, "ICY AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
            finally
            {
                // Every path reaching this try owns the mutex, so releasing it here is valid.
                mutex.ReleaseMutex();
            }
        }
    }
}
