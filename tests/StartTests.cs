/*
 * Opens the launcher without switches on a folder that holds no client. It checks that the folder
 * is patched, and that the notes, server state, events and transfer speed are shown.
 */
using System.IO;
using Xunit;

public sealed class StartTests : LauncherTest
{
    [Fact]
    public void StartPatchesTheSavedFolderAndShowsNotesAndServerState()
    {
        IntegratedLauncher.SelectGameFolder(Game);
        Open();
        WaitStatus("준비 완료 · 클라이언트 1.00001");
        // The game executable now matches the served client.
        Assert.Equal(IntegratedLauncher.Hash(ClientFile("Mixmaster.exe")), IntegratedLauncher.Hash(Path.Combine(Game, "Mixmaster.exe")));
        Assert.Equal(Game, Text("folderLabel"));
        Wait(() => Text("patchNotes").StartsWith("1.00001 패치 안내") && Text("serverState") == "● 서버 정상 운영 중");
        Assert.StartsWith("주말 경험치", Text("eventsText"));
        Assert.Contains("MB/s", Text("transferDetails"));
    }
}
