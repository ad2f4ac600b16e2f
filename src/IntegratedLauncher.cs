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
    /// Uses per-user DPAPI, so the stored text only decrypts for the same Windows user. A null
    /// value throws inside GetBytes.
    /// </summary>
    internal static string Protect(string value) { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)); }
    /// <summary>
    /// Null or empty input returns an empty string, which lets a profile with no saved password
    /// load without error.
    /// </summary>
    internal static string Unprotect(string value) { return string.IsNullOrEmpty(value) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
    internal static LauncherPreferences Load()
    {
        // Drops null profiles and any whose user name is not 1 to 20 letters, digits or
        // underscores, then keeps at most 20. A missing, unreadable or malformed file gives
        // default preferences instead of an exception.
        try { if (File.Exists(SettingsPath)) { var p = new JavaScriptSerializer().Deserialize<LauncherPreferences>(File.ReadAllText(SettingsPath, Encoding.UTF8)); if (p != null) { p.Profiles = (p.Profiles ?? new List<AccountProfile>()).Where(x => x != null && Regex.IsMatch(x.User ?? "", "^[A-Za-z0-9_]{1,20}$")).Take(20).ToList(); return p; } } } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
        return new LauncherPreferences();
    }
    internal static void Save(LauncherPreferences value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        // Writes to a side file first and then swaps it in, so an interrupted write never leaves a
        // truncated preferences file.
        var next = SettingsPath + ".next";
        File.WriteAllText(next, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
        if (File.Exists(SettingsPath)) File.Replace(next, SettingsPath, null); else File.Move(next, SettingsPath);
    }
    internal static string TransferText(TransferStatus p)
    {
        // Size and speed are shown in MB, where 1 MB is 1048576 bytes. Time left is shown only
        // when the speed is positive and the received count does not exceed the total. Under 60
        // seconds it rounds up to whole seconds, otherwise to whole minutes. For example, 1 MB
        // left at 1 MB/s shows 1초, and 90 s left shows 2분.
        double mbs = Math.Max(0, p.BytesPerSecond); string sizes = (p.Received / 1048576.0).ToString("0.0") + " MB" + (p.Total > 0 ? " / " + (p.Total / 1048576.0).ToString("0.0") + " MB" : ""); string eta = ""; if (mbs > 0 && p.Total >= p.Received) { double remaining = (p.Total - p.Received) / mbs; eta = " · 남은 시간 약 " + (remaining < 60 ? Math.Ceiling(remaining) + "초" : Math.Ceiling(remaining / 60) + "분"); }
        return "현재 파일 " + sizes + " · " + (mbs / 1048576.0).ToString("0.0") + " MB/s" + eta;
    }
    internal static void SelfTest()
    {
        string expected = "ProfilePassword!"; string encrypted = Protect(expected);
        if (encrypted.Contains(expected) || Unprotect(encrypted) != expected) throw new Exception("Profile encryption failed.");
        var prefs = new LauncherPreferences(); prefs.Profiles.Add(new AccountProfile { User = "test_profile", EncryptedPassword = encrypted });
        // Checks that the serialized preferences never contain the plain password and that the
        // profile survives a round trip.
        string json = new JavaScriptSerializer().Serialize(prefs); if (json.Contains(expected) || new JavaScriptSerializer().Deserialize<LauncherPreferences>(json).Profiles.Count != 1) throw new Exception("Profile serialization failed.");
        if (!TransferText(new TransferStatus { Received = 1048576, Total = 2097152, BytesPerSecond = 1048576 }).Contains("1초")) throw new Exception("Transfer estimate failed.");
        if (!IntegratedLauncher.IsPersonalSetting("Data/ui_layout.ini") || !IntegratedLauncher.IsPersonalSetting("Config/options.ini") || IntegratedLauncher.IsPersonalSetting("Data/script/item.sct")) throw new Exception("Personal settings preservation failed.");
    }
}
