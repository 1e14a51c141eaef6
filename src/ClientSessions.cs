using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldaRia {
 // The game is started by handing its executable the ticket and the character through its
 // environment, so neither appears on a command line.
 internal static class ClientSessions {
  public const string PendingText = "Há uma atualização pendente. Feche os jogos abertos para atualizar.";
  private const string ProcessName = "otclient";
  static string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Client");
  public static string Root { get { return root; } set { root = value; } }
  public static bool UpdatePending { get; set; }

  public static int Start(string ticket, string character, string world, string host, int port, string assetToken) {
   // Every value is checked before any folder or process is touched. The port must lie in 1–65535.
   if (!ValidTicket(ticket) || port < 1 || port > 65535 || !ValidCharacter(character) || !ValidWorld(world) || !ValidHost(host) || !ValidAsset(assetToken))
    throw new ArgumentException("Dados inválidos para abrir o jogo.");
   // The folders on the way to the game executable are checked before it is started.
   try { Synchronizer.CheckParents(Path.Combine(root, "otclient.exe")); }
   catch (IOException) { throw new ArgumentException("Pasta do jogo inválida."); }
   var psi = new ProcessStartInfo(Path.Combine(root, "otclient.exe")) {
    WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true };
   // A variable a test harness put here must not survive into a player's game.
   var env = psi.EnvironmentVariables;
   // The keys are copied first, because a collection cannot be changed while it is enumerated.
   // Prefixes are matched without regard to case.
   foreach (var name in env.Keys.Cast<string>().ToList()) if (name.StartsWith("LANVEBEX_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("PO_TEST_", StringComparison.OrdinalIgnoreCase)) env.Remove(name);
   env["LANVEBEX_TICKET"] = ticket;
   env["LANVEBEX_CHARACTER"] = character;
   env["LANVEBEX_WORLD"] = world;
   env["LANVEBEX_GAME_HOST"] = host;
   env["LANVEBEX_GAME_PORT"] = port.ToString(CultureInfo.InvariantCulture);
   env["LANVEBEX_ASSET_TOKEN"] = assetToken;
   // Only the id is kept. Disposing the Process object leaves the game running.
   using (var p = Process.Start(psi)) return p.Id;
  }

  // A host that is not a hostname is refused.
  static readonly Regex HostPattern = new Regex(@"\A[A-Za-z0-9.-]{1,253}\z");
  /// <summary>
  /// Letters, digits, dots and hyphens, 1 to 253 characters.
  /// </summary>
  public static bool ValidHost(string text) { return text != null && HostPattern.IsMatch(text); }
  // The world is handed across as an environment variable, so the value must be short and
  // limited to letters, digits, spaces, underscores and hyphens.
  static readonly Regex WorldPattern = new Regex(@"\A[A-Za-z0-9 _-]{1,32}\z");
  public static bool ValidWorld(string text) { return text != null && WorldPattern.IsMatch(text); }
  static readonly Regex AssetPattern = new Regex(@"\A[A-Za-z0-9_-]{1,12}\z");
  /// <summary>
  /// Letters, digits, underscores and hyphens, 1 to 12 characters.
  /// </summary>
  public static bool ValidAsset(string text) { return text != null && AssetPattern.IsMatch(text); }

  // Names with a doubled, leading or trailing space, control characters, broken surrogate
  // pairs or more than twenty characters are refused.
  public static bool ValidCharacter(string text) {
   // Length counts UTF-16 units, so a character outside the BMP uses two of the twenty.
   if (text == null || text.Length < 1 || text.Length > 20 || text[0] == ' ' || text[text.Length - 1] == ' ' || text.Contains("  ")) return false;
   for (int n = 0; n < text.Length; n++) {
    char c = text[n];
    // Line and paragraph separators are refused besides control characters.
    if (char.IsControl(c) || c == '\u2028' || c == '\u2029') return false;
    // A valid pair skips its low half. A lone low surrogate falls to the next branch.
    if (char.IsHighSurrogate(c)) { if (n + 1 >= text.Length || !char.IsLowSurrogate(text[n + 1])) return false; n++; }
    else if (char.IsLowSurrogate(c)) return false;
   }
   return true;
  }

  // A ticket is exactly 32 lowercase hex digits.
  public static bool ValidTicket(string ticket) {
   if (ticket == null || ticket.Length != 32) return false;
   // Uppercase hex digits are refused.
   foreach (var c in ticket) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
   return true;
  }

  public static bool DefaultScan(string clientRoot) {
   return Scan(clientRoot);
  }

  // If the scan fails, assume a game is open, so nothing is replaced under it, and record why.
  public static bool GamesOpen(string clientRoot) {
   try { return Scanner(clientRoot); }
   catch (Exception ex) { Log("A varredura de processos falhou: " + ex.GetType().Name); return true; }
  }

  public static void Log(string text) {
   try {
    // The log sits in the folder that contains the client folder. Any failure to write it is
    // swallowed.
    var p = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(root)), "launcher.log");
    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
   } catch (Exception) { /* diagnostics must never break a play */ }
  }

  // Replaceable, so the interlock can be driven without a game running.
  public static Func<string, bool> Scanner = Scan;
  public static bool AnyRunning(string clientRoot) { return Scanner(clientRoot); }
  static bool Scan(string clientRoot) {
   // The trailing separator keeps a sibling such as "Client2" from matching "Client".
   var dir = Path.GetFullPath(clientRoot).TrimEnd('\\', '/') + "\\";
   foreach (var p in Process.GetProcessesByName(ProcessName)) using (p) {
    var path = PathOf(p.Id);
    // A process whose image path cannot be read is skipped rather than counted.
    if (path == null || !path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
    // OTClient.exe is the same game as otclient.exe; a file that merely begins with this
    // profile's path is not.
    if (!string.Equals(Path.GetFileName(path), "otclient.exe", StringComparison.OrdinalIgnoreCase)) continue;
    return true;
   }
   return false;
  }

  /// <summary>
  /// UpdatePending is cleared only when no game is found, and a failed scan counts as a game found.
  /// </summary>
  public static bool ShouldWait(string clientRoot) { var open = GamesOpen(clientRoot); if (!open) UpdatePending = false; return open; }

  // A read-only look writes nothing, so a pending update can be found while a game still has
  // the files it would replace.
  public static async System.Threading.Tasks.Task<PeekResult> Look(string manifestUrl, bool test, System.Threading.CancellationToken cancellation) {
   using (var updater = Synchronizer.ReadOnly(root, manifestUrl, test)) {
    var result = await updater.Peek(cancellation).ConfigureAwait(false);
    // Any result that is not current marks an update pending.
    UpdatePending = !result.Current;
    return result;
   }
  }

  // The image path of a running process, read through QueryFullProcessImageName.
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern IntPtr OpenProcess(int access, bool inherit, int id);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool QueryFullProcessImageName(IntPtr handle, int flags, StringBuilder name, ref int size);

  static string PathOf(int id) {
   // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, the least access QueryFullProcessImageName
   // needs.
   var h = OpenProcess(0x1000, false, id);
   if (h == IntPtr.Zero) return null;
   try {
    // n passes the buffer size in characters and returns the length written.
    var sb = new StringBuilder(2048); var n = sb.Capacity;
    return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null;
   } finally { CloseHandle(h); }
  }
 }
}
