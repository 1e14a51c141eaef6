/*
 * Keeps the launcher executable in step with a manifest served over HTTPS, in two stages that run
 * in separate processes. Check reads a small JSON manifest from a fixed path on the manifest host
 * and compares its SHA-256 with the running file. If they differ, it downloads the new binary into
 * a ".updater" folder beside the executable, checks its size and hash, and starts that staged copy
 * with the current process id, target path and expected hash. The staged copy runs Replace, which
 * waits for the old process, swaps the file in with a backup, rechecks the hash and relaunches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DaldaRia
{
    /// <summary>
    /// Derives from IOException, so handlers that catch IOException also catch it. Its fixed
    /// message says another launcher is updating.
    /// </summary>
    public sealed class UpdateBusyException : IOException
    {
        public UpdateBusyException() : base("Outro launcher está atualizando.") { }
    }

    internal static class SelfUpdate
    {
        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters, the same form
        /// the manifest regex accepts; for example BitConverter's "AB-0F-…" becomes "ab0f…".
        /// </summary>
        public static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns true only after a replacement process was started, so the caller should exit and
        /// let Replace overwrite the file; returns false when already current. Pass locked as true
        /// when the caller already holds the update lock; guard is then null, which the using
        /// statement accepts.
        /// </summary>
        public static async Task<bool> Check(string manifestUrl, Action<int, string> phase, CancellationToken cancellation, bool locked)
        {
            string executable = Application.ExecutablePath;
            string runtime = Path.Combine(Path.GetDirectoryName(executable), ".updater");
            Directory.CreateDirectory(runtime);
            // A reparse point here could redirect every later write, so the staging folder must be
            // a plain directory.
            if ((File.GetAttributes(runtime) & FileAttributes.ReparsePoint) != 0) throw new IOException("Pasta de atualização inválida.");
            FileStream guard = locked ? null : Synchronizer.OpenLock(Path.Combine(runtime, "lock"));
            using (guard)
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None })
            using (HttpClient client = new HttpClient(handler))
            {
                // This sets the protocol for the whole process, not just this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                client.Timeout = TimeSpan.FromMinutes(5);
                Uri manifest = new Uri(manifestUrl);
                if (manifest.Scheme != Uri.UriSchemeHttps) throw new IOException("Atualização do launcher exige HTTPS.");
                phase(0, "Verificando launcher");
                Uri manifestUri = new Uri(manifest.GetLeftPart(UriPartial.Authority) + "/channels/launcher.json");
                LauncherRelease release;
                using (HttpResponseMessage response = await client.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, cancellation))
                {
                    // Redirects are disabled on the handler, so any 3xx response fails here.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("Não foi possível verificar o launcher.");
                    using (Stream raw = await response.Content.ReadAsStreamAsync())
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        byte[] chunk = new byte[4096]; int count;
                        while ((count = await raw.ReadAsync(chunk, 0, chunk.Length, cancellation)) > 0)
                        {
                            // The manifest is capped at 64 KiB: sixteen full 4096-byte chunks fit
                            // exactly, and a seventeenth byte throws.
                            if (buffer.Length + count > 65536) throw new IOException("Manifesto do launcher inválido.");
                            buffer.Write(chunk, 0, count);
                        }
                        release = new JavaScriptSerializer().Deserialize<LauncherRelease>(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
                    }
                }
                // Size must be 1 to 52428800 bytes, and the url must be built from the hash
                // itself, so the download path is fixed by the digest.
                if (release == null || release.schema != 1 || release.size < 1 || release.size > 52428800 ||
                    !Regex.IsMatch(release.sha256 ?? "", "^[a-f0-9]{64}$") ||
                    release.url != "launcher/releases/" + release.sha256 + "/DaldaRia.exe") throw new IOException("Manifesto do launcher inválido.");
                if (await Task.Run(() => Hash(executable), cancellation) == release.sha256)
                {
                    phase(1, "Launcher atualizado");
                    return false;
                }
                phase(1, "Atualizando launcher");
                string pending = Path.Combine(runtime, "launcher.new.exe");
                // Any other existing file is truncated by FileMode.Create below.
                if (File.Exists(pending) && (File.GetAttributes(pending) & FileAttributes.ReparsePoint) != 0) throw new IOException("Arquivo de atualização inválido.");
                using (HttpResponseMessage download = await client.GetAsync(manifest.GetLeftPart(UriPartial.Authority) + "/" + release.url, HttpCompletionOption.ResponseHeadersRead, cancellation))
                {
                    if (download.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("Falha ao baixar o launcher.");
                    using (Stream source = await download.Content.ReadAsStreamAsync())
                    using (FileStream target = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        byte[] transfer = new byte[65536]; int count; long total = 0;
                        while ((count = await source.ReadAsync(transfer, 0, transfer.Length, cancellation)) > 0)
                        {
                            // The total is checked before writing, so the file never holds more
                            // than release.size bytes.
                            total += count; if (total > release.size) throw new IOException("Launcher maior que o manifesto.");
                            await target.WriteAsync(transfer, 0, count, cancellation);
                        }
                        // Flushes to disk so the hash below reads the bytes actually stored.
                        target.Flush(true);
                        if (total != release.size) throw new IOException("Download do launcher incompleto.");
                    }
                }
                if (await Task.Run(() => Hash(pending), cancellation) != release.sha256) throw new IOException("SHA-256 do launcher não confere.");
                int parent = Process.GetCurrentProcess().Id;
                // Argument order matches Replace: args[1] is the process id, args[2] the quoted
                // target path, args[3] the hash.
                ProcessStartInfo replacement = new ProcessStartInfo(pending,
                    "--replace-launcher " + parent + " \"" + executable + "\" " + release.sha256);
                replacement.UseShellExecute = false;
                replacement.WorkingDirectory = Path.GetDirectoryName(executable);
                Process.Start(replacement);
                return true;
            }
        }

        /// <summary>
        /// Runs inside the staged copy. It returns 0 on success, 2 when a check refuses the
        /// request, and 1 after logging any exception.
        /// </summary>
        public static int Replace(string[] args)
        {
            try
            {
                string executable = Application.ExecutablePath;
                string target = Path.GetFullPath(args[2]);
                // The folder above ".updater", where the installed launcher lives.
                string directory = Path.GetDirectoryName(Path.GetDirectoryName(executable));
                // Replace acts only when this binary is the staged copy inside ".updater", the
                // target is "DaldaRia.exe" in the folder above it, and this file's own
                // hash equals args[3]. Otherwise it returns 2 without touching any file.
                if (Path.GetFileName(executable) != "launcher.new.exe" ||
                    Path.GetFileName(Path.GetDirectoryName(executable)) != ".updater" ||
                    target != Path.Combine(directory, "DaldaRia.exe") ||
                    !Regex.IsMatch(args[3], "^[a-f0-9]{64}$") || Hash(executable) != args[3]) return 2;
                // If the parent id no longer exists, GetProcessById throws ArgumentException,
                // which is caught, and replacement proceeds. A live process with another image, or
                // one still running after 30 seconds, causes a refusal.
                try
                {
                    Process parent = Process.GetProcessById(int.Parse(args[1]));
                    if (!string.Equals(parent.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) return 2;
                    if (!parent.WaitForExit(30000)) return 2;
                    parent.Dispose();
                }
                catch (ArgumentException) { }
                string replacement = target + ".new";
                string previous = target + ".previous";
                // None of the three paths may be a reparse point before any file is written.
                foreach (string candidate in new[] { replacement, previous, target })
                    if (File.Exists(candidate) && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0) return 2;
                File.Copy(executable, replacement, true);
                // The old file may still be locked briefly after the parent exits. Attempts run
                // every 200 ms, and the thirty-first IOException is rethrown to the outer handler.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // File.Replace keeps the old binary as ".previous"; Move is used on a
                        // first install with no target.
                        if (File.Exists(target)) File.Replace(replacement, target, previous); else File.Move(replacement, target);
                        break;
                    }
                    catch (IOException) { if (attempt >= 30) throw; Thread.Sleep(200); }
                }
                // On a hash mismatch the backup is copied back before throwing, so the previous
                // launcher stays in place.
                if (Hash(target) != args[3])
                {
                    if (File.Exists(previous)) File.Copy(previous, target, true);
                    throw new IOException("Falha na integridade do launcher instalado.");
                }
                // The new launcher is started before the backup is removed.
                Process.Start(new ProcessStartInfo(target) { WorkingDirectory = directory, UseShellExecute = false });
                if (File.Exists(previous)) File.Delete(previous);
                return 0;
            }
            catch (Exception ex)
            {
                // Written next to the staged copy inside ".updater", overwriting any earlier error
                // file.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "launcher-update-error.txt"), ex.ToString());
                return 1;
            }
        }
    }
}
