/*
 * Validates and swaps an application directory in two runs of this program. "prepare" reads a
 * payload manifest, checks the destination and creates an empty staging directory beside it.
 * "commit" verifies every staged file's length and SHA-256 against the same manifest, repeats the
 * destination checks, moves any existing directory aside and moves the stage into place. Each run
 * logs to its own file, and on failure it prints that log's path and exits with the error's code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class InstallGuard
{
    /// <summary>
    /// Code becomes the process exit code: 10 process running, 11 disk space, 12 arguments or path,
    /// 13 manifest or payload, 14 locked installed file.
    /// </summary>
    private sealed class InstallError : Exception { public int Code; public InstallError(int c,string m):base(m){Code=c;} }
    private sealed class Entry { public string Name; public string Hash; public long Length; }
    private static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EvvovioTransfer","InstallerLogs");
    private static string logfile;
    /// <summary>
    /// A null logfile or any write error is swallowed, so logging can never change the exit code.
    /// </summary>
    private static void Log(string s){try{File.AppendAllText(logfile,DateTime.Now.ToString("s")+" "+s+Environment.NewLine,Encoding.UTF8);}catch{}}
    private static List<Entry> Manifest(string path)
    {
        var list=new List<Entry>();
        foreach(var raw in File.ReadAllLines(path))
        {
            if(string.IsNullOrWhiteSpace(raw))continue;
            var p=raw.Split('|');long l;
            // Each line must be hash|length|name: a 64-character hash, a non-negative length, and
            // a relative name with no ".." segment and no colon. This keeps Path.Combine in
            // CheckPath and Verify inside the target or stage directory.
            if(p.Length!=3||p[0].Length!=64||!long.TryParse(p[1],out l)||l<0||Path.IsPathRooted(p[2])||p[2].Split('\\','/').Any(x=>x=="..")||p[2].Contains(':'))throw new InstallError(13,"Invalid payload manifest");
            list.Add(new Entry{Hash=p[0],Length=l,Name=p[2]});
        }
        if(list.Count==0||!list.Any(x=>x.Name.Equals("EvvovioTransfer.exe",StringComparison.OrdinalIgnoreCase)))throw new InstallError(13,"Missing application manifest entry");
        return list;
    }
    /// <summary>
    /// Removing the trailing backslash makes "C:\Apps\Evvovio\" match process directories and the
    /// ".stage-" prefix test. A drive root such as "C:\" trims to "C:", which equals its own
    /// trimmed root and is rejected.
    /// </summary>
    private static string Target(string p){var full=Path.GetFullPath(p).TrimEnd('\\');if(full==Path.GetPathRoot(full).TrimEnd('\\')||string.IsNullOrEmpty(Path.GetFileName(full)))throw new InstallError(12,"Invalid install directory");return full;}
    private static void CheckRunning(string target)
    {
        // A same-named process whose executable sits directly in target blocks the install. A
        // process that cannot be inspected also blocks it with code 10.
        foreach(var p in Process.GetProcessesByName("EvvovioTransfer"))
        using(p)
        try
        {
            if(!p.HasExited && string.Equals(Path.GetDirectoryName(p.MainModule.FileName),target,StringComparison.OrdinalIgnoreCase))
                throw new InstallError(10,"Evvovio is running from the destination; close it after transfers complete");
        }
        catch(InstallError){throw;}
        catch(Exception e){Log("Cannot inspect Evvovio process "+p.Id+": "+e.Message);throw new InstallError(10,"Close Evvovio before installing; process status could not be verified");}
    }
    private static void CheckPath(string target, List<Entry> entries)
    {
        CheckRunning(target);
        var parent=Path.GetDirectoryName(target);Directory.CreateDirectory(parent);
        var drive=new DriveInfo(Path.GetPathRoot(parent));
        // Total payload bytes plus a 32 MiB margin. For example, a 100 MiB payload needs 132 MiB
        // free on the parent's drive.
        long required=entries.Sum(x=>x.Length)+(32L<<20);
        Log("Free="+drive.AvailableFreeSpace+" required="+required+" bytes");
        if(drive.AvailableFreeSpace<required)throw new InstallError(11,"Not enough free disk space");
        if(File.Exists(target))throw new InstallError(12,"Destination is a file");
        // Checks each ancestor from parent up to the root; the loop ends when GetDirectoryName
        // returns null at the root.
        for(string p=parent;!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))
            if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InstallError(12,"Install parent uses a junction; choose a direct local path");
        if(Directory.Exists(target) && (File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new InstallError(12,"Destination is a junction");
        var test=Path.Combine(parent,".evvovio-write-"+Guid.NewGuid().ToString("N"));
        // A uniquely named probe file, created new and flushed to disk, proves the parent is
        // writable; the finally block deletes it even when the write throws.
        try{using(var f=new FileStream(test,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.WriteByte(1);f.Flush(true);}}
        finally{if(File.Exists(test))File.Delete(test);}
        if(Directory.Exists(target))
            foreach(var e in entries)
            {
                var f=Path.Combine(target,e.Name);if(!File.Exists(f))continue;
                // An exclusive read/write open fails if another process holds the file or it is
                // read-only. This is reported as code 14 before anything is moved.
                try{using(new FileStream(f,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}
                catch(Exception ex){Log("Locked/unwritable existing file="+e.Name+" hr="+ex.HResult);throw new InstallError(14,"An installed file is in use or read-only: "+e.Name);}
            }
    }
    private static void Verify(string stage, List<Entry> entries)
    {
        foreach(var e in entries)
        {
            // The length is compared first, so a missing or truncated file fails without being
            // hashed.
            var p=Path.Combine(stage,e.Name);if(!File.Exists(p)||new FileInfo(p).Length!=e.Length)throw new InstallError(13,"Incomplete payload: "+e.Name);
            // BitConverter gives dash-separated uppercase hex; the dashes are removed and the
            // result is compared case-insensitively with the manifest hash.
            using(var s=File.OpenRead(p))using(var h=SHA256.Create())
            {var val=BitConverter.ToString(h.ComputeHash(s)).Replace("-","");if(!val.Equals(e.Hash,StringComparison.OrdinalIgnoreCase))throw new InstallError(13,"Payload hash mismatch: "+e.Name);}
        }
        Log("Verified "+entries.Count+" payload files");
    }
    public static int Main(string[] args)
    {
        // Every failure reaches the final catch. It prints the log path, or the folder if no name
        // was set yet, and returns the InstallError code, 12 for access denied or 15 otherwise.
        try
        {
            // The millisecond timestamp and process id keep concurrent runs from sharing one log
            // file.
            Directory.CreateDirectory(LogFolder);logfile=Path.Combine(LogFolder,"setup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-"+Process.GetCurrentProcess().Id+".log");
            if(args.Length<3)throw new InstallError(12,"Invalid arguments");
            string op=args[0], target=Target(args[1]);Log("Mode="+op+" target="+target);
            if(op=="prepare"&&args.Length==4)
            {
                var entries=Manifest(args[3]);CheckPath(target,entries);
                var stage=Path.GetFullPath(args[2]);
                // The stage must be a new sibling named target + ".stage-…"; an existing path is
                // rejected so old contents are never reused.
                if(!stage.StartsWith(target+".stage-",StringComparison.OrdinalIgnoreCase)||Directory.Exists(stage)||File.Exists(stage))throw new InstallError(12,"Invalid or reused staging directory");
                Directory.CreateDirectory(stage);Log("Staging="+stage);Console.Write("Ready");return 0;
            }
            if(op=="commit"&&args.Length==4)
            {
                var stage=Path.GetFullPath(args[2]);
                if(!stage.StartsWith(target+".stage-",StringComparison.OrdinalIgnoreCase)||!Directory.Exists(stage))throw new InstallError(12,"Invalid staging directory");
                // The destination is checked again after verification because the target may have
                // changed since prepare.
                var entries=Manifest(args[3]);Verify(stage,entries);CheckPath(target,entries);
                // The timestamp and 8 GUID characters keep repeated commits within the same second
                // from colliding.
                var old=target+".previous-"+DateTime.Now.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);bool moved=false;
                // If moving the stage fails after the old directory was moved aside, the catch
                // moves it back and rethrows.
                try
                {
                    if(Directory.Exists(target)){Directory.Move(target,old);moved=true;Log("Previous version retained="+old);}
                    Directory.Move(stage,target);
                }
                catch{if(moved&&!Directory.Exists(target)){Directory.Move(old,target);Log("Previous directory restored");}throw;}
                // Stdout tells the caller where the previous version was kept, or "Fresh install".
                Log("Installation payload committed");Console.Write(moved?old:"Fresh install");return 0;
            }
            // Reached by any other operation or wrong argument count.
            throw new InstallError(12,"Unknown operation");
        }
        catch(Exception e){Log("FAILED "+e.GetType().Name+" hr="+e.HResult+" "+e.Message);Console.Write(logfile??LogFolder);return e is InstallError?((InstallError)e).Code:e is UnauthorizedAccessException?12:15;}
    }
}
