/*
 * Holds the launcher's settings, patching and game start. Preferences, the install folder and
 * remembered passwords live in one per-user folder, and passwords are encrypted with DPAPI.
 * SyncClient reads a JSON manifest and decides file by file whether to skip or download. Download
 * writes to a side file, checks its size and SHA-256, and only then replaces the target. RunGame
 * creates the compatibility window on first use, validates the arguments and starts the game from
 * GameRoot. GameRoot and TransferProgress are shared statics: set them before patching or starting
 * the game.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Security;
using System.Diagnostics;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Threading.Tasks;

/// <summary>
/// Received and Total are in bytes, and Total is 0 when no size is known; Percent is an integer
/// from 0 to 100 as Download computes it.
/// </summary>
internal sealed class TransferStatus { public long Received; public long Total; public double BytesPerSecond; public int Percent; }

public sealed class AccountProfile
{
    public string User { get; set; }
    public string EncryptedPassword { get; set; }
}

public sealed class LauncherPreferences
{
    public bool Fullscreen { get; set; }
    public bool Notifications { get; set; }
    public bool AutoLaunch { get; set; }
    public bool RememberPosition { get; set; }
    public bool HasPosition { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public List<AccountProfile> Profiles { get; set; }
    /// <summary>
    /// Notifications and RememberPosition default to true, and Profiles starts empty rather than
    /// null; the serializer builds objects through this constructor, so keys missing from the file
    /// keep these defaults.
    /// </summary>
    public LauncherPreferences() { Notifications = RememberPosition = true; Profiles = new List<AccountProfile>(); }
}

public sealed class LauncherServerInfo
{
    public bool server_online { get; set; }
    public bool maintenance { get; set; }
    public string maintenance_until { get; set; }
    public string message { get; set; }
    public string events { get; set; }
}

internal sealed class MobileRelease
{
    public string version { get; set; }
    public string sha256 { get; set; }
    public long bytes { get; set; }
}

internal static class LauncherExtras
{
    internal static string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasserieLauncher", "preferences.json");
    /// <summary>
    /// DPAPI with CurrentUser scope, so only the same Windows user can decrypt; Base64 makes the
    /// bytes storable in JSON. Unprotect returns "" for null or empty input and does not catch
    /// decoding or decryption errors.
    /// </summary>
    internal static string Protect(string value) { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)); }
    internal static string Unprotect(string value) { return string.IsNullOrEmpty(value) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
    internal static LauncherPreferences Load()
    {
        // Null profiles and user names outside 1 to 20 letters, digits or underscores are dropped,
        // and at most 20 are kept. A file holding JSON null, or an error of the caught kinds,
        // yields defaults.
        try { if (File.Exists(SettingsPath)) { var p = new JavaScriptSerializer().Deserialize<LauncherPreferences>(File.ReadAllText(SettingsPath, Encoding.UTF8)); if (p != null) { p.Profiles = (p.Profiles ?? new List<AccountProfile>()).Where(x => x != null && Regex.IsMatch(x.User ?? "", "^[A-Za-z0-9_]{1,20}$")).Take(20).ToList(); return p; } } } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
        return new LauncherPreferences();
    }
    internal static void Save(LauncherPreferences value)
    {
        // Writes a side file first, then replaces the real one, so an interrupted write leaves the
        // previous preferences intact.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        var next = SettingsPath + ".next";
        File.WriteAllText(next, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
        if (File.Exists(SettingsPath)) File.Replace(next, SettingsPath, null); else File.Move(next, SettingsPath);
    }
    internal static string TransferText(TransferStatus p)
    {
        // Example: 1 MiB of 2 MiB received at 1 MiB/s gives "1.0 MB / 2.0 MB", 1.0 MB/s and 1
        // second remaining. Below 60 seconds the estimate shows seconds rounded up; otherwise it
        // shows minutes rounded up, so 90 seconds becomes 2 minutes. No estimate appears at zero
        // speed or when Total is below Received, as when Total is 0.
        double bytesPerSecond = Math.Max(0, p.BytesPerSecond); string sizes = (p.Received / 1048576.0).ToString("0.0") + " MB" + (p.Total > 0 ? " / " + (p.Total / 1048576.0).ToString("0.0") + " MB" : ""); string eta = ""; if (bytesPerSecond > 0 && p.Total >= p.Received) { double remaining = (p.Total - p.Received) / bytesPerSecond; eta = " · 남은 시간 약 " + (remaining < 60 ? Math.Ceiling(remaining) + "초" : Math.Ceiling(remaining / 60) + "분"); }
        return "현재 파일 " + sizes + " · " + (bytesPerSecond / 1048576.0).ToString("0.0") + " MB/s" + eta;
    }
    /// <summary>
    /// Throws on the first failure. The checks are that encryption hides and restores the password,
    /// that a serialized profile leaks no plaintext, the transfer estimate, and how .ini files are
    /// classified.
    /// </summary>
    internal static void SelfTest()
    {
        string expected = "ProfilePassword!"; string encrypted = Protect(expected);
        if (encrypted.Contains(expected) || Unprotect(encrypted) != expected) throw new Exception("Profile encryption failed.");
        var prefs = new LauncherPreferences(); prefs.Profiles.Add(new AccountProfile { User = "test_profile", EncryptedPassword = encrypted });
        string json = new JavaScriptSerializer().Serialize(prefs); if (json.Contains(expected) || new JavaScriptSerializer().Deserialize<LauncherPreferences>(json).Profiles.Count != 1) throw new Exception("Profile serialization failed.");
        if (!TransferText(new TransferStatus { Received = 1048576, Total = 2097152, BytesPerSecond = 1048576 }).Contains("1초")) throw new Exception("Transfer estimate failed.");
        if (!IntegratedLauncher.IsPersonalSetting("Data/ui_layout.ini") || !IntegratedLauncher.IsPersonalSetting("Config/options.ini") || IntegratedLauncher.IsPersonalSetting("Data/script/item.sct")) throw new Exception("Personal settings preservation failed.");
    }
}

/// <summary>
/// Property names are lowercase to match the manifest's JSON keys.
/// </summary>
internal sealed class ClientManifest { public string version { get; set; } public List<ClientFile> files { get; set; } }
internal sealed class ClientFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }

internal static class IntegratedLauncher
{
    internal const string Portal = "https://game-portal.example";
    /// <summary>
    /// A client version as the manifest gives it and the game takes it, such as 1.00001.
    /// </summary>
    private const string ClientVersion = @"^[0-9]+\.[0-9]{5}$";
    private static readonly RequestCachePolicy NoCache = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
    /// <summary>
    /// GameRoot starts as the launcher's own folder until SelectGameFolder or the caller sets it.
    /// </summary>
    internal static string Root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    internal static string GameRoot = Root;
    /// <summary>
    /// Download reads this once when it starts, so it must be set before patching for byte progress
    /// to be reported.
    /// </summary>
    internal static IProgress<TransferStatus> TransferProgress;
    /// <summary>
    /// Made on the first game start and kept for as long as the launcher runs.
    /// </summary>
    private static CompatibilityWindow compatibility;
    internal static string InstallSettings { get { return Path.Combine(Path.GetDirectoryName(LauncherExtras.SettingsPath), "install-folder.txt"); } }
    /// <summary>
    /// Only checks that the game executable exists, not its version or other files.
    /// </summary>
    internal static bool NeedsClient(string root) { return !File.Exists(Path.Combine(root, "Mixmaster.exe")); }
    internal static void SelectGameFolder(string path)
    {
        // GameRoot changes only after the path is saved, so a failed write leaves the current
        // folder in use.
        string full = Path.GetFullPath(path); Directory.CreateDirectory(full);
        Directory.CreateDirectory(Path.GetDirectoryName(InstallSettings)); File.WriteAllText(InstallSettings, full, new UTF8Encoding(false)); GameRoot = full;
    }
    /// <summary>
    /// Saved files live beside preferences.json. One still under the launcher's former name in the
    /// launcher folder is moved there once, so the saved ID or password is kept.
    /// </summary>
    internal static string SavedSetting(string name, string legacyName)
    {
        string folder = Path.GetDirectoryName(LauncherExtras.SettingsPath), path = Path.Combine(folder, name), legacy = Path.Combine(Root, legacyName);
        Directory.CreateDirectory(folder);
        // The move happens only when no file exists at the new path, so an existing file there
        // wins and the old one stays untouched.
        if (!File.Exists(path) && File.Exists(legacy)) File.Move(legacy, path);
        return path;
    }
    /// <summary>
    /// Only a password the password box can hold (1 to 32 characters) is kept, DPAPI-protected as
    /// LoginForm reads it back; otherwise the saved file is removed.
    /// </summary>
    internal static void StoreRememberedPassword(string path, string password, bool remember)
    {
        // The password is read only when remember is true; a 33-character password removes any
        // saved file rather than keeping the old one.
        if (remember && password.Length > 0 && password.Length <= 32) File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        else if (File.Exists(path)) File.Delete(path);
    }
    internal static string BundledPatchNotes() { using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Brasserie.PatchNotes"), Encoding.UTF8)) return NormalizePatchNotes(reader.ReadToEnd()); }
    /// <summary>
    /// Line ends become CRLF for the multiline TextBox. Empty, oversized or binary text is refused,
    /// so the notes already shown stay.
    /// </summary>
    internal static string NormalizePatchNotes(string text)
    {
        // Tab, CR and LF are the only control characters allowed. The text is limited to 65536
        // characters.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 65536 || text.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) throw new InvalidDataException("패치 내역 형식이 올바르지 않습니다.");
        // The BOM is stripped before trimming. \r\n comes first in the pattern so a CRLF is not
        // turned into two line ends; "a\rb\n" becomes "a\r\nb".
        return Regex.Replace(text.TrimStart('\uFEFF').Trim(), @"\r\n|\r|\n", "\r\n");
    }
    internal static async Task<string> DownloadPatchNotes(string url)
    {
        // A null url falls back to the portal's default notes file.
        return NormalizePatchNotes(await DownloadText(new Uri(url ?? Portal + "/launcher/patch-notes.txt")));
    }
    /// <summary>
    /// UTF-8 text fetched past any cache, so a changed file on the server is seen at once.
    /// </summary>
    internal static async Task<string> DownloadText(Uri source) { using (NetworkClient client = new NetworkClient()) { client.Encoding = Encoding.UTF8; client.CachePolicy = NoCache; return await client.DownloadStringTaskAsync(source); } }
    internal static Task<string> PrepareClient(IProgress<string> status, string manifestUrl, string root) { return SyncClient(status, manifestUrl, root, false); }
    /// <summary>
    /// Patching uses the given root and checks sizes only; repair works on GameRoot and also hashes
    /// every file.
    /// </summary>
    internal static Task<string> RepairClient(IProgress<string> status, string manifestUrl) { return SyncClient(status, manifestUrl, null, true); }
    /// <summary>
    /// Patching fetches files that are missing or whose size changed; repair also hashes every
    /// file. A personal setting is fetched only when it is missing. Returns the manifest's version.
    /// </summary>
    private static async Task<string> SyncClient(IProgress<string> status, string manifestUrl, string root, bool repair)
    {
        // Adding a trailing separator keeps the StartsWith check below from accepting a sibling
        // folder: for root C:\Game\, the target C:\Game2\x fails, but it would pass against
        // C:\Game.
        Uri manifestUri = new Uri(manifestUrl ?? Portal + "/launcher/manifest.json"); root = Path.GetFullPath(root ?? GameRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        ClientManifest manifest = new JavaScriptSerializer().Deserialize<ClientManifest>(await DownloadText(manifestUri));
        // An empty file list passes and only the version is returned.
        if (manifest == null || manifest.files == null || !Regex.IsMatch(manifest.version ?? "", ClientVersion)) throw new InvalidDataException("패치 정보를 확인하지 못했습니다.");
        for (int i = 0; i < manifest.files.Count; i++)
        {
            ClientFile file = manifest.files[i];
            status.Report((repair ? "파일 확인 " : "클라이언트 확인 ") + (i + 1) + " / " + manifest.files.Count);
            string target = Path.GetFullPath(Path.Combine(root, (file.path ?? "").Replace('/', Path.DirectorySeparatorChar)));
            // A path that would leave the game folder, or a malformed hash, stops the patch before
            // anything is written.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(file.sha256 ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("패치 정보가 올바르지 않습니다: " + file.path);
            // A file is skipped in three cases: it is a personal setting that already exists; or,
            // when patching, its size matches; or, when repairing, both size and hash match.
            // Hashing runs on the thread pool, and its lowercase hex matches the manifest's
            // format.
            if (File.Exists(target) && (IsPersonalSetting(file.path) || (new FileInfo(target).Length == file.size && (!repair || await Task.Run(() => Hash(target)) == file.sha256)))) continue;
            // Resolved against the manifest URL, so a manifest at /launcher/manifest.json gives
            // files under /launcher/client/.
            await Download(new Uri(manifestUri, "client/" + file.path), target, file.size, file.sha256);
        }
        // Progress posts its reports, so the last one is let through before the caller's own status.
        await Task.Yield();
        return manifest.version;
    }
    /// <summary>
    /// Downloads beside the target and replaces it only when the size and SHA-256 match, so a cut
    /// or corrupted transfer never replaces a good file.
    /// </summary>
    internal static async Task Download(Uri source, string target, long size, string sha256)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // The stopwatch starts before the request, so the reported speed is the average since the
        // start, not the current rate.
        string next = target + ".download"; IProgress<TransferStatus> progress = TransferProgress; Stopwatch watch = Stopwatch.StartNew();
        try
        {
            using (NetworkClient client = new NetworkClient())
            {
                // When the server sends no length, the manifest size is used as the total; 512 KiB
                // of a 1 MiB file reports 50.
                if (progress != null) client.DownloadProgressChanged += (sender, e) => { long total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : size; progress.Report(new TransferStatus { Received = e.BytesReceived, Total = total, BytesPerSecond = e.BytesReceived / Math.Max(0.001, watch.Elapsed.TotalSeconds), Percent = total > 0 ? (int)(e.BytesReceived * 100 / total) : 0 }); };
                await client.DownloadFileTaskAsync(source, next);
            }
            // Checked after the client is disposed. The size is compared first, so a file of the
            // wrong length is never hashed.
            if (new FileInfo(next).Length != size || Hash(next) != sha256) throw new InvalidDataException("받은 파일이 손상되었습니다: " + Path.GetFileName(target));
            if (File.Exists(target)) File.Replace(next, target, null); else File.Move(next, target);
        }
        finally { if (File.Exists(next)) File.Delete(next); }
    }
    /// <summary>
    /// Gives 64 lowercase hex characters without separators, the form the manifest uses.
    /// </summary>
    internal static string Hash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Option files (*.ini), such as the UI layout and game options, belong to the player and are
    /// never overwritten once present.
    /// </summary>
    internal static bool IsPersonalSetting(string relative) { return string.Equals(Path.GetExtension(relative ?? ""), ".ini", StringComparison.OrdinalIgnoreCase); }
    internal static int RunningGameCount()
    {
        int count = 0;
        // Counts processes under all three executable names; each Process object is disposed once
        // counted.
        foreach (string name in new[] { "Mixmaster", "Mixmaster1024", "Mixmaster1633" }) foreach (Process process in Process.GetProcessesByName(name)) using (process) count++;
        return count;
    }
    /// <summary>
    /// Launching is allowed with zero or one game running, so at most two run at once.
    /// </summary>
    internal static void CheckGameLimit(int count) { if (count >= 2) throw new InvalidOperationException("게임은 한 PC에서 최대 2개까지 실행할 수 있습니다. 실행 중인 게임을 닫은 뒤 다시 시도해 주세요."); }
    /// <summary>
    /// The password is passed in quotes, so a quote, a backslash or a control character in it is
    /// refused rather than allowed to change the command line.
    /// </summary>
    internal static string BuildArguments(string version, string id, string password)
    {
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("아이디를 입력해 주세요.");
        if (!Regex.IsMatch(id, "^[A-Za-z0-9_]{1,20}$")) throw new ArgumentException("아이디는 영문, 숫자, 밑줄로 20자까지 입력해 주세요.");
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("비밀번호를 입력해 주세요.");
        if (password.Length > 32 || password.Any(c => c == '"' || c == '\\' || char.IsControl(c))) throw new ArgumentException("비밀번호에 사용할 수 없는 문자가 있습니다.");
        // The version is checked last, so the player's own input errors are reported first.
        if (!Regex.IsMatch(version ?? "", ClientVersion)) throw new InvalidDataException("클라이언트 버전을 확인하지 못했습니다. 패치 확인을 눌러 주세요.");
        // Example: version 1.00001, ID abc and password pw give 1.00001 abc "pw".
        return version + " " + id + " \"" + password + "\"";
    }
    internal static async Task<bool> Authenticate(string id, string password)
    {
        using (NetworkClient client = new NetworkClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            byte[] raw = await client.UploadDataTaskAsync(new Uri(Portal + "/launcher/login.php"), "POST", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { id = id, password = password })));
            var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw));
            // The result is true only when "ok" is the JSON boolean true; a string "true" or a
            // number 1 gives false.
            return result != null && result.ContainsKey("ok") && true.Equals(result["ok"]);
        }
    }
    internal static Process RunGame(string screenMode, string version, string id, string password)
    {
        // If the constructor throws, the field stays null and the next start tries again; the game
        // is not started.
        if (compatibility == null) compatibility = new CompatibilityWindow();
        // The screen mode is appended after the validated arguments. The working directory is the
        // game folder. Returns the started process.
        return Process.Start(new ProcessStartInfo(Path.Combine(GameRoot, "Mixmaster.exe"), BuildArguments(version, id, password) + " " + screenMode) { WorkingDirectory = GameRoot, UseShellExecute = false });
    }
}
