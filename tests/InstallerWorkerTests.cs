/*
 * Runs the built InstallerWorker.exe as a child process and checks the triple of exit code,
 * standard output and trimmed standard error for each action: flags, check, remove, activate and
 * remove-data. Each test builds its own program folders under a per-instance temp folder, using
 * Managed to write files together with an installation.json that lists each file's SHA-256. The
 * temp folder is created in the constructor and deleted in Dispose. The linked-entry check shells
 * out to ln -s, so that test needs a host that has ln.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Runs the built InstallerWorker.exe as the installer does, on folders that each test makes.
public sealed class InstallerWorkerTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" form is 32 hex digits with no hyphens. xUnit makes a new instance for each
    /// test, so no two tests share a folder.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "worker-" + Guid.NewGuid().ToString("N"));

    public InstallerWorkerTests() { Directory.CreateDirectory(temp); }
    /// <summary>
    /// Only IOException is swallowed, so a leftover file does not fail the test; other exceptions
    /// still propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(temp, true); } catch (IOException) { } }

    private static Tuple<int, string, string> RunWithData(string dataDir, params string[] args)
    {
        // Each argument is wrapped in double quotes, so a path with spaces reaches the worker as
        // one argument.
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallerWorker.exe"), String.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // The data-folder variable is set only when a folder is given; otherwise the worker
        // inherits the test process's environment.
        if (dataDir != null) info.EnvironmentVariables["ICY_AI_DATA_DIR"] = dataDir;
        using (var process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Only stderr is trimmed, so expected stdout such as "--allow-modified" must match
            // exactly, with no trailing newline.
            return Tuple.Create(process.ExitCode, output, error.Trim());
        }
    }
    private static Tuple<int, string, string> Run(params string[] args) { return RunWithData(null, args); }

    // A program folder with these files and a manifest that lists each with its SHA-256.
    private string Managed(string name, params string[] files)
    {
        // At least one file must be given, because the root folder is only created by the per-file
        // CreateDirectory below.
        string root = Path.Combine(temp, name);
        var listed = new List<string>();
        foreach (string file in files)
        {
            string path = Path.Combine(root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Content is "name:file"; for example, Managed("app", "lib/core.dll") writes
            // "app:lib/core.dll". The hash below is taken over the same UTF-8 string, so it
            // matches the file as written.
            File.WriteAllText(path, name + ":" + file);
            using (var sha = SHA256.Create())
                listed.Add("\"" + file + "\":\"" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(name + ":" + file))).Replace("-", "").ToLowerInvariant() + "\"");
        }
        // The manifest is written after the files and lists only them, so installation.json never
        // appears among its own entries. Keys keep the forward-slash relative form that the caller
        // passed.
        File.WriteAllText(Path.Combine(root, "installation.json"), "{\"product\":\"belnovex-icy-ai\",\"files\":{" + String.Join(",", listed) + "}}");
        return root;
    }

    [Fact]
    public void FlagsPrintsAllowModifiedOnlyForDevModeTrue()
    {
        string settings = Path.Combine(temp, "settings.json");
        File.WriteAllText(settings, "{\"devMode\": true}");
        // Only the JSON boolean true yields the flag; the string "true" and a missing settings
        // file both give exit 0 with empty output.
        Assert.Equal(Tuple.Create(0, "--allow-modified", ""), Run("flags", settings));
        File.WriteAllText(settings, "{\"devMode\": \"true\"}");
        Assert.Equal(Tuple.Create(0, "", ""), Run("flags", settings));
        Assert.Equal(Tuple.Create(0, "", ""), Run("flags", Path.Combine(temp, "missing.json")));
    }

    [Fact]
    public void CheckPassesAnIntactFolderAndRefusesForeignModifiedOrLinkedEntries()
    {
        string root = Managed("app", "app.exe", "lib/core.dll");
        Assert.Equal(0, Run("check", root).Item1);

        File.WriteAllText(Path.Combine(root, "lib", "notes.txt"), "mine");
        // An unowned file is reported by its full path, while a modified one is reported below by
        // its manifest key.
        Assert.Equal(Tuple.Create(1, "", "Unowned file was preserved: " + Path.Combine(root, "lib", "notes.txt")), Run("check", root));
        File.Delete(Path.Combine(root, "lib", "notes.txt"));

        File.WriteAllText(Path.Combine(root, "lib", "core.dll"), "patched");
        Assert.Equal(Tuple.Create(1, "", "Modified program file was preserved: lib/core.dll"), Run("check", root));
        // The flag lets check pass over a hash mismatch, and the following assert shows the
        // patched content is left as it is.
        Assert.Equal(0, Run("check", root, "--allow-modified").Item1);
        Assert.Equal("patched", File.ReadAllText(Path.Combine(root, "lib", "core.dll")));

        string linked = Managed("linked", "app.exe");
        // The symlink points at temp, a folder above the program folder. Check must refuse it
        // without removing app.exe.
        Process.Start("ln", "-s \"" + temp + "\" \"" + Path.Combine(linked, "outside") + "\"").WaitForExit();
        Assert.Equal(Tuple.Create(1, "", "Linked program entry was preserved."), Run("check", linked));
        Assert.True(File.Exists(Path.Combine(linked, "app.exe")));
    }

    [Fact]
    public void CheckRefusesAForeignManifestOrAPathOutsideTheFolder()
    {
        string root = Managed("app", "app.exe");
        File.WriteAllText(Path.Combine(root, "installation.json"), "{\"product\":\"other\",\"files\":{}}");
        Assert.Equal(Tuple.Create(1, "", "Not an ICY AI managed program folder."), Run("check", root));
        // A manifest key that climbs out with ".." is rejected before anything is deleted.
        File.WriteAllText(Path.Combine(root, "installation.json"), "{\"product\":\"belnovex-icy-ai\",\"files\":{\"../app2/x\":\"\"}}");
        Assert.Equal(Tuple.Create(1, "", "Invalid managed file path."), Run("remove", root));
        Assert.True(File.Exists(Path.Combine(root, "app.exe")));
    }

    [Fact]
    public void RemoveDeletesAManagedFolderWholeButNothingBesideAUserFile()
    {
        string root = Managed("app", "app.exe", "lib/deep/core.dll");
        // Uninstall.exe is not in the manifest, yet remove still succeeds and deletes the whole
        // folder.
        File.WriteAllText(Path.Combine(root, "Uninstall.exe"), "");
        Assert.Equal(0, Run("remove", root).Item1);
        Assert.False(Directory.Exists(root));

        // Reusing the name "app" rebuilds the deleted folder at the same path.
        root = Managed("app", "app.exe", "lib/deep/core.dll");
        File.WriteAllText(Path.Combine(root, "lib", "save.dat"), "mine");
        Assert.Equal(1, Run("remove", root).Item1);
        // One unlisted file makes remove fail without deleting any listed file or the manifest.
        Assert.True(File.Exists(Path.Combine(root, "app.exe")) && File.Exists(Path.Combine(root, "lib", "deep", "core.dll")) && File.Exists(Path.Combine(root, "installation.json")));
    }

    [Fact]
    public void ActivateSwapsInACompleteStagingFolder()
    {
        // The staging folder must be the live path plus ".pending"; afterwards neither it nor a
        // ".previous" backup remains.
        string live = Managed("app", "old.exe"), pending = Managed("app.pending", "new.exe", "lib/core.dll");
        Assert.Equal(0, Run("activate", live, pending).Item1);
        Assert.Equal("app.pending:lib/core.dll", File.ReadAllText(Path.Combine(live, "lib", "core.dll")));
        Assert.False(File.Exists(Path.Combine(live, "old.exe")));
        Assert.False(Directory.Exists(pending) || Directory.Exists(live + ".previous"));
    }

    [Fact]
    public void ActivateLeavesTheLiveFolderForAWrongOrIncompleteStagingFolder()
    {
        string live = Managed("app", "old.exe"), staged = Managed("app.new", "new.exe");
        // A ".new" suffix is rejected even though that folder is itself a complete managed folder.
        Assert.Equal(Tuple.Create(1, "", "Unexpected staging path."), Run("activate", live, staged));

        string pending = Managed("app.pending", "new.exe", "lib/core.dll");
        File.Delete(Path.Combine(pending, "lib", "core.dll"));
        // The staged manifest still lists lib/core.dll, so the missing file stops activation
        // before the live folder is moved aside.
        Assert.Equal(Tuple.Create(1, "", "Staged file is missing: lib/core.dll"), Run("activate", live, pending));
        Assert.True(File.Exists(Path.Combine(live, "old.exe")));
        Assert.False(Directory.Exists(live + ".previous"));
    }

    [Fact]
    public void RemoveDataKeepsModelFilesAndOnlyWipesTheDataFolder()
    {
        string data = Path.Combine(temp, "data");
        foreach (string file in new[] { "chat/config.json", "chat/certs/cert.pem", "models/a.gguf", "models/sub/b.SafeTensors", "models/readme.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(data, file)));
            File.WriteAllText(Path.Combine(data, file), file);
        }
        // The path passed to remove-data must be the folder named by the data-folder variable.
        Assert.Equal(Tuple.Create(1, "", "Unexpected private-data location."), RunWithData(data, "remove-data", Path.Combine(temp, "other")));
        Assert.Equal(0, RunWithData(data, "remove-data", data).Item1);
        Assert.False(Directory.Exists(Path.Combine(data, "chat")) || File.Exists(Path.Combine(data, "models", "readme.txt")));
        // The .gguf and mixed-case .SafeTensors files survive, while readme.txt in the same models
        // folder is removed.
        Assert.True(File.Exists(Path.Combine(data, "models", "a.gguf")) && File.Exists(Path.Combine(data, "models", "sub", "b.SafeTensors")));
    }

    [Fact]
    public void UnknownActionsAndMissingArgumentsFail()
    {
        Assert.Equal(Tuple.Create(1, "", "Unknown installer action."), Run("install", temp));
        Assert.Equal(Tuple.Create(1, "", "Expected an action and path."), Run("check"));
        // Activate needs both a live path and a staging path.
        Assert.Equal(Tuple.Create(1, "", "Expected staging path."), Run("activate", temp));
    }
}
