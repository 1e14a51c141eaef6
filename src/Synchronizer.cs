/*
 * Keeps an install folder in step with a manifest served over HTTPS, and rolls back a failed
 * update. Sync first undoes any interrupted install, then fetches and validates the manifest and
 * hashes the live files to find stale and extra ones. It downloads replacements into a sibling
 * work folder, either one by one or from a zip pack. It then journals the change, moves originals
 * to a backup folder and moves the staged files in, undoing everything through Recover if
 * confirmation fails. A successful Sync stores per-file size and timestamp stamps plus the
 * manifest text and ETag, which IsCurrent later uses without rehashing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Script.Serialization;
using ManifestReply = System.Tuple<string, string>;
using FileStamp = System.Tuple<long, System.DateTime>;
namespace DaldaRia {
public sealed class Synchronizer : IDisposable {
    static readonly CultureInfo Brazil = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Each separate file request is charged as one MiB when choosing between the pack and single
    /// downloads. Example: 300 needed files totalling 50 MiB weigh 50 + 300 = 350 MiB, so a 320 MiB
    /// pack is chosen.
    /// </summary>
    const long RequestCost = 1048576;
    readonly string root, work;
    readonly Uri endpoint;
    readonly HttpClient http;
    readonly FileStream updateLock;
    /// <summary>
    /// Full live path mapped to the length and last-write UTC time recorded by Confirm. It is null
    /// until a Sync completes, so IsCurrent answers false before then.
    /// </summary>
    Dictionary<string, FileStamp> verified;
    /// <summary>
    /// The raw manifest text and ETag from the same successful Sync, compared by IsCurrent against
    /// a fresh fetch.
    /// </summary>
    string verifiedManifest, verifiedTag;
    internal static FileStream OpenLock(string path) {
        try {
            return new FileStream(path, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        } catch (IOException ex) {
            // The low 16 bits of HResult hold the Win32 error code: 32 is a sharing violation and
            // 33 a lock violation. Either means another holder has the lock file open.
            int code = ex.HResult & 0xffff;
            if (code == 32 || code == 33) throw new UpdateBusyException();
            throw;
        }
    }
    /// <summary>
    /// Public construction always takes the lock. ReadOnly builds an instance that neither creates
    /// the work folder nor opens the lock.
    /// </summary>
    public Synchronizer(string installRoot, string manifestUrl, bool test) : this(installRoot, manifestUrl, test, false) { }
    public static Synchronizer ReadOnly(string installRoot, string manifestUrl, bool test) {
        return new Synchronizer(installRoot, manifestUrl, test, true);
    }
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
    public Action<string, int> Progress = (_, __) => { };
    public Action<int, string> Phase = delegate { };
    Synchronizer(string installRoot, string manifestUrl, bool test, bool readOnly) {
        // Trimming the trailing separator lets GetFileName return the folder's own name and makes
        // root.Length + 1 the start of every relative path in Sync. For example,
        // "C:\Games\Client\" becomes "C:\Games\Client".
        root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(Path.GetFileName(root), "Client", StringComparison.OrdinalIgnoreCase))
            throw new IOException("A instalação deve usar uma pasta própria chamada Client.");
        // Sync deletes every file the manifest does not list, so a folder holding any of these
        // source markers is refused outright.
        foreach (string forbidden in new[] { ".git", "src", "CMakeLists.txt", "AGENTS.md" })
            if (File.Exists(Path.Combine(root, forbidden)) || Directory.Exists(Path.Combine(root, forbidden)))
                throw new IOException("Esta pasta contém código-fonte. Use uma instalação separada.");
        endpoint = new Uri(manifestUrl);
        // Plain http is accepted only in test mode and only for the loopback address 127.0.0.1.
        if (endpoint.Scheme != "https" && !(test && endpoint.Scheme == "http" && endpoint.Host == "127.0.0.1"))
            throw new IOException("O servidor de atualizações deve usar HTTPS.");
        if (!String.IsNullOrEmpty(endpoint.UserInfo) || !String.IsNullOrEmpty(endpoint.Fragment))
            throw new IOException("Endereço de atualização inválido.");
        CheckParents(root);
        // The work folder sits beside root, so stage, backup, pack and the journal stay outside
        // the tree that Sync scans and prunes.
        work = Path.Combine(Path.GetDirectoryName(root), ".updater");
        CheckParents(work);
        if (!readOnly) {
            Directory.CreateDirectory(work);
            // The lock stream is opened with FileShare.None and held until Dispose, so a second
            // locking instance fails with UpdateBusyException.
            updateLock = OpenLock(Path.Combine(work, "lock"));
        }
        // This assignment is process-wide and affects every connection the process makes through
        // ServicePointManager.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // With redirects off, a 3xx reply surfaces as a non-200 error instead of being followed to
        // another host. With decompression off and identity encoding requested, byte counts and
        // hashes cover exactly the bytes the manifest sizes describe.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None });
        http.Timeout = TimeSpan.FromMinutes(30);
        http.DefaultRequestHeaders.Add("User-Agent", "DaldaRia/1");
        http.DefaultRequestHeaders.Add("Accept-Encoding", "identity");
        http.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
    }
    /// <summary>
    /// Walks from the path up to the drive root, checking each component that exists.
    /// GetDirectoryName returns null at the root, which ends the loop. Missing components are
    /// skipped, so the check can run before folders are created.
    /// </summary>
    internal static void CheckParents(string path) {
        for (string p = Path.GetFullPath(path); !String.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            if ((Directory.Exists(p) || File.Exists(p)) && ((File.GetAttributes(p) &
                FileAttributes.ReparsePoint) != 0))
                throw new IOException("Links e junctions não são permitidos na instalação.");
    }
    /// <summary>
    /// Accepts only relative, forward-slash paths of at most 200 characters. For example, "a/../b"
    /// fails on "..", "a//b" fails on the empty segment, and "aux.txt" fails because the part
    /// before its first dot is a reserved device name.
    /// </summary>
    static void ValidatePath(string path) {
        if (String.IsNullOrEmpty(path) || path.Length > 200 || path.StartsWith("/") ||
            path.Contains("\\") || path.Contains(":"))
            throw new IOException("Caminho de arquivo inválido.");
        foreach (string segment in path.Split('/')) {
            if (segment == "." || segment == ".." || segment.Length == 0 || segment.EndsWith(".") ||
                segment.EndsWith(" ") || segment.Any(c => c < 32 || "<>\"|?*".Contains(c)) ||
                Regex.IsMatch(segment.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$",
                    RegexOptions.IgnoreCase))
                throw new IOException("Caminho de arquivo recusado: " + path);
        }
    }
    /// <summary>
    /// The prefix test appends a separator, so a sibling such as "Client2" does not pass as inside
    /// "Client". The test ignores case, as Windows paths do.
    /// </summary>
    string At(string directory, string relative) {
        ValidatePath(relative);
        string full = Path.GetFullPath(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Arquivo fora da instalação recusado.");
        CheckParents(full);
        return full;
    }
    /// <summary>
    /// Produces lowercase hex, the same form Validate demands of manifest hashes, so plain string
    /// equality compares them.
    /// </summary>
    static string Hash(string path) {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Depth-first listing where every file and folder passes CheckParents. A link anywhere in the
    /// tree therefore throws instead of being followed.
    /// </summary>
    List<string> LocalFiles(string directory) {
        var files = new List<string>();
        if (!Directory.Exists(directory)) return files;
        foreach (string file in Directory.GetFiles(directory)) { CheckParents(file); files.Add(file); }
        foreach (string sub in Directory.GetDirectories(directory)) { CheckParents(sub); files.AddRange(LocalFiles(sub)); }
        return files;
    }
    /// <summary>
    /// Children are emptied before their parent is tested, so a chain of empty folders is removed
    /// bottom-up. The directory passed in is never deleted itself.
    /// </summary>
    void RemoveEmptyDirectories(string directory) {
        if (!Directory.Exists(directory)) return;
        foreach (string sub in Directory.GetDirectories(directory)) {
            CheckParents(sub); RemoveEmptyDirectories(sub);
            if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub);
        }
    }
    void RemoveWorkDirectory(string name) {
        string target = At(work, name);
        // The listing is discarded; it runs only so CheckParents rejects any link inside the tree
        // before the recursive delete.
        LocalFiles(target);
        if (Directory.Exists(target)) Directory.Delete(target, true);
    }
    /// <summary>
    /// Writes to a .tmp file and flushes it to disk before swapping it in, so a crash leaves either
    /// the old file or the complete new one.
    /// </summary>
    void WriteJson(string path, object value) {
        string tmp = path + ".tmp";
        CheckParents(path);
        CheckParents(tmp);
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(value));
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }
    void LetGo() { SpriteCache.Shared.Release(); }
    /// <summary>
    /// Rolls back the install described by journal.json in three passes. First it checks every path
    /// and rejects duplicates before touching anything. Then it deletes the live files to be
    /// restored or that were newly added, and prunes empty folders. Last it moves backups back into
    /// place. The journal is deleted only at the end, so an interrupted rollback can simply run
    /// again.
    /// </summary>
    public void Recover() {
        string journal = At(work, "journal.json");
        if (!File.Exists(journal)) return;
        if (new FileInfo(journal).Length > 8 * 1024 * 1024) throw new IOException("Registro de recuperação inválido.");
        var state = json.Deserialize<Journal>(File.ReadAllText(journal));
        if (state == null || state.files == null || state.files.Count > 50000) throw new IOException("Registro de recuperação inválido.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Change c in state.files) {
            At(root, c.path);
            At(At(work, "backup"), c.path);
            if (!seen.Add(c.path)) throw new IOException("Registro de recuperação duplicado.");
        }
        LetGo();
        foreach (Change c in state.files) {
            string live = At(root, c.path), backup = At(At(work, "backup"), c.path);
            // A live file is removed when a backup exists to replace it, or when no original
            // existed so the file is a new one. If an original existed but its backup is missing,
            // the move to backup never happened and the live file is kept.
            if (File.Exists(backup) || !c.had_original) if (File.Exists(live)) File.Delete(live);
        }
        // Pruning comes before restoring because a backed-up file may need the path now taken by
        // an emptied folder. For example, an old file "a" cannot return while an empty folder "a"
        // from the new "a/b" remains.
        RemoveEmptyDirectories(root);
        foreach (Change c in state.files) {
            string live = At(root, c.path), backup = At(At(work, "backup"), c.path);
            if (File.Exists(backup)) { Directory.CreateDirectory(Path.GetDirectoryName(live)); File.Move(backup, live); }
        }
        File.Delete(journal);
    }
    /// <summary>
    /// Returns the body text and ETag. When a tag was sent and the server answers 304, it returns a
    /// null body with the same tag. Any other non-200 status throws.
    /// </summary>
    async Task<ManifestReply> FetchManifest(string tag, CancellationToken cancellation) {
        using (var request = new HttpRequestMessage(HttpMethod.Get, endpoint)) {
            if (tag != null) request.Headers.TryAddWithoutValidation("If-None-Match", tag);
            using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                cancellation).ConfigureAwait(false)) {
                if (tag != null && response.StatusCode == HttpStatusCode.NotModified)
                    return Tuple.Create<string, string>(null, tag);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException("Servidor de atualizações indisponível (" + (int)response.StatusCode + ").");
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var buffered = new MemoryStream()) {
                    byte[] chunk = new byte[64 * 1024]; int read;
                    while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, cancellation).ConfigureAwait(false)) != 0) {
                        // The 8 MiB cap is checked before each chunk is written, so an oversized
                        // body is never fully buffered.
                        if (buffered.Length + read > 8 * 1024 * 1024) throw new IOException("Manifesto muito grande.");
                        buffered.Write(chunk, 0, read);
                    }
                    // The decoder throws on invalid UTF-8 instead of substituting characters. A
                    // missing ETag gives null, which later disables the conditional request.
                    return Tuple.Create(new UTF8Encoding(false, true).GetString(buffered.ToArray()),
                        response.Headers.ETag == null ? null : response.Headers.ETag.ToString());
                }
            }
        }
    }
    /// <summary>
    /// Rejects any manifest whose header, file list or pack fails the checks, and returns the
    /// entries keyed by path. Keys ignore case, so "A.txt" and "a.txt" count as duplicates,
    /// matching Windows file names.
    /// </summary>
    Dictionary<string, Entry> Validate(Manifest manifest) {
        if (manifest == null || manifest.schema != 1 || manifest.minimum_launcher > 2 || manifest.minimum_launcher < 1 ||
            !Regex.IsMatch(manifest.asset_id ?? "", "^[A-Za-z0-9_-]{1,12}$") ||
            !Regex.IsMatch(manifest.release_id ?? "", "^[A-Za-z0-9_-]{1,64}$") ||
            manifest.executable != "otclient.exe" || manifest.files == null ||
            manifest.files.Count == 0 || manifest.files.Count > 50000)
            throw new IOException("Manifesto inválido ou launcher desatualizado.");
        var desired = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (Entry e in manifest.files) {
            if (e == null) throw new IOException("Arquivo inválido no manifesto.");
            At(root, e.path);
            // Each file may be at most 2 GiB.
            if (!Regex.IsMatch(e.sha256 ?? "", "^[a-f0-9]{64}$") || e.size < 0 || e.size > 2147483648L ||
                desired.ContainsKey(e.path)) throw new IOException("Arquivo inválido ou duplicado no manifesto.");
            ValidatePath(e.url);
            // Every download URL must sit under the folder of this exact release, compared
            // case-sensitively.
            if (!e.url.StartsWith("releases/" + manifest.release_id + "/", StringComparison.Ordinal))
                throw new IOException("Download fora da versão publicada.");
            desired.Add(e.path, e);
        }
        if (manifest.pack != null) {
            // The pack must be 1 byte to 16 GiB, and its URL must be the fixed release path that
            // embeds the pack's own hash.
            if (!Regex.IsMatch(manifest.pack.sha256 ?? "", "^[a-f0-9]{64}$") ||
                manifest.pack.size < 1 || manifest.pack.size > 17179869184L ||
                manifest.pack.url != "releases/" + manifest.release_id + "/client-" + manifest.pack.sha256 + ".zip")
                throw new IOException("Pacote inválido no manifesto.");
        }
        // Windows cannot contain both a file and a directory at the same path.
        foreach (string path in desired.Keys) {
            // Checks every ancestor of each path. For example, "a/b/c" tests "a/b" and then "a",
            // and fails if either is itself a listed file.
            string parent = path;
            while (parent.Contains("/")) {
                parent = parent.Substring(0, parent.LastIndexOf('/'));
                if (desired.ContainsKey(parent))
                    throw new IOException("Conflito entre arquivo e pasta no manifesto.");
            }
        }
        // These entries must be present or the manifest is refused.
        foreach (string required in new[] { "otclient.exe", "init.lua", "data/things/860/Tibia.dat", "data/things/860/Tibia.spr", "data/things/860/Tibia.otfi" })
            if (!desired.ContainsKey(required)) throw new IOException("Manifesto incompleto: " + required);
        return desired;
    }
    /// <summary>
    /// Streams one entry to the target while hashing it. The URL keeps only the scheme, host and
    /// port of the manifest endpoint, so downloads never leave that server. CreateNew throws if the
    /// target already exists, which is why Sync clears the stage first. A failed download leaves
    /// its partial file there until the next Sync clears the stage.
    /// </summary>
    async Task Download(Entry entry, string target, Action<int> transferred, CancellationToken cancellation) {
        Uri url = new Uri(endpoint.GetLeftPart(UriPartial.Authority) + "/" + entry.url);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead,
            cancellation).ConfigureAwait(false)) {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Falha ao baixar " + entry.path);
            // A declared Content-Length is checked before reading. Without one, only the running
            // count below limits the body.
            if (response.Content.Headers.ContentLength.HasValue &&
                response.Content.Headers.ContentLength.Value != entry.size)
                throw new IOException("Tamanho informado pelo servidor não confere: " + entry.path);
            using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            using (SHA256 sha = SHA256.Create()) {
                byte[] buffer = new byte[65536]; long done = 0; int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) != 0) {
                    done += read;
                    if (done > entry.size) throw new IOException("Arquivo maior que o manifesto: " + entry.path);
                    await output.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    transferred(read);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                string hash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                if (done != entry.size || hash != entry.sha256) throw new IOException("Download incompleto ou SHA-256 diferente: " + entry.path);
                // The file is flushed to disk only after its size and hash match.
                output.Flush(true);
            }
        }
    }
    /// <summary>
    /// Formats with Brazilian separators. For example, Amount(1572864, 10485760) gives "1,5 de 10,0
    /// MB".
    /// </summary>
    static string Amount(long done, long total) {
        return (done / 1048576.0).ToString("N1", Brazil) + " de " + (total / 1048576.0).ToString("N1", Brazil) + " MB";
    }
    /// <summary>
    /// Integer percentage capped at 100, with an empty total counting as complete. For example, 3
    /// of 8 MB gives 37.
    /// </summary>
    static int Percent(long done, long total) { return total == 0 ? 100 : (int)Math.Min(100, 100 * done / total); }
    /// <summary>
    /// Downloads run one after another into the stage. The callback adds each chunk to the shared
    /// running total and reports it along with the file index.
    /// </summary>
    async Task DownloadFiles(List<Entry> entries, CancellationToken cancellation) {
        long total = entries.Sum(e => e.size), done = 0;
        for (int i = 0; i < entries.Count; i++) {
            string progressSuffix = " (" + (i + 1) + "/" + entries.Count + ")";
            Progress("Baixando arquivos: " + Amount(done, total) + progressSuffix, Percent(done, total));
            await Download(entries[i], At(At(work, "stage"), entries[i].path),
                read => { done += read; Progress("Baixando arquivos: " + Amount(done, total) + progressSuffix, Percent(done, total)); }, cancellation).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Downloads the zip to work/pack as a pseudo-entry checked against the pack's size and hash,
    /// then extracts the needed files. It deletes the pack folder and returns the entries the zip
    /// did not supply, which DownloadFiles then fetches singly. The path "pacote do cliente" only
    /// appears in error messages.
    /// </summary>
    async Task<List<Entry>> DownloadPack(Pack pack, List<Entry> needed, CancellationToken cancellation) {
        string archive = At(work, "pack/client.zip");
        long done = 0;
        Progress("Baixando pacote completo: " + Amount(0, pack.size), 0);
        await Download(new Entry { path = "pacote do cliente", url = pack.url, size = pack.size, sha256 = pack.sha256 },
            archive, read => { done += read; Progress("Baixando pacote completo: " + Amount(done, pack.size), Percent(done, pack.size)); }, cancellation).ConfigureAwait(false);
        Phase(3, "Extraindo arquivos");
        var extracted = await Task.Run(() => Extract(archive, needed, cancellation), cancellation).ConfigureAwait(false);
        RemoveWorkDirectory("pack");
        if (extracted.Count > 0) Phase(3, "Atualizando cliente");
        return extracted;
    }
    /// <summary>
    /// Matches zip entry names to manifest paths exactly and case-sensitively. It skips entries
    /// already taken or whose declared length differs. Each extracted file is size- and
    /// hash-checked like a download, and the remaining entries come back in their original order.
    /// </summary>
    List<Entry> Extract(string archive, List<Entry> needed, CancellationToken cancellation) {
        var wanted = needed.ToDictionary(e => e.path, StringComparer.Ordinal);
        var extracted = new HashSet<string>();
        long total = needed.Sum(e => e.size), done = 0;
        var buffer = new byte[65536];
        using (var zip = new ZipArchive(new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read))
            foreach (ZipArchiveEntry item in zip.Entries) {
                cancellation.ThrowIfCancellationRequested();
                Entry entry;
                if (!wanted.TryGetValue(item.FullName, out entry) || extracted.Contains(entry.path) || item.Length != entry.size) continue;
                string target = At(At(work, "stage"), entry.path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                bool valid = false;
                try {
                using (Stream input = item.Open())
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                using (SHA256 sha = SHA256.Create()) {
                    long copied = 0; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                        copied += read;
                        // Stopping here leaves copied above the size, so the file is judged
                        // invalid.
                        if (copied > entry.size) break;
                        output.Write(buffer, 0, read); sha.TransformBlock(buffer, 0, read, null, 0);
                        done += read; Progress("Extraindo arquivos (" + extracted.Count + "/" + needed.Count + ")", Percent(done, total));
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    valid = copied == entry.size && BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() == entry.sha256;
                    if (valid) output.Flush(true);
                }
                } catch (InvalidDataException) { }
                if (!valid) File.Delete(target); else { extracted.Add(entry.path); Progress("Extraindo arquivos (" + extracted.Count + "/" + needed.Count + ")", Percent(done, total)); }
            }
        return needed.Where(e => !extracted.Contains(e.path)).ToList();
    }
    /// <summary>
    /// Returns the recorded release id. It returns null when the record is missing, over 4096 bytes
    /// or unreadable, or when root is missing or empty.
    /// </summary>
    string InstalledRelease() {
        string path = At(work, "installed.json");
        if (!File.Exists(path) || !Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any()) return null;
        try { if (new FileInfo(path).Length > 4096) return null;
            var installed = json.Deserialize<Installed>(File.ReadAllText(path));
            return installed == null ? null : installed.release_id;
        } catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (IOException) { return null; }
    }
    /// <summary>
    /// Moves the client log from root to its parent folder before the scan, so Sync does not treat
    /// it as an unlisted file. If the move fails, the log stays in root and is handled like any
    /// other file missing from the manifest.
    /// </summary>
    public void KeepClientLog() {
        string live = At(root, "lanvebex-redemption.log");
        string backup = Path.Combine(Path.GetDirectoryName(root), "lanvebex-redemption.log");
        if (!File.Exists(live)) return;
        CheckParents(backup);
        try {
            if (File.Exists(backup)) File.Delete(backup);
            File.Move(live, backup);
        } catch (IOException) {            // A browser or an old client may keep the log open.
        } catch (UnauthorizedAccessException) { }
    }
    public async Task<SyncResult> Sync(CancellationToken cancellation) {
        // Clearing first means a failed Sync leaves IsCurrent returning false.
        verified = null;
        verifiedManifest = verifiedTag = null;
        Recover(); KeepClientLog(); Phase(2, "Verificando cliente");
        Progress("Consultando atualizações", 0);
        ManifestReply fetched = await FetchManifest(null, cancellation).ConfigureAwait(false);
        Manifest manifest = json.Deserialize<Manifest>(fetched.Item1);
        Dictionary<string, Entry> desired = Validate(manifest);
        var needed = new List<Entry>(); int scanned = 0;
        foreach (Entry entry in manifest.files) {
            cancellation.ThrowIfCancellationRequested();
            string live = At(root, entry.path);
            Progress("Conferindo " + entry.path, ++scanned * 100 / manifest.files.Count);
            // The cheap size test comes first, so a file is hashed only when its length already
            // matches.
            bool current = File.Exists(live) && new FileInfo(live).Length == entry.size &&
                await Task.Run(() => Hash(live), cancellation).ConfigureAwait(false) == entry.sha256;
            if (!current) needed.Add(entry);
        }
        // Turns each full path into a slash-separated relative path and keeps those the manifest
        // does not list, compared without regard to case.
        List<string> unexpected = LocalFiles(root).Select(p => p.Substring(root.Length + 1).Replace('\\', '/')).Where(p => !desired.ContainsKey(p)).ToList();
        // Clears leftovers of an earlier attempt, since Download refuses to overwrite a staged
        // file.
        RemoveWorkDirectory("stage"); RemoveWorkDirectory("backup"); RemoveWorkDirectory("pack");
        Directory.CreateDirectory(At(work, "stage")); Directory.CreateDirectory(At(work, "backup"));
        long required = needed.Sum(e => e.size);
        // The pack is used only when the install is new or on another release, and when it costs
        // less than the weighted single downloads.
        bool packed = manifest.pack != null && needed.Count > 0 && InstalledRelease() != manifest.release_id &&
            manifest.pack.size < required + needed.Count * RequestCost;
        // The space needed is the size of the needed files, plus the pack if used, plus a 16 MiB
        // margin.
        long requiredWithPack = required + (packed ? manifest.pack.size : 0) + 16L * 1024 * 1024;
        if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < requiredWithPack)
            throw new IOException("Espaço em disco insuficiente.");
        Phase(3, needed.Count > 0 ? "Atualizando cliente" : "Confirmando integridade");
        List<Entry> rescued = packed ? await DownloadPack(manifest.pack, needed, cancellation).ConfigureAwait(false) : needed;
        await DownloadFiles(rescued, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();

        // Removals always have an original to back up. Replacements record whether a live file
        // existed, which Recover uses to decide what to delete.
        var changes = unexpected.Select(path => new Change { path = path, had_original = true, remove = true }).ToList();
        changes.AddRange(needed.Select(e => new Change { path = e.path, had_original = File.Exists(At(root, e.path)), remove = false }));
        Dictionary<string, FileStamp> confirmed;
        if (changes.Count > 0) {
            // The journal is written before any live file moves, so a crash at any later point can
            // be rolled back by Recover.
            WriteJson(At(work, "journal.json"), new Journal { files = changes });
            try {
                Progress("Instalando arquivos verificados", 100);
                LetGo();
                foreach (Change c in changes) {
                    string live = At(root, c.path), backup = At(At(work, "backup"), c.path);
                    // Every original, whether removed or replaced, moves to the same relative path
                    // under backup.
                    if (c.had_original) { Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Move(live, backup); }
                }
                RemoveEmptyDirectories(root);
                foreach (Change c in changes.Where(c => !c.remove)) {
                    string live = At(root, c.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(live));
                    File.Move(At(At(work, "stage"), c.path), live);
                }
                // Confirmation runs while the journal still exists, so a mismatch here triggers
                // the rollback in the catch below.
                confirmed = await Confirm(desired, cancellation).ConfigureAwait(false);
                File.Delete(At(work, "journal.json"));
            } catch { Recover(); throw; }
        } else confirmed = await Confirm(desired, cancellation).ConfigureAwait(false);
        RemoveWorkDirectory("stage"); RemoveWorkDirectory("backup"); RemoveEmptyDirectories(root);
        // installed.json is rewritten only when the recorded release differs.
        if (InstalledRelease() != manifest.release_id)
            WriteJson(At(work, "installed.json"), new Installed { release_id = manifest.release_id });
        verified = confirmed;
        verifiedManifest = fetched.Item1; verifiedTag = fetched.Item2;
        return new SyncResult { release_id = manifest.release_id, asset_id = manifest.asset_id,
            downloaded = needed.Count, removed = unexpected.Count, packed = packed };
    }
    /// <summary>
    /// Rehashes every listed file and records its length and write time under its full path. All
    /// listed files exist by then, so an equal file count proves no extra files are present.
    /// </summary>
    async Task<Dictionary<string, FileStamp>> Confirm(Dictionary<string, Entry> desired, CancellationToken cancellation) {
        Phase(3, "Confirmando integridade");
        var verified = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
        int checkedFiles = 0;
        foreach (Entry entry in desired.Values) {
            cancellation.ThrowIfCancellationRequested();
            string live = At(root, entry.path);
            Progress("Confirmando integridade (" + (++checkedFiles) + "/" + desired.Count + ")", checkedFiles * 100 / desired.Count);
            var fi = new FileInfo(live);
            if (!fi.Exists || fi.Length != entry.size || await Task.Run(() => Hash(live), cancellation).ConfigureAwait(false) != entry.sha256)
                throw new IOException("Integridade final não confere: " + entry.path);
            verified.Add(live, Tuple.Create(fi.Length, fi.LastWriteTimeUtc));
        }
        if (LocalFiles(root).Count != desired.Count) throw new IOException("A instalação contém arquivos não publicados.");
        return verified;
    }
    /// <summary>
    /// Compares the server's release with the recorded one without hashing local files. The linked
    /// token adds a 30-second limit to the caller's cancellation.
    /// </summary>
    public async Task<PeekResult> Peek(CancellationToken cancellation) {
        string release = InstalledRelease();
        if (release == null) throw new IOException("Não há instalação registrada.");
        CheckParents(root);
        using (var query = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
            query.CancelAfter(TimeSpan.FromSeconds(30));
            var fetched = await FetchManifest(null, query.Token).ConfigureAwait(false);
            var manifest = json.Deserialize<Manifest>(fetched.Item1);
            Validate(manifest);
            return new PeekResult { Current = manifest.release_id == release,
                ReleaseId = manifest.release_id, AssetId = manifest.asset_id };
        }
    }
    /// <summary>
    /// The newest write time among the verified files, or null before a successful Sync.
    /// </summary>
    public DateTime? Updated { get {
        return verified != null && verified.Count != 0 ? verified.Values.Max(stamp => stamp.Item2) : (DateTime?)null;
    } }
    /// <summary>
    /// First sends a conditional request with the stored ETag. A 304 reply gives a null body, and a
    /// 200 reply with identical text also counts as unchanged. It then walks root comparing sizes
    /// and write times without hashing. The seen count must equal the stored count, which catches
    /// deleted files.
    /// </summary>
    public async Task<bool> IsCurrent(CancellationToken cancellation) {
        if (verified == null) return false;
        using (var query = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
            query.CancelAfter(TimeSpan.FromSeconds(30));
            var fetched = await FetchManifest(verifiedTag, query.Token).ConfigureAwait(false);
            if (fetched.Item1 != null && fetched.Item1 != verifiedManifest) return false;
        }
        return await Task.Run(() => { CheckParents(root); int seen = 0;
            return Unchanged(new DirectoryInfo(root), ref seen) && seen == verified.Count; }, cancellation).ConfigureAwait(false);
    }
    /// <summary>
    /// Fails on any link, any file missing from the stamps, or any change in length or write time.
    /// Refresh reloads the file's attributes before they are compared.
    /// </summary>
    bool Unchanged(DirectoryInfo directory, ref int seen) {
        foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos()) {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            var file = entry as FileInfo;
            if (file == null) { if (!Unchanged((DirectoryInfo)entry, ref seen)) return false; continue; }
            file.Refresh(); FileStamp stamp;
            if (!verified.TryGetValue(file.FullName, out stamp) || file.Length != stamp.Item1 || file.LastWriteTimeUtc != stamp.Item2) return false;
            seen++;
        }
        return true;
    }
    /// <summary>
    /// Disposing the lock stream releases the lock for the next instance.
    /// </summary>
    public void Dispose() { http.Dispose(); if (updateLock != null) updateLock.Dispose(); }
}
}
