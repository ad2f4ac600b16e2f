/*
 * Tests that remembered sign-in data, profiles, display mode, options and window position survive
 * a restart, and that a malformed preferences file falls back to defaults. It also covers the
 * folder and diagnostic-file actions. Reopen closes the window and runs Program.Main again, so the
 * values checked afterwards come from disk.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public sealed class SettingsTests : LauncherTest
{
    [Fact]
    public void RememberedIdAndPasswordAreReloadedAtTheNextStart()
    {
        Patched();
        // Both remember boxes are ticked before typing, so the typed values are saved on close.
        Check("아이디 저장", true); Check("비밀번호 저장", true);
        Type("user", "tester"); Type("password", "brasserie123");
        Reopen("--updated");
        Assert.Equal("tester", Text("user")); Assert.Equal("brasserie123", Text("password"));
        Check("비밀번호 저장", false);
        Reopen("--updated");
        // With password saving off, only the id comes back.
        Assert.Equal("tester", Text("user")); Assert.Equal("", Text("password"));
    }

    [Fact]
    public void ProfilesKeepThePasswordEncryptedOnlyWhenPasswordSavingIsOn()
    {
        Patched();
        Type("user", "tester"); Type("password", "brasserie123"); Check("비밀번호 저장", true);
        // Saves the typed account as a profile.
        Click("저장");
        Wait(() => File.Exists(LauncherExtras.SettingsPath) && LauncherExtras.Load().Profiles.Count == 1);
        // The password is in the settings file, but not in plain text.
        Assert.DoesNotContain("brasserie123", File.ReadAllText(LauncherExtras.SettingsPath));
        Type("user", ""); Type("password", "");
        // Moving away from index 1 and back fires a selection change, which loads the saved
        // profile into the emptied boxes.
        ComboBox picker = Field<ComboBox>("profilePicker"); Do(() => { picker.SelectedIndex = 0; picker.SelectedIndex = 1; });
        Assert.Equal("tester", Text("user")); Assert.Equal("brasserie123", Text("password"));
        Check("비밀번호 저장", false); Click("저장");
        // Saving again with password saving off keeps the profile but blanks its stored password.
        Wait(() => LauncherExtras.Load().Profiles.Single().EncryptedPassword == "");
        Do(() => picker.SelectedIndex = 1); Click("삭제");
        Wait(() => LauncherExtras.Load().Profiles.Count == 0);
    }

    [Fact]
    public void MalformedPreferencesLoadDefaultsAndBadProfilesAreDropped()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LauncherExtras.SettingsPath));
        // Text that is not JSON yields the defaults: notifications and position memory on,
        // auto-launch off, no profiles.
        File.WriteAllText(LauncherExtras.SettingsPath, "{not json");
        LauncherPreferences defaults = LauncherExtras.Load();
        Assert.True(defaults.Notifications && defaults.RememberPosition && !defaults.AutoLaunch); Assert.Empty(defaults.Profiles);
        // A name containing a space and a null entry are dropped, and only the valid profile
        // stays.
        File.WriteAllText(LauncherExtras.SettingsPath, "{\"Profiles\":[{\"User\":\"ok_1\"},{\"User\":\"bad name\"},null]}");
        Assert.Equal(new[] { "ok_1" }, LauncherExtras.Load().Profiles.Select(p => p.User));
    }

    [Fact]
    public void WindowModeIsSavedAndRestored()
    {
        Patched();
        // Choosing the mode saves it immediately, without pressing save.
        ComboBox mode = Field<ComboBox>("displayMode"); Do(() => mode.SelectedIndex = 1);
        Assert.True(LauncherExtras.Load().Fullscreen);
        Reopen("--updated");
        ComboBox restored = Field<ComboBox>("displayMode");
        Assert.Equal(1, On(() => restored.SelectedIndex));
    }

    [Fact]
    public void OptionsAreSavedAndTheWindowPositionIsRestored()
    {
        Patched();
        Check("완료 알림", false); Check("창 위치 기억", true);
        // Moves the window, so the position remembered on close is this one.
        Do(() => Form.Location = new System.Drawing.Point(40, 30));
        Reopen("--updated");
        LauncherPreferences saved = LauncherExtras.Load();
        Assert.False(saved.Notifications); Assert.True(saved.HasPosition);
        CheckBox notify = (CheckBox)Find("완료 알림");
        Assert.False(On(() => notify.Checked));
        // The position is restored when the window is first shown, which may come after it is visible.
        Wait(() => On(() => Form.Location) == new System.Drawing.Point(saved.X, saved.Y));
        // Patching with notifications off must leave the tray icon hidden after the patch.
        WaitStatus("준비 완료"); File.AppendAllText(Item, "x"); Click("패치 확인");
        Wait(() => IntegratedLauncher.Hash(ClientFile("Data/script/item.sct")) == IntegratedLauncher.Hash(Item) && !Field<bool>("busy"));
        Assert.False(Field<NotifyIcon>("notificationIcon").Visible);
    }

    [Fact]
    public void OpenFolderAndDiagnosticFileGoToExplorerWithIdAndPasswordMasked()
    {
        Patched();
        string log = Path.Combine(Data, "explorer.log");
        Click("게임 폴더 열기");
        // The explorer log receives the game folder path.
        Wait(() => File.Exists(log) && File.ReadAllText(log).Trim() == Game);
        Type("user", "tester"); Type("password", "s3cret");
        // The recorded issue contains both the id and the password, so the report must mask both.
        Do(() => typeof(LoginForm).GetField("lastIssue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Form, "IOException: tester failed with s3cret"));
        Click("오류 진단 파일 저장");
        WaitStatus("오류 진단 파일을 저장했습니다.");
        string report = File.ReadAllText(Directory.GetFiles(Path.Combine(Data, "BrasserieLauncher", "Diagnostics")).Single());
        Assert.Contains("최근 오류: IOException: [아이디 제외] failed with [비밀번호 제외]", report);
        Assert.Contains("게임 버전: 1.00001", report);
        // A second explorer call selects the saved report.
        Wait(() => File.ReadAllText(log).Contains("/select,"));
    }
}
