/*
 * Checks the portal's launcher.json for a newer launcher. When one is published, it downloads it
 * beside the current executable, with the size and SHA-256 from the JSON, and swaps the files. It
 * then starts the new copy with "--updated" and returns true. It returns false when no newer
 * version exists, and also on any failure, after reporting the error through the status callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class LauncherSelfUpdate
{
    internal static async Task<bool> Check(Action<string> status)
    {
        try
        {
            status("접속기 업데이트 확인 중…");
            Uri latest = new Uri(IntegratedLauncher.Portal + "/launcher/launcher.json");
            LauncherRelease release = new JavaScriptSerializer().Deserialize<LauncherRelease>(await IntegratedLauncher.DownloadText(latest));
            Version version;
            // The SHA-256 must be exactly 64 lowercase hex characters, so an uppercase hash is
            // refused. The size must be positive.
            if (release == null || release.url == null || release.size <= 0 || !Version.TryParse(release.version, out version) || !Regex.IsMatch(release.sha256 ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("접속기 업데이트 정보가 올바르지 않습니다.");
            // Only a strictly higher version updates. An equal version returns false.
            if (version <= Assembly.GetExecutingAssembly().GetName().Version) return false;
            status("접속기 업데이트 받는 중… v" + release.version);
            // Only the file name comes from the running assembly. The folder is
            // IntegratedLauncher.Root, so the swap happens there.
            string exe = Path.Combine(IntegratedLauncher.Root, Path.GetFileName(Assembly.GetExecutingAssembly().Location)), old = exe + ".old";
            // A relative url resolves against launcher.json's own address. For example,
            // "Brasserie-99.0.0.exe" becomes <portal>/launcher/Brasserie-99.0.0.exe.
            await IntegratedLauncher.Download(new Uri(latest, release.url), exe + ".new", release.size, release.sha256);
            // A running executable can be renamed but not overwritten, so the old launcher is
            // moved aside before the new one takes its name.
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old); File.Move(exe + ".new", exe);
            Process.Start(exe, "--updated");
            return true;
        }
        catch (Exception exception) { status("접속기 업데이트 확인 실패 · 게임 패치를 계속합니다. (" + exception.Message + ")"); return false; }
    }
}
