/*
 * Signs a host account in to a remote service, stores the returned ticket encrypted for the
 * current Windows user, installs a verified companion package into a versioned folder and launches
 * its helper hidden. Start runs the steps in order: Authorize, then Install, then
 * StopOutdatedHelpers, then the launch. LoadDeviceTicket reads the same TicketPath that Authorize
 * writes. Install and CanReplaceHelperPath share two conventions: the folder name made of version
 * plus 12 hex characters, and the package.sha256 marker. StopOutdatedHelpers relies on these to
 * tell managed copies from others.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

internal static class MobileLauncherSupport
{
    /// <summary>
    /// Per-user file under local application data. It is not readonly, so reassigning it changes
    /// the file that both Authorize and LoadDeviceTicket use.
    /// </summary>
    internal static string TicketPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrasserieLauncher", "mobile-host-ticket.bin");

    /// <summary>
    /// Returns the 64-character lowercase hex SHA-256 of the UTF-8 id, so the saved ticket file
    /// holds a fixed-length fingerprint instead of the id.
    /// </summary>
    internal static string Profile(string id)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Posts the credentials with role host and pid, requires a ticket key in the JSON reply, saves
    /// ticket, pid and profile DPAPI-encrypted for the current user, and returns the ticket. A
    /// missing ticket throws IOException; network and parse errors propagate.
    /// </summary>
    internal static async Task<string> Authorize(string id, string password, int pid)
    {
        using (NetworkClient client = new NetworkClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            // This byte array holds the password in clear; the outer finally zeroes it after the
            // upload, whether it succeeds or fails.
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { id = id, password = password, role = "host", pid = pid }));
            try
            {
                byte[] raw = await client.UploadDataTaskAsync(new Uri("https://mobile-service.example/mobile/account.php"), "POST", body);
                var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw));
                if (!result.ContainsKey("ticket")) throw new IOException("모바일 계정 인증을 완료하지 못했습니다.");
                // The cast throws InvalidCastException if the value is not a string.
                string ticket = (string)result["ticket"];
                byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { ticket = ticket, pid = pid, profile = Profile(id) }));
                try
                {
                    // Writing to a side file and then swapping it in with Replace or Move means an
                    // interrupted write leaves the previous ticket file whole.
                    Directory.CreateDirectory(Path.GetDirectoryName(TicketPath));
                    string next = TicketPath + ".next";
                    File.WriteAllBytes(next, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
                    if (File.Exists(TicketPath)) File.Replace(next, TicketPath, null);
                    else File.Move(next, TicketPath);
                }
                finally { Array.Clear(plain, 0, plain.Length); }
                return ticket;
            }
            finally { Array.Clear(body, 0, body.Length); }
        }
    }

    /// <summary>
    /// Decrypts the saved file and returns its whole JSON text. Returns null if the file is absent,
    /// or if the ticket is near expiry and allowExpired is false. Bad encryption, missing keys or a
    /// malformed ticket throw.
    /// </summary>
    internal static string LoadDeviceTicket(bool allowExpired = false)
    {
        if (!File.Exists(TicketPath)) return null;
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(TicketPath), null, DataProtectionScope.CurrentUser);
        try
        {
            string json = Encoding.UTF8.GetString(plain);
            var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            string ticket = (string)saved["ticket"];
            // Takes the text before the first dot and maps the URL-safe base64 characters back to
            // the standard alphabet.
            string payloadText = ticket.Split('.')[0].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: length 10 gives (10+3)/4*4 = 12, adding two '='; length
            // 12 stays 12.
            payloadText = payloadText.PadRight((payloadText.Length + 3) / 4 * 4, '=');
            var payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payloadText)));
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // exp is compared as Unix seconds with a 15-second margin, so a ticket expiring 10
            // seconds from now already counts as expired.
            if (!allowExpired && Convert.ToDouble(payload["exp"]) <= now + 15) return null;
            return json;
        }
        finally { Array.Clear(plain, 0, plain.Length); }
    }

    /// <summary>
    /// Returns the helper path. It reuses a matching install, or else downloads, verifies, stages
    /// and moves a new one into place. The temporary zip is deleted on every exit from the try.
    /// </summary>
    internal static async Task<string> Install()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasserieMobile");
        MobileRelease release;
        using (NetworkClient client = new NetworkClient())
        {
            client.Encoding = Encoding.UTF8;
            // The ticks value makes each request URL unique, which defeats cached copies of the
            // metadata.
            release = new JavaScriptSerializer().Deserialize<MobileRelease>(await client.DownloadStringTaskAsync("https://mobile-service.example/mobile/release.json?t=" + DateTime.UtcNow.Ticks));
        }
        // Version must be 1 to 20 digits or dots, the hash 64 lowercase hex, and the size from 1
        // KiB to 100 MiB.
        if (release == null || !Regex.IsMatch(release.version ?? "", "^[0-9.]{1,20}$") || !Regex.IsMatch(release.sha256 ?? "", "^[a-f0-9]{64}$") || release.bytes < 1024 || release.bytes > 100 * 1024 * 1024)
            throw new IOException("모바일 연결 파일 정보를 확인하지 못했습니다.");
        // For example, version 1.2 with a hash starting 0123456789ab gives a folder named
        // 1.2-0123456789ab.
        string target = Path.Combine(root, release.version + "-" + release.sha256.Substring(0, 12));
        string exe = Path.Combine(target, "BrasserieMobilePC.exe");
        string marker = Path.Combine(target, "package.sha256");
        // Reuse needs both executables and a marker whose text equals the hash exactly. A folder
        // that fails this check falls through and later stops at the Directory.Exists check.
        if (File.Exists(exe) && File.Exists(Path.Combine(target, "BrasserieMobileRecovery.exe")) && File.Exists(marker) && File.ReadAllText(marker) == release.sha256)
            return exe;
        Directory.CreateDirectory(root);
        string temp = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (NetworkClient client = new NetworkClient())
                await client.DownloadFileTaskAsync("https://mobile-service.example/mobile/companion.zip?sha256=" + release.sha256, temp);
            // Ordinal string comparison, so Hash must return the same text form as release.sha256.
            if (new FileInfo(temp).Length != release.bytes || IntegratedLauncher.Hash(temp) != release.sha256)
            throw new IOException("모바일 연결 파일 검증에 실패했습니다.");
        // The random suffix keeps concurrent installs from extracting into the same folder.
        string stage = target + ".stage-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(stage);
        using (ZipArchive archive = ZipFile.OpenRead(temp))
        {
            // The entry count and the 160 MiB running total of declared uncompressed sizes cap how
            // much a package can expand.
            if (archive.Entries.Count > 100) throw new IOException("모바일 연결 파일 수가 올바르지 않습니다.");
            long expanded = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                expanded += entry.Length;
                if (expanded > 160L * 1024 * 1024) throw new IOException("모바일 연결 파일 크기가 올바르지 않습니다.");
                string relative = entry.FullName.Replace('\\', '/');
                // Drive-qualified and rooted names are rejected first. The resolved path must then
                // stay under stage plus a separator, so an entry such as ../x is refused.
                if (relative.Contains(":") || Path.IsPathRooted(relative)) throw new IOException("모바일 연결 파일 경로가 올바르지 않습니다.");
                string destination = Path.GetFullPath(Path.Combine(stage, relative.Replace('/', Path.DirectorySeparatorChar)));
                if (!destination.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("모바일 연결 파일 경로가 올바르지 않습니다.");
                // Names ending in a slash are directory entries and produce no file.
                if (relative.EndsWith("/")) Directory.CreateDirectory(destination);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Overwrite is false, so a duplicate entry name throws.
                    entry.ExtractToFile(destination, false);
                }
            }
        }
        if (!File.Exists(Path.Combine(stage, "BrasserieMobilePC.exe"))
            || !File.Exists(Path.Combine(stage, "BrasserieMobileRecovery.exe")))
            throw new IOException("모바일 연결 프로그램이 없습니다.");
        // The marker is written only after extraction and the executable checks pass.
        File.WriteAllText(Path.Combine(stage, "package.sha256"), release.sha256);
        // Directory.Move cannot merge into an existing folder. A leftover target that failed the
        // reuse check stops the install here.
        if (Directory.Exists(target))
            throw new IOException("모바일 연결 설치 폴더를 확인해 주세요.");
        Directory.Move(stage, target);
        return exe;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static async Task Start(string id, string password, int pid)
    {
        await Authorize(id, password, pid);
        string exe = await Install();
        // Runs on the thread pool because Kill and WaitForExit can block for up to 5 seconds per
        // process.
        await Task.Run(() => StopOutdatedHelpers(exe));
        // The helper starts with --quiet and no window, and the returned Process object is not
        // kept.
        ProcessStartInfo startInfo = new ProcessStartInfo(exe, "--quiet");
        startInfo.WorkingDirectory = Path.GetDirectoryName(exe);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(startInfo);
    }

    /// <summary>
    /// Kills running helpers from other managed install folders and leaves the one at currentExe
    /// running. If a helper's path cannot be read, or it lies outside the managed layout, the
    /// method throws instead of killing it.
    /// </summary>
    internal static void StopOutdatedHelpers(string currentExe)
    {
        string managedRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasserieMobile")) + Path.DirectorySeparatorChar;
        string current = Path.GetFullPath(currentExe);
        foreach (Process process in Process.GetProcessesByName("BrasserieMobilePC"))
        using (process)
        {
            string running;
            // InvalidOperationException here means the process is gone, so it is skipped.
            try { running = Path.GetFullPath(process.MainModule.FileName); }
            catch (Win32Exception) { throw new IOException("실행 중인 PC 연결 도우미를 닫은 뒤 다시 연결해 주세요."); }
            catch (InvalidOperationException) { continue; }
            if (string.Equals(running, current, StringComparison.OrdinalIgnoreCase)) continue;
            if (!CanReplaceHelperPath(running, managedRoot)) throw new IOException("별도로 실행한 PC 연결 도우미를 닫은 뒤 다시 연결해 주세요.");
            try
            {
                // The HasExited check and the empty catch cover a process that ends between the
                // path read and Kill.
                if (!process.HasExited)
                {
                    process.Kill();
                    if (!process.WaitForExit(5000)) throw new IOException("기존 연결 도우미 종료를 기다린 뒤 다시 시도해 주세요.");
                }
            }
            catch (InvalidOperationException) { }
        }
    }
    /// <summary>
    /// True only if the candidate resolves under managedRoot, is named as the helper executable,
    /// sits in a version-hash folder, and that folder's marker holds 64 hex characters after
    /// trimming.
    /// </summary>
    internal static bool CanReplaceHelperPath(string candidate, string managedRoot)
    {
        string full = Path.GetFullPath(candidate);
        // The root always ends in exactly one separator, so a sibling folder whose name merely
        // starts with the root's name does not pass the prefix test.
        string root = Path.GetFullPath(managedRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string directory = Path.GetDirectoryName(full);
        string marker = Path.Combine(directory, "package.sha256");
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(full), "BrasserieMobilePC.exe", StringComparison.OrdinalIgnoreCase)
            && Regex.IsMatch(Path.GetFileName(directory), "^[0-9.]{1,20}-[a-f0-9]{12}$")
            && File.Exists(marker)
            && Regex.IsMatch(File.ReadAllText(marker).Trim(), "^[a-f0-9]{64}$");
    }
}
