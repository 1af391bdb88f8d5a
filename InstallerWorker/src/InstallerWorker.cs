/*
 * Checks, removes and swaps installed program folders against a JSON manifest that maps relative
 * paths to SHA-256 hashes, and clears a private data folder. Main sends each action to Owned,
 * Activate or RemoveData. Owned checks that every manifest entry stays under the root, has no
 * reparse point on its path and matches its hash unless modification is allowed. It also checks
 * that the folder holds nothing beyond those files, the manifest and Uninstall.exe, and deletes
 * only after all checks pass. Activate has both the staged and the current folder checked before
 * it renames the current folder to ".previous" and the staged one into its place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

internal static class InstallerWorker {
    /// <summary>
    /// Raises the serializer's length limit to 16 MiB of characters so large manifests still parse.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    /// <summary>
    /// Trimming the trailing separator makes "C:\App\" and "C:\App" equal, which the prefix test in
    /// Owned needs.
    /// </summary>
    private static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
    private static bool Linked(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
    private static void Owned(string root, bool allowModified, bool remove, bool complete=false) {
        root = Full(root);
        // Rejects drive roots. "C:\" trims to "C:" (length 2), its path root is "C:\" (length 3),
        // and 2 <= 3 throws.
        if (root.Length <= Path.GetPathRoot(root).Length) throw new IOException("Invalid program root.");
        if (!Directory.Exists(root)) return;
        if (Linked(root)) throw new IOException("Linked program folder was preserved.");
        // An empty folder needs no manifest; it is deleted when removing.
        if (!Directory.EnumerateFileSystemEntries(root).Any()) { if (remove) Directory.Delete(root); return; }
        string manifest=Path.Combine(root,"installation.json");
        var data=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(manifest));
        // A non-string product value makes the cast throw, which Main also reports as a failure.
        if(!data.ContainsKey("product")||(string)data["product"]!="belnovex-icy-ai"||!data.ContainsKey("files")) throw new IOException("Not an ICY AI managed program folder.");
        var files=data["files"] as Dictionary<string,object>;
        if(files==null) throw new IOException("Invalid installation manifest.");
        var owned=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dirs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var item in files){
            string p=Path.GetFullPath(Path.Combine(root,item.Key));
            // The prefix includes the separator, so "C:\App2\x" does not pass for root "C:\App". A
            // key like "..\x" resolves outside the root and is rejected.
            if(!p.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid managed file path.");
            string ancestor=p;
            // Every existing ancestor up to the root must not be a reparse point, so a junction
            // inside the folder cannot send deletion elsewhere.
            while(!string.Equals(ancestor,root,StringComparison.OrdinalIgnoreCase)){
                if((File.Exists(ancestor)||Directory.Exists(ancestor))&&Linked(ancestor)) throw new IOException("Linked program entry was preserved.");
                ancestor=Path.GetDirectoryName(ancestor);
            }
            // Complete mode is used for staged folders, where every listed file must already
            // exist.
            if(complete && !File.Exists(p)) throw new IOException("Staged file is missing: "+item.Key);
            if(File.Exists(p)&&!allowModified){
                using(var hash=SHA256.Create())
                using(var stream=File.OpenRead(p)){
                    // The hash is formatted as lowercase hex without dashes. A manifest value that
                    // is not a string becomes null and never matches.
                    string actual=BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if(!string.Equals(actual,item.Value as string,StringComparison.Ordinal)) throw new IOException("Modified program file was preserved: "+item.Key);
                }
            }
            owned.Add(p);
            string parent=Path.GetDirectoryName(p);
            // Records each intermediate folder. For root\a\b\f.dll this adds root\a\b and root\a.
            while(!string.Equals(parent,root,StringComparison.OrdinalIgnoreCase)){
                dirs.Add(parent);
                parent=Path.GetDirectoryName(parent);
            }
        }
        // The manifest and Uninstall.exe may exist but are not hashed.
        var expectedFiles=new HashSet<string>(owned,StringComparer.OrdinalIgnoreCase);
        expectedFiles.Add(manifest);
        expectedFiles.Add(Path.Combine(root,"Uninstall.exe"));
        Inspect(root,expectedFiles,dirs);
        if(!remove) return;
        foreach(string p in owned) if(File.Exists(p)) File.Delete(p);
        string u=Path.Combine(root,"Uninstall.exe");
        if(File.Exists(u)) File.Delete(u);
        // Longest paths go first so children empty before their parents, because Directory.Delete
        // here is not recursive.
        foreach(string d in dirs.OrderByDescending(path=>path.Length)) if(Directory.Exists(d)) Directory.Delete(d);
        // The manifest goes last, so an interrupted removal can be rerun. The checks above skip
        // listed files that are already gone.
        File.Delete(manifest);
        Directory.Delete(root);
    }
    /// <summary>
    /// Recursively rejects any entry not recorded by Owned, and any reparse point.
    /// </summary>
    private static void Inspect(string folder,HashSet<string> files,HashSet<string> dirs){
        foreach(string item in Directory.EnumerateFileSystemEntries(folder)){
            if(Linked(item)) throw new IOException("Linked program entry was preserved.");
            if(Directory.Exists(item)){ if(!dirs.Contains(item)) throw new IOException("Unowned folder was preserved: "+item); Inspect(item,files,dirs); }
            else if(!files.Contains(item)) throw new IOException("Unowned file was preserved: "+item);
        }
    }
    private static bool Locked(Exception error){
        // The low 16 bits hold the Win32 error: 5 is access denied, 32 a sharing violation, 33 a
        // lock violation.
        int code=error.HResult&0xffff;
        return error is UnauthorizedAccessException || (error is IOException && (code==5 || code==32 || code==33));
    }
    private static void Move(string from,string to){
        // Retries lock errors up to 60 more times at 500 ms intervals, about 30 seconds, and
        // rethrows other errors at once.
        for(int attempt=0;;attempt++){
            try{ Directory.Move(from,to); return; }
            catch(Exception error){ if(attempt>=60||!Locked(error)) throw; Thread.Sleep(500); }
        }
    }
    private static void Activate(string folder,string pending,bool allowModified){
        folder=Full(folder); pending=Full(pending);
        // Staging must be the sibling folder named with a ".pending" suffix.
        if(!string.Equals(pending,folder+".pending",StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected staging path.");
        if(!File.Exists(Path.Combine(pending,"installation.json"))) throw new IOException("The staged manifest is missing.");
        // Staged files must exist and match their hashes whatever allowModified says.
        Owned(pending,false,false,true);
        string previous=folder+".previous";
        // If an earlier run moved the folder aside but never moved the staged folder in, the old
        // folder is restored first.
        if(Directory.Exists(previous)&&!Directory.Exists(folder)) Move(previous,folder);
        Owned(folder,allowModified,false);
        // A leftover ".previous" is checked and deleted, since Directory.Move fails when the
        // target exists.
        if(Directory.Exists(previous)) Owned(previous,allowModified,true);
        if(Directory.Exists(folder)) Move(folder,previous);
        // If the swap fails, the old folder is put back before the error propagates.
        try{ Move(pending,folder); } catch { if(Directory.Exists(previous)&&!Directory.Exists(folder)) Move(previous,folder); throw; }
        if(Directory.Exists(previous)) Owned(previous,allowModified,true);
    }
    private static void RemoveData(string root){
        root=Full(root);
        string data=Environment.GetEnvironmentVariable("ICY_AI_DATA_DIR");
        if(string.IsNullOrWhiteSpace(data)) data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Belnovex","ICY AI");
        // Only the configured data folder is accepted: the environment variable, or the default
        // under LocalApplicationData. A drive root is never accepted.
        if(!string.Equals(root,Full(data),StringComparison.OrdinalIgnoreCase)||string.Equals(root,Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected private-data location.");
        if(!Directory.Exists(root)) return;
        if(Linked(root)) throw new IOException("Linked private data requires manual removal.");
        DataWalk(root);
    }
    private static void DataWalk(string folder){
        foreach(string item in Directory.EnumerateFileSystemEntries(folder)){
            // Reparse points are skipped, not followed. Files with model extensions are kept, so
            // their folders stay.
            if(Linked(item)) continue;
            if(Directory.Exists(item)) DataWalk(item);
            else if(!new[]{".gguf",".safetensors"}.Contains(Path.GetExtension(item),StringComparer.OrdinalIgnoreCase)) File.Delete(item);
        }
        // A folder is deleted only once it is empty.
        if(!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }
    private static int Main(string[] args){
        // Any exception writes its message to stderr and makes the exit code 1.
        try{
            if(args.Length<2) throw new ArgumentException("Expected an action and path.");
            // The flag may appear at any argument position.
            bool allowModified=args.Contains("--allow-modified");
            switch(args[0]){
                // Prints "--allow-modified" when the JSON has devMode true. Any read or parse
                // error prints nothing and still returns 0.
                case "flags":
                    try{
                        var data=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(args[1]));
                        object value;
                        if(data.TryGetValue("devMode",out value)&&value is bool&&(bool)value) Console.Write("--allow-modified");
                    } catch {}
                    break;
                case "check": Owned(args[1],allowModified,false); break;
                case "remove": Owned(args[1],allowModified,true); break;
                case "activate": if(args.Length<3) throw new ArgumentException("Expected staging path."); Activate(args[1],args[2],allowModified); break;
                case "remove-data": RemoveData(args[1]); Console.WriteLine("Private data removed; model files and linked folders were preserved."); break;
                default: throw new ArgumentException("Unknown installer action.");
            }
            return 0;
        } catch(Exception error){ Console.Error.WriteLine(error.Message); return 1; }
    }
}
