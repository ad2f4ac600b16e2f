/*
 * Drives a freshly patched launcher through repair, patching and patch notes, with the helpers of
 * LauncherTest, and checks the game folder and settings files afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public sealed class ClientTests : LauncherTest
{
    [Fact]
    public void RepairRefetchesBrokenAndMissingFilesAndKeepsPersonalSettings()
    {
        Patched();
        // Flipping the lowest bit of the first byte keeps the file's size but changes its hash, so
        // the repair must detect it by content.
        byte[] broken = File.ReadAllBytes(Item); broken[0] ^= 1; File.WriteAllBytes(Item, broken);
        string layout = Path.Combine(Game, "Data", "ui_layout.ini"), options = Path.Combine(Game, "Config", "options.ini");
        // The layout file is given personal content and the options file is removed. Repair must
        // keep the first and put back the second.
        File.WriteAllText(layout, "[layout]\nmine=1\n"); File.Delete(options);
        Click("파일 검사·복구");
        WaitStatus("파일 검사·복구 완료 · 1.00001");
        Assert.Equal(IntegratedLauncher.Hash(ClientFile("Data/script/item.sct")), IntegratedLauncher.Hash(Item));
        Assert.Equal("[layout]\nmine=1\n", File.ReadAllText(layout));
        Assert.True(File.Exists(options));
    }

    [Fact]
    public void PatchFetchesAChangedFileNotifiesAndAutoLaunches()
    {
        Patched();
        // One extra byte makes the local item.sct differ from the served copy.
        File.AppendAllText(Item, "x");
        // The auto-launch box is ticked here, so a finished patch should start the game, which the
        // game log below shows.
        Type("user", "tester"); Type("password", "brasserie123"); Check("패치 후 실행", true);
        Click("패치 확인");
        Wait(() => IntegratedLauncher.Hash(ClientFile("Data/script/item.sct")) == IntegratedLauncher.Hash(Item));
        Wait(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "패치가 완료되었습니다."));
        Wait(() => File.Exists(Path.Combine(Game, "Mixmaster.exe.log")));
        Assert.True(LauncherExtras.Load().AutoLaunch);
    }

    [Fact]
    public void NotesComeFromTheServerThenFromTheCacheUnlessItIsMalformed()
    {
        // The served notes go through the same normalization the launcher applies, so the text can
        // be compared exactly.
        string cache = Path.Combine(Data, "BrasserieLauncher", "patch-notes.txt"), served = IntegratedLauncher.NormalizePatchNotes(File.ReadAllText(Path.Combine(Served, "patch-notes.txt")));
        Patched();
        Wait(() => Text("patchNotes") == served && File.Exists(cache));
        Assert.Equal(served, File.ReadAllText(cache));
        File.WriteAllText(cache, "cached notes\n");
        Assert.Equal("cached notes", NotesAtStart());
        // A NUL character makes the cache count as malformed, so the launcher falls back to its
        // bundled notes.
        File.WriteAllText(cache, "bad\0notes");
        Assert.Equal(IntegratedLauncher.BundledPatchNotes(), NotesAtStart());
    }
    /// <summary>
    /// The notes a new window starts with, built on the launcher's UI thread and never shown.
    /// </summary>
    private string NotesAtStart() { return On(() => { using (LoginForm form = new LoginForm(false, true)) return ((Control)typeof(LoginForm).GetField("patchNotes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form)).Text; }); }
}
