/*
 * Each test drives PowderSetup.exe as a separate process, with its working folder and
 * XDG_DATA_HOME set to a fresh temporary folder, while a Server supplies the download. The window
 * tests press keys through xdotool and then wait for files the installer or game writes. The
 * unattended tests run it with --verify-install and read its exit code and result files. Expected
 * folder names come from Hash, which is taken from the archive beside the test binaries, and
 * Dispose kills leftover installers and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the stand-in build of PowderSetup.exe as its own process, as a user does, against a
/// download server on 127.0.0.1:8765. The tests share that address, so they stay in one class,
/// which xunit runs one test at a time. The window's tests need an X display (xvfb-run).
/// </summary>
public class InstallerTests : IDisposable {
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly byte[] Archive = File.ReadAllBytes(Path.Combine(Bin, "client-windows-online.zip"));
    /// <summary>
    /// Lowercase hex of the SHA-256 with the dashes removed, 64 characters; its first 12 name the
    /// Jogo- folder.
    /// </summary>
    static readonly string Hash = BitConverter.ToString(SHA256.Create().ComputeHash(Archive)).Replace("-", "").ToLowerInvariant();
    const string Arguments = "-- --portal=https://portal.example";
    /// <summary>
    /// xunit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
    // A window left open by a failed test would take the next test's key presses.
    readonly List<Process> started = new List<Process>();

    [Fact]
    public void InstallsAndPlaysFromTheWindow() {
        using (new Server(Archive)) {
            var installer = Start(folder, "");
            // The first Enter starts the install, which ends when the shortcut is written.
            PressEnter();
            var game = Path.Combine(folder, "Programs", "Powder Reburn", "Jogo-" + Hash.Substring(0, 12));
            var shortcut = Path.Combine(folder, "Powder Reburn.lnk");
            // Waiting for text rather than existence avoids reading a shortcut that is still being
            // written.
            Until(() => HasText(shortcut));
            Assert.Equal(new[] { Path.Combine(game, "POWDER.exe"), Arguments, game }, File.ReadAllLines(shortcut));
            // The second Enter must end the installer with 0 and start the game, which records its
            // arguments.
            PressEnter();
            Assert.True(installer.WaitForExit(60000)); Assert.Equal(0, installer.ExitCode);
            var launched = Path.Combine(game, "launched.txt");
            Until(() => HasText(launched));
            Assert.Equal(Arguments, File.ReadAllText(launched));
        }
    }

    [Fact]
    public void ClosingWhileInstallingCancelsAndCleansUp() {
        // A close request reaches the window as FormClosing only through a window manager.
        using (var openbox = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false }))
        using (new Server(Archive, holdBack: true)) {
            var installer = Start(folder, "");
            try {
                PressEnter();
                var root = Path.Combine(folder, "Programs", "Powder Reburn");
                // A setup-* folder shows that the install has begun.
                Until(() => Directory.Exists(root) && Directory.GetDirectories(root, "setup-*").Any());
                // wmctrl -F matches the title exactly and -c asks the window to close.
                Tool("wmctrl", "-F -c \"Powder Reburn\"");
                Assert.True(installer.WaitForExit(60000)); Assert.Equal(0, installer.ExitCode);
                Assert.Empty(Directory.GetDirectories(root, "setup-*")); Assert.Empty(Directory.GetDirectories(root, "Jogo-*"));
            } finally { openbox.Kill(); }
        }
    }

    [Fact]
    public void UnattendedInstallReplacesABrokenCopyThenReusesIt() {
        var game = Path.Combine(folder, "Jogo-" + Hash.Substring(0, 12));
        // The folder has the expected name, but POWDER.exe does not match the archive.
        Directory.CreateDirectory(game); File.WriteAllText(Path.Combine(game, "POWDER.exe"), "quebrado");
        using (new Server(Archive)) Assert.Equal(0, Verify(folder));
        Assert.Equal(Hash, File.ReadAllText(Path.Combine(folder, "install-passed.txt")));
        using (var zip = new ZipArchive(new MemoryStream(Archive)))
            foreach (var entry in zip.Entries) using (var stream = entry.Open()) { var bytes = new MemoryStream(); stream.CopyTo(bytes); Assert.Equal(bytes.ToArray(), File.ReadAllBytes(Path.Combine(game, entry.Name))); }
        // The broken copy is moved aside to a jogo-anterior-* folder rather than deleted.
        Assert.Equal("quebrado", File.ReadAllText(Path.Combine(Directory.GetDirectories(folder, "jogo-anterior-*").Single(), "POWDER.exe")));
        Assert.Empty(Directory.GetDirectories(folder, "setup-*"));
        // No server now: only reusing the matching install can pass.
        File.Delete(Path.Combine(folder, "install-passed.txt"));
        Assert.Equal(0, Verify(folder)); Assert.True(File.Exists(Path.Combine(folder, "install-passed.txt")));
    }

    [Fact]
    public void RefusesAWrongLengthAWrongArchiveAndARedirect() {
        // Flipping one bit keeps the length the same, so only the hash check can catch it.
        var changed = (byte[])Archive.Clone(); changed[changed.Length / 2] ^= 1;
        // One extra byte makes the length differ from the one the installer expects.
        Refused(new Server(Archive.Concat(new byte[1]).ToArray()), "O servidor devolveu um tamanho de download inesperado.");
        Refused(new Server(changed), "O download não corresponde à versão esperada.");
        Refused(new Server(Archive, redirect: true), "302");
    }

    /// <summary>
    /// Each case gets a fresh target. Every refusal must exit with 1, write its reason, and leave
    /// no Jogo-* or setup-* folder.
    /// </summary>
    void Refused(Server server, string reason) {
        var target = Path.Combine(folder, Guid.NewGuid().ToString("N"));
        using (server) Assert.Equal(1, Verify(target));
        Assert.Contains(reason, File.ReadAllText(Path.Combine(target, "install-error.txt")));
        Assert.Empty(Directory.GetDirectories(target, "Jogo-*")); Assert.Empty(Directory.GetDirectories(target, "setup-*"));
    }

    Process Start(string folder, string arguments) {
        Directory.CreateDirectory(folder);
        var start = new ProcessStartInfo(Path.Combine(Bin, "PowderSetup.exe"), arguments) { WorkingDirectory = folder, UseShellExecute = false };
        // Anything the installer puts under XDG_DATA_HOME, such as Programs, lands inside the test
        // folder.
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        var installer = Process.Start(start); started.Add(installer); return installer;
    }

    int Verify(string target) {
        // The target is quoted so that a temporary path containing spaces stays one argument.
        var installer = Start(target, "--verify-install \"" + target + "\""); Assert.True(installer.WaitForExit(60000)); return installer.ExitCode;
    }

    /// <summary>
    /// --sync waits until a window titled exactly "Powder Reburn" exists and has focus before
    /// Return is sent.
    /// </summary>
    static void PressEnter() { Tool("xdotool", "search --sync --name \"^Powder Reburn$\" windowfocus --sync key Return"); }

    static void Tool(string name, string arguments) {
        // A tool that runs longer than a minute or exits with a non-zero code fails the test.
        using (var tool = Process.Start(new ProcessStartInfo(name, arguments) { UseShellExecute = false })) { Assert.True(tool.WaitForExit(60000)); Assert.Equal(0, tool.ExitCode); }
    }

    static bool HasText(string path) { return File.Exists(path) && new FileInfo(path).Length > 0; }

    /// <summary>Waits up to a minute for what another process does.</summary>
    static void Until(Func<bool> done) { for (var i = 0; !done(); i++) { Assert.True(i < 600); Thread.Sleep(100); } }

    public void Dispose() {
        // Installers still running, such as after a failed assertion, are killed before their
        // folder is deleted.
        foreach (var installer in started) if (!installer.HasExited) installer.Kill();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
