/*
 * Tests starting the game, refusing bad sign-ins, counting running games, linking the mobile
 * helper and loading device tickets. Most tests patch the game folder first, then watch the log
 * files the started programs write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public sealed class GameTests : LauncherTest
{
    [Fact]
    public void GameStartSignsInRunsTheGameInTheChosenModeAndLinksTheMobileHelper()
    {
        // The static compatibility field is cleared, so the assertion after the start shows that
        // starting the game set it again.
        FieldInfo compatibility = typeof(IntegratedLauncher).GetField("compatibility", BindingFlags.NonPublic | BindingFlags.Static);
        compatibility.SetValue(null, null);
        Patched();
        Type("user", "tester"); Type("password", "brasserie123");
        // Index 1 of the display mode is fullscreen, as the expected log line shows.
        ComboBox mode = Field<ComboBox>("displayMode"); Do(() => mode.SelectedIndex = 1);
        Click("게임 시작");
        WaitStatus("게임 실행 · 휴대폰에서");
        // The stand-ins write their logs once they run, which may come after the status.
        string log = Path.Combine(Game, "Mixmaster.exe.log");
        // A log ending in a newline is complete, and exactly one helper log means exactly one
        // helper was started.
        Wait(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n") && HelperLogs().Length == 1);
        // The game receives the client version, the id, the password and the mode, in that order.
        Assert.Equal("1.00001 tester brasserie123 fullscreen", File.ReadAllText(log).Trim());
        Assert.NotNull(compatibility.GetValue(null));
        // The password box is emptied once the game has started.
        Assert.Equal("", Text("password"));
    }

    [Fact]
    public void EmptyIdAndWrongPasswordAreRefused()
    {
        Patched();
        Type("password", "brasserie123"); Click("게임 시작");
        Assert.Contains("아이디를 입력해 주세요.", Dismiss());
        Type("user", "tester"); Type("password", "wrong"); Click("게임 시작");
        Assert.Contains("아이디 또는 비밀번호를 확인해 주세요.", Dismiss());
        // Neither refusal may start the game.
        Assert.False(File.Exists(Path.Combine(Game, "Mixmaster.exe.log")));
    }

    [Fact]
    public void RunningGamesAreCountedAndAThirdIsRefused()
    {
        Patched();
        StartGame();
        // The limit is two games. With one running, repair is off while starting another game is
        // still allowed.
        Wait(() => Text("runningGames") == "실행 중 1 / 2 · 창모드");
        Control repair = Find("파일 검사·복구"), login = Find("게임 시작");
        Assert.False(On(() => repair.Enabled)); Assert.True(On(() => login.Enabled));
        StartGame();
        Wait(() => Text("runningGames") == "실행 중 2 / 2 · 창모드" && !On(() => login.Enabled));
        // At the limit, CheckGameLimit throws for the current count.
        Assert.Throws<InvalidOperationException>(() => IntegratedLauncher.CheckGameLimit(IntegratedLauncher.RunningGameCount()));
    }

    [Fact]
    public void MobileLinkStopsAnOldHelperAndStartsTheVerifiedOne()
    {
        Patched();
        // An older helper folder, named as version and hash, is given an executable and a hash
        // file, and that helper is left running.
        string old = Path.Combine(Data, "BrasserieMobile", "0.9.0-0123456789ab");
        Directory.CreateDirectory(old);
        File.Copy(ClientFile("Mixmaster.exe"), Path.Combine(old, "BrasserieMobilePC.exe"));
        File.WriteAllText(Path.Combine(old, "package.sha256"), new string('a', 64));
        Process oldHelper = Process.Start(new ProcessStartInfo(Path.Combine(old, "BrasserieMobilePC.exe")) { UseShellExecute = false });
        Process game = StartGame();
        Type("user", "tester"); Type("password", "brasserie123");
        Click("휴대폰 연결 · LTE/5G");
        Dismiss(); // the browser cannot open the portal's /mobile/ page here
        Assert.StartsWith("모바일 연결 준비 완료", Text("status"));
        Assert.True(oldHelper.HasExited);
        // The device ticket records the process id of the running game.
        Assert.Contains("\"pid\":" + game.Id, MobileLauncherSupport.LoadDeviceTicket());
        Wait(() => HelperLogs().Any(log => !log.StartsWith(old)));
        // Exactly one helper ran from a folder other than the old one.
        Assert.Single(HelperLogs(), log => !log.StartsWith(old));
    }

    /// <summary>
    /// Each helper writes its log beside its own executable, so every version folder is searched.
    /// </summary>
    private string[] HelperLogs() { return Directory.GetFiles(Path.Combine(Data, "BrasserieMobile"), "BrasserieMobilePC.exe.log", SearchOption.AllDirectories); }

    [Fact]
    public async Task RefusedSignInAndExpiredTicketsGiveNoTicket()
    {
        // A wrong password throws IOException and stores no ticket.
        await Assert.ThrowsAsync<IOException>(() => MobileLauncherSupport.Authorize("tester", "wrong", 1));
        Assert.Null(MobileLauncherSupport.LoadDeviceTicket());
        // A ticket expiring within 15 seconds counts as expired.
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 10) + "}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Directory.CreateDirectory(Path.GetDirectoryName(MobileLauncherSupport.TicketPath));
        // The ticket file is the JSON encrypted with DPAPI for the current user.
        File.WriteAllBytes(MobileLauncherSupport.TicketPath, ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"ticket\":\"" + payload + ".signature\"}"), null, DataProtectionScope.CurrentUser));
        Assert.Null(MobileLauncherSupport.LoadDeviceTicket());
        // Passing true returns the same near-expiry ticket that the plain call refuses.
        Assert.NotNull(MobileLauncherSupport.LoadDeviceTicket(true));
    }
}
