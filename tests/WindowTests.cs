/*
 * Tests the preview and diagnostic switches, the launcher's own update, folder selection, and the
 * fallback to the launcher's folder when no game folder was chosen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public sealed class WindowTests : LauncherTest
{
    /// <summary>
    /// Serves the running build, one byte longer, as a newer launcher; the caller deletes it.
    /// </summary>
    private string PublishNewerLauncher()
    {
        // Version 99.0.0 is above the running build, so the self-update takes it.
        string newer = Path.Combine(Served, "launcher", "Brasserie-99.0.0.exe");
        // One extra zero byte makes the hash differ from the running build, so the test can tell
        // which file ended up in place.
        File.WriteAllBytes(newer, File.ReadAllBytes(typeof(LoginForm).Assembly.Location).Concat(new byte[] { 0 }).ToArray());
        // The current build is placed in Root under the name the update moves aside.
        File.Copy(typeof(LoginForm).Assembly.Location, Path.Combine(IntegratedLauncher.Root, "Brasserie.exe"));
        return newer;
    }

    [Fact]
    public void PreviewDisablesEveryFileNetworkAndSettingsAction()
    {
        Open("--preview");
        Assert.Equal("미리보기 · 서버 연결 전", Text("status"));
        // Every button and option that touches files, the network or settings must be disabled in
        // preview.
        foreach (string text in new[] { "게임 시작", "패치 확인", "설치 폴더 선택 / 변경", "다시 불러오기", "파일 검사·복구", "게임 폴더 열기", "오류 진단 파일 저장", "휴대폰 연결 · LTE/5G", "저장", "삭제", "완료 알림", "패치 후 실행", "창 위치 기억" })
        { Control control = Find(text); Assert.False(On(() => control.Enabled), text); }
    }

    [Fact]
    public void DiagnosticModeShowsItsTitleAndSkipsTheSelfUpdate()
    {
        string newer = PublishNewerLauncher();
        try
        {
            IntegratedLauncher.SelectGameFolder(Game);
            Open("--diagnostic");
            Assert.Equal("브라세리 · 자동사냥 충돌 진단 v2", On(() => Form.Text));
            WaitStatus("준비 완료");
            // No ".old" file means no swap took place.
            Assert.False(File.Exists(Path.Combine(IntegratedLauncher.Root, "Brasserie.exe.old")));
        }
        finally { File.Delete(newer); }
    }

    [Fact]
    public void NewerLauncherIsVerifiedPutInPlaceAndStartedWithUpdated()
    {
        string newer = PublishNewerLauncher(), exe = Path.Combine(IntegratedLauncher.Root, "Brasserie.exe");
        try
        {
            IntegratedLauncher.SelectGameFolder(Game);
            Open();
            // The window closes once the new launcher has started. On timeout, the status text
            // explains why.
            try { Wait(() => Form.IsDisposed, 20); } catch (TimeoutException) { throw new Exception(Text("status")); }
            Assert.Equal(IntegratedLauncher.Hash(newer), IntegratedLauncher.Hash(exe));
            Assert.True(File.Exists(exe + ".old"));
            // /proc cmdline separates arguments with NUL, so this matches the installed path
            // followed by "--updated".
            Wait(() => Process.GetProcesses().Any(p => CommandLine(p).Contains(exe + "\0--updated")));
        }
        finally { File.Delete(newer); }
    }

    [Fact]
    public void PickedFolderIsPatchedSavedAndRestoredAtTheNextStart()
    {
        Patched();
        // Removing the saved install settings and the game executable means the folder must be
        // chosen and patched again.
        File.Delete(IntegratedLauncher.InstallSettings); File.Delete(Path.Combine(Game, "Mixmaster.exe"));
        Click("설치 폴더 선택 / 변경");
        Form dialog = null;
        Wait(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Browse For Folder")) != null);
        // Pressing OK accepts the dialog's preselected folder, and the wait below shows that the
        // game folder gets patched.
        dialog.Invoke((Action)(() => dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick()));
        Wait(() => File.Exists(Path.Combine(Game, "Mixmaster.exe")));
        Reopen("--updated");
        Assert.Equal(Game, Text("folderLabel"));
    }

    [Fact]
    public void LauncherFolderHoldingTheClientIsUsedWhenNoFolderWasChosen()
    {
        // The client is placed in Root while no folder is saved, so Root is taken as the game
        // folder.
        File.Copy(ClientFile("Mixmaster.exe"), Path.Combine(IntegratedLauncher.Root, "Mixmaster.exe"));
        Open("--updated");
        WaitStatus("준비 완료");
        Assert.Equal(IntegratedLauncher.Root, Text("folderLabel"));
    }
}
