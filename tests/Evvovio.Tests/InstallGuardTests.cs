/*
 * Drives InstallGuard.Main as a command-line tool and checks its exit code and printed output.
 * Each test works in its own temporary root. A payload is staged beside the target folder,
 * together with a manifest of hash, length and name lines, and the stage is then committed over
 * the target. The scenarios expect these codes: 0 on success, 10 when a program runs from the
 * target, 11 when space is short, 12 for bad arguments, 13 for bad payloads or manifests, and 14
 * when an installed file is locked.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace Evvovio.Tests;

public class InstallGuardTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh root directory.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("evvovio-install-").FullName;
    string Target => Path.Combine(root, "App");

    /// <summary>
    /// Console.Out is swapped for a StringWriter to capture what Main prints, and restored in
    /// finally even if Main throws.
    /// </summary>
    static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter(); var previous = Console.Out;
        Console.SetOut(output);
        try { return (InstallGuard.Main(args), output.ToString()); } finally { Console.SetOut(previous); }
    }

    // Writes a payload into a fresh stage and a manifest for it; returns (stage, manifest).
    (string, string) Stage(string name, string content)
    {
        // The stage is named Target.stage-<name>, beside the target, and the manifest lives in
        // root. Prepare must answer exactly (0, "Ready"), and the stage directory must then exist,
        // because the payload is written into it next.
        string stage = Target + ".stage-" + name, manifest = Path.Combine(root, name + ".txt");
        Assert.Equal((0, "Ready"), Run("prepare", Target, stage, ManifestFor(manifest, content)));
        File.WriteAllText(Path.Combine(stage, "EvvovioTransfer.exe"), content);
        return (stage, manifest);
    }

    static string ManifestFor(string manifest, string content, params string[] extraLines)
    {
        // Each manifest line is the uppercase hex SHA-256 of the UTF-8 bytes, then the length,
        // then the file name, joined by '|'. content.Length counts chars, which equals the byte
        // count only for ASCII content like the strings used here.
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content)));
        File.WriteAllLines(manifest, [$"{hash}|{content.Length}|EvvovioTransfer.exe", .. extraLines]);
        return manifest;
    }

    [Fact]
    public void FreshInstallThenUpdateKeepsPreviousVersion()
    {
        var (stage, manifest) = Stage("one", "version one");
        Assert.Equal((0, "Fresh install"), Run("commit", Target, stage, manifest));
        Assert.Equal("version one", File.ReadAllText(Path.Combine(Target, "EvvovioTransfer.exe")));

        (stage, manifest) = Stage("two", "version two");
        // After an update, Main prints the path of the backup folder that now holds version one.
        var (code, previous) = Run("commit", Target, stage, manifest);
        Assert.Equal(0, code);
        Assert.StartsWith(Target + ".previous-", previous);
        Assert.Equal("version one", File.ReadAllText(Path.Combine(previous, "EvvovioTransfer.exe")));
        Assert.Equal("version two", File.ReadAllText(Path.Combine(Target, "EvvovioTransfer.exe")));
    }

    [Fact]
    public void RefusesBadPayloadsAndManifests()
    {
        var (stage, manifest) = Stage("one", "version one");
        // "version 1ne" keeps the length but changes the hash, and "version one!" adds a byte.
        // Commit refuses both with 13.
        File.WriteAllText(Path.Combine(stage, "EvvovioTransfer.exe"), "version 1ne");
        Assert.Equal(13, Run("commit", Target, stage, manifest).Code);
        File.WriteAllText(Path.Combine(stage, "EvvovioTransfer.exe"), "version one!");
        Assert.Equal(13, Run("commit", Target, stage, manifest).Code);
        // An entry escaping the stage with ".." fails prepare with 13. So does a manifest whose
        // only entry is Other.exe. Target is never created, because no commit ever succeeds in
        // this test.
        ManifestFor(manifest, "x", new string('a', 64) + "|1|../outside.dll");
        Assert.Equal(13, Run("prepare", Target, Target + ".stage-b", manifest).Code);
        File.WriteAllText(manifest, new string('a', 64) + "|1|Other.exe");
        Assert.Equal(13, Run("prepare", Target, Target + ".stage-c", manifest).Code);
        Assert.False(Directory.Exists(Target));
    }

    [Fact]
    public void RefusesBadArguments()
    {
        var (stage, manifest) = Stage("one", "version one");
        // Each of these returns 12: preparing into a stage that already exists, using the
        // filesystem root as target, an unknown verb, and too few arguments.
        Assert.Equal(12, Run("prepare", Target, stage, manifest).Code);
        Assert.Equal(12, Run("prepare", "/", "/.stage-x", manifest).Code);
        Assert.Equal(12, Run("remove", Target, stage, manifest).Code);
        Assert.Equal(12, Run("prepare", Target).Code);
    }

    [Fact]
    public void RefusesManifestLargerThanFreeSpace()
    {
        // An entry of long.MaxValue / 2 bytes, about 4.6 EB, exceeds any free space. Added to the
        // one-byte "x" entry it gives 4611686018427387904, which still fits in a long.
        string manifest = ManifestFor(Path.Combine(root, "m.txt"), "x", $"{new string('a', 64)}|{long.MaxValue / 2}|big.dat");
        Assert.Equal(11, Run("prepare", Target, Target + ".stage-x", manifest).Code);
    }

    [Fact]
    public void RefusesInstalledFileInUse()
    {
        var (stage, manifest) = Stage("one", "version one");
        Assert.Equal(0, Run("commit", Target, stage, manifest).Code);
        (stage, manifest) = Stage("two", "version two");
        // FileShare.None holds the installed executable exclusively, and commit returns 14 while
        // the using block is open.
        using (new FileStream(Path.Combine(Target, "EvvovioTransfer.exe"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Equal(14, Run("commit", Target, stage, manifest).Code);
    }

    [Fact]
    public void RefusesWhileEvvovioRunsFromTarget()
    {
        Directory.CreateDirectory(Target);
        string program = Path.Combine(Target, "EvvovioTransfer");
        // Copying /bin/sleep in as EvvovioTransfer gives a live process whose executable lies in
        // Target. This makes the test depend on a Unix system with /bin/sleep.
        File.Copy("/bin/sleep", program);
        using var running = Process.Start(program, "60");
        try { Assert.Equal(10, Run("prepare", Target, Target + ".stage-x", ManifestFor(Path.Combine(root, "m.txt"), "x")).Code); }
        finally { running.Kill(); running.WaitForExit(); }
    }
}
