/*
 * Installs the game for the current user by downloading a release zip, checking it against SHA-256
 * hashes, extracting it and moving it into a folder named after the archive hash. It then adds a
 * Start Menu shortcut, and the same button launches the game afterwards. The window's click
 * handler runs Install with a progress reporter and a cancellation token that the closing handler
 * can signal. With the --verify-install argument, the same Install path runs without a window, and
 * the result is written to a file and returned as the exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;

static class PowderSetup {
    const string ZipHash = ReleaseInfo.ArchiveSha256;
    const string ExeHash = ReleaseInfo.ExeSha256;
    const string PckHash = ReleaseInfo.PackSha256;
    const long DownloadSize = ReleaseInfo.ArchiveBytes;
    /// <summary>
    /// The zip stays in the temporary folder while its contents are extracted beside it, so both
    /// sizes must fit on the disk at once.
    /// </summary>
    const long RequiredSpace = ReleaseInfo.ArchiveBytes + ReleaseInfo.ExtractedBytes;
    const string DownloadUrl = ReleaseInfo.ArchiveUrl;
    const string PortalUrl = ReleaseInfo.PortalUrl;
    [STAThread] static int Main(string[] args) {
        // Only TLS 1.2 is enabled for the HTTPS download.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Exactly two arguments are required. Success writes install-passed.txt holding ZipHash
        // and returns 0. Any exception writes its text to install-error.txt and returns 1.
        if (args.Length == 2 && args[0] == "--verify-install") {
            string test = Path.GetFullPath(args[1]);
            try { Directory.CreateDirectory(test); Install(test, null, CancellationToken.None).GetAwaiter().GetResult(); File.WriteAllText(Path.Combine(test, "install-passed.txt"), ZipHash); return 0; }
            catch (Exception ex) { File.WriteAllText(Path.Combine(test, "install-error.txt"), ex.ToString()); return 1; }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        var window = new Form { Text = "Powder Reburn", ClientSize = new Size(440, 192), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false };
        var title = new Label { Text = "Instalar Powder Reburn", Location = new Point(20, 18), AutoSize = true, Font = new Font(window.Font.FontFamily, 17, FontStyle.Bold) };
        var status = new Label { Text = "O instalador baixa o jogo e cria o atalho.", Bounds = new Rectangle(22, 58, 395, 36) };
        var bar = new ProgressBar { Bounds = new Rectangle(22, 101, 395, 20) };
        var button = new Button { Text = "Instalar", Bounds = new Rectangle(311, 141, 106, 31) };
        window.Controls.AddRange(new Control[] { title, status, bar, button }); window.AcceptButton = button;
        // installed stays null until Install succeeds, and after that the button launches the game
        // instead. installing and cancel are shared by the closing handler and the click handler.
        string installed = null; string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Powder Reburn"); bool installing = false; var cancel = new CancellationTokenSource();
        // Closing is refused while an install runs and only signals cancellation. The click
        // handler's finally block closes the window once Install has unwound.
        window.FormClosing += (sender, close) => { if (!installing) return; close.Cancel = true; cancel.Cancel(); status.Text = "Encerrando a instalação…"; };
        button.Click += async (sender, click) => {
            if (installed != null) { Launch(installed); window.Close(); return; }
            button.Enabled = false; installing = true;
            // Download never reports more than 99, and Install reports 100 once the download is
            // complete. So 100 here means verification and extraction have begun, and the bar
            // switches to marquee because that stage has no percentage.
            var progress = new Progress<int>(value => { if (window.IsDisposed) return; if (value == 100) { bar.Style = ProgressBarStyle.Marquee; status.Text = "Verificando e instalando o jogo…"; } else { bar.Value = value; status.Text = "Baixando o jogo… " + value + "%"; } });
            // If cancellation was requested, the exception is dropped without a message box,
            // because the finally block closes the window.
            try { installed = await Install(root, progress, cancel.Token); MakeShortcut(installed); bar.Style = ProgressBarStyle.Continuous; bar.Value = 100; status.Text = "Tudo pronto. Nos vemos em Haven!"; button.Text = "Jogar"; }
            catch (Exception ex) { if (cancel.IsCancellationRequested) return; installed = null; bar.Style = ProgressBarStyle.Continuous; bar.Value = 0; status.Text = "A instalação foi interrompida. Tente novamente."; MessageBox.Show(window, ex.GetBaseException().Message, "Powder Reburn"); }
            finally { installing = false; if (cancel.IsCancellationRequested) window.Close(); else button.Enabled = true; }
        };
        // The token source is disposed only after the message loop ends, when no handler can still
        // use it.
        try { Application.Run(window); } finally { cancel.Dispose(); } return 0;
    }
    static async Task<string> Install(string root, IProgress<int> progress, CancellationToken cancel) {
        // The first 12 hex characters of the archive hash name the folder, so another release hash
        // gives another folder.
        string target = Path.Combine(root, "Jogo-" + ZipHash.Substring(0, 12));
        // The lock file is opened with FileShare.None, so a second installer on the same root
        // fails to open it while this one holds it.
        Directory.CreateDirectory(root); using (var setupLock = new FileStream(Path.Combine(root, "setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            Func<bool> installed = () => SameFile(Path.Combine(target, "POWDER.exe"), ExeHash) && SameFile(Path.Combine(target, "POWDER.pck"), PckHash);
            // If both game files already match their hashes, the existing folder is returned
            // without downloading.
            if (await Task.Run(installed, cancel).ConfigureAwait(false)) return target;
            if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < RequiredSpace) throw new IOException("Libere pelo menos 7 GB no disco da instalação.");
            // One temporary folder prevents a second run from deleting or publishing another attempt's files.
            string temporary = Path.Combine(root, "setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            try {
                string archive = Path.Combine(temporary, "jogo.zip");
                await Download(archive, progress, cancel).ConfigureAwait(false); if (progress != null) progress.Report(100);
                string game = Path.Combine(temporary, "jogo");
                // The archive hash is checked before extraction, and POWDER.exe and POWDER.pck are
                // checked again after it. The token only stops this delegate from starting, not
                // once it is running.
                await Task.Run(delegate { if (!SameFile(archive, ZipHash)) throw new InvalidDataException("O download não corresponde à versão esperada."); ZipFile.ExtractToDirectory(archive, game); if (!SameFile(Path.Combine(game, "POWDER.exe"), ExeHash) || !SameFile(Path.Combine(game, "POWDER.pck"), PckHash)) throw new InvalidDataException("Os arquivos do jogo não passaram na verificação."); }, cancel).ConfigureAwait(false);
                // This check lets a cancel that arrived during extraction stop the install before
                // the folders are moved.
                cancel.ThrowIfCancellationRequested();
                // A failed publish restores the previous installation from its own folder.
                string previous = Path.Combine(root, "jogo-anterior-" + Guid.NewGuid().ToString("N"));
                // A target that failed the hash check is moved aside instead of deleted, so the
                // catch below can move it back if publishing fails.
                if (Directory.Exists(target)) Directory.Move(target, previous);
                try { Directory.Move(game, target); }
                catch { if (Directory.Exists(previous)) Directory.Move(previous, target); throw; }
                return target;
            } finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
        }
    }
    /// <summary>
    /// Returns false for a missing file. Otherwise it hashes the whole file and compares the hex
    /// text, ignoring case.
    /// </summary>
    static bool SameFile(string path, string expected) { if (!File.Exists(path)) return false; using (var file = File.OpenRead(path))using (var sha = SHA256.Create())return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").Equals(expected, StringComparison.OrdinalIgnoreCase); }
    static async Task Download(string path, IProgress<int> progress, CancellationToken cancel) {
        // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode.
        using (var handler = new HttpClientHandler { AllowAutoRedirect = false }) using (var client = new HttpClient(handler))using (var response = await client.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false)) {
            // A missing Content-Length or any length other than DownloadSize is rejected before
            // the body is read.
            response.EnsureSuccessStatusCode(); long? total = response.Content.Headers.ContentLength; if (total != DownloadSize || !total.HasValue) throw new InvalidDataException("O servidor devolveu um tamanho de download inesperado.");
            // CreateNew throws if the file exists, and the fresh temporary folder keeps that from
            // happening.
            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576, true)) {
                byte[] data = new byte[1048576]; long copied = 0; int read, percent = -1;
                // The percentage uses 99 as its scale, so 512 of 1024 bytes gives 49. It is
                // reported only when it changes, and a body longer than the header claims is
                // rejected.
                while ((read = await input.ReadAsync(data, 0, data.Length, cancel).ConfigureAwait(false)) > 0) { copied += read; if (copied > total.Value) throw new InvalidDataException("Download maior que o esperado."); await output.WriteAsync(data, 0, read, cancel).ConfigureAwait(false); int next = (int)(copied * 99 / total.Value); if (progress != null && next != percent) progress.Report(next); percent = next; }
                // A stream that ends early is rejected, so the hash check never runs on a partial
                // file.
                if (copied != total.Value) throw new IOException("O download terminou antes de completar.");
            }
        }
    }
    /// <summary>
    /// The shortcut is created through the WScript.Shell COM object in the user's Start Menu
    /// Programs folder. It carries the same arguments that Launch passes.
    /// </summary>
    static void MakeShortcut(string folder) { dynamic shell = Interaction.CreateObject("WScript.Shell"); string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs); dynamic link = shell.CreateShortcut(Path.Combine(programs, "Powder Reburn.lnk")); link.TargetPath = Path.Combine(folder, "POWDER.exe"); link.Arguments = "-- --portal=" + PortalUrl; link.WorkingDirectory = folder; link.Save(); }
    /// <summary>
    /// The game is started directly, with its own folder as the working directory.
    /// </summary>
    static void Launch(string folder) { var start = new ProcessStartInfo(Path.Combine(folder, "POWDER.exe"), "-- --portal=" + PortalUrl) { WorkingDirectory = folder, UseShellExecute = false }; Process.Start(start); }
}
