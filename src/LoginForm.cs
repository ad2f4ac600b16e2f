/*
 * Builds the launcher window and drives the whole flow from patching to game start. The left side
 * holds artwork with patch-note and convenience panels; the right side holds login fields, the
 * install-folder picker, progress and status. When the form is shown it runs a launcher
 * self-update, then patches the client through Prepare while patch notes load alongside. The login
 * button runs the patch check again, authenticates, starts the game and sets up mobile support.
 * The shared busy flag, set only through SetBusy, gates every long-running handler and blocks
 * closing, and folderChosen gates login and repair.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

internal sealed class LoginForm : Form
{
    private TextBox user;
    private TextBox password;
    private Button login;
    private Button retry;
    private CheckBox rememberId;
    private CheckBox rememberPassword;
    private Label status;
    private Label folderLabel;
    private Button chooseFolder;
    /// <summary>
    /// Becomes true when an install folder comes from the saved settings file, from finding a
    /// usable client in Root, or from the folder dialog. Login, repair and folder opening all
    /// require it.
    /// </summary>
    private bool folderChosen;
    private ProgressBar progress;
    private bool ready;
    private bool busy;
    /// <summary>
    /// Client version returned by PrepareClient or RepairClient. Login passes it to BuildArguments
    /// and RunGame.
    /// </summary>
    private string version;
    private Image artwork;
    private TextBox patchNotes;
    private Label patchNotesState;
    private LinkLabel refreshNotes;
    /// <summary>
    /// Re-entrancy guard, so a refresh click during the startup load does not start a second
    /// download.
    /// </summary>
    private bool notesLoading;
    private Label serverState;
    private Label runningGames;
    private Label transferDetails;
    private Button repairButton;
    private ComboBox profilePicker;
    private ComboBox displayMode;
    private CheckBox notifyCompletion;
    private CheckBox autoLaunch;
    private CheckBox rememberPosition;
    private TextBox eventsText;
    private LauncherPreferences preferences;
    private Timer gameTimer;
    private Timer serverTimer;
    private NotifyIcon notificationIcon;
    private ToolTip extraTips;
    /// <summary>
    /// Re-entrancy guard, so the 30-second timer and the Shown handler never run overlapping
    /// server-info requests.
    /// </summary>
    private bool infoLoading;
    /// <summary>
    /// Set by the TransferProgress callback. It is reset before patching or repair, so
    /// NotifyCompletion only alerts when data was actually downloaded.
    /// </summary>
    private bool didTransfer;
    private bool extrasPreview;
    /// <summary>
    /// Suppresses the profile picker's SelectedIndexChanged handler while ReloadProfiles rebuilds
    /// the item list.
    /// </summary>
    private bool reloadingProfiles;
    /// <summary>
    /// Holds "ExceptionType: message" for the most recent failure. SaveDiagnostic writes it out
    /// with the typed id and password replaced.
    /// </summary>
    private string lastIssue = "";

    /// <summary>
    /// In preview the UI is built without reading saved id, password, install folder or cached
    /// notes, and network, disk and launch actions are disabled. skipLauncherUpdate only bypasses
    /// the self-update step when the form is shown.
    /// </summary>
    public LoginForm(bool preview = false, bool skipLauncherUpdate = false)
    {
        Text = "브라세리 · BRASSERIE";
        ClientSize = new Size(960, 665);
        AutoScaleMode = AutoScaleMode.None;
        if (LauncherDiagnostic.Enabled) Text = "브라세리 · 자동사냥 충돌 진단 v2";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(228, 234, 243);
        ForeColor = Ink; Font = new Font("맑은 고딕", 10);

        // A hero.png under Root takes priority over the embedded resource. If neither exists,
        // artwork stays null and the paint handler falls back to a solid colour.
        string heroPath = Path.Combine(IntegratedLauncher.Root, "BrasserieAssets", "hero.png");
        // Copying into a new Bitmap lets the source image be disposed at once. Image.FromFile
        // otherwise keeps the file locked, and FromStream needs its stream kept open.
        if (File.Exists(heroPath)) { using (Image source = Image.FromFile(heroPath)) artwork = new Bitmap(source); }
        else using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Brasserie.Hero")) if (stream != null) using (Image source = Image.FromStream(stream)) artwork = new Bitmap(source);
        // If icon extraction fails the form keeps the default icon. NotifyIcon later falls back to
        // SystemIcons.Information when Icon is null.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Panel hero = new Panel { Bounds = new Rectangle(0, 0, 550, 665) }; hero.Paint += delegate(object sender, PaintEventArgs e) {
            if (artwork != null) {
                // Cover scaling uses the larger ratio so the image fills 550x665 and the excess is
                // cropped evenly. For example, a 1100x1000 image gives ratios 0.5 and 0.665, so it
                // is drawn 731.5x665 at x = -90.75.
                float scale = Math.Max(550f / artwork.Width, 665f / artwork.Height); float width = artwork.Width * scale; float height = artwork.Height * scale;
                e.Graphics.DrawImage(artwork, new RectangleF((550 - width) / 2, (665 - height) / 2, width, height));
            } else e.Graphics.Clear(Color.FromArgb(46, 67, 102));
            // A 90-degree brush runs vertically from alpha 15 at the top to alpha 215 at the
            // bottom, darkening the lower area behind the title text. It fills only the top 600
            // pixels.
            using (LinearGradientBrush shade = new LinearGradientBrush(new Rectangle(0, 0, 550, 665), Color.FromArgb(15, 7, 20, 40), Color.FromArgb(215, 7, 20, 40), 90)) e.Graphics.FillRectangle(shade, 0, 0, 550, 600);
            using (Font f = new Font("Georgia", 38, FontStyle.Bold)) e.Graphics.DrawString("BRASSERIE", f, Brushes.White, 30, 427);
            using (Font f = new Font("맑은 고딕", 12)) e.Graphics.DrawString("우리의 모험이 다시 시작되는 곳", f, Brushes.White, 35, 497);
            using (Font f = new Font("맑은 고딕", 9)) e.Graphics.DrawString("MIXMASTER  /  브라세리", f, Brushes.LightSteelBlue, 35, 551);
        };
        Controls.Add(hero);
        // The panel is added to hero rather than to the form, so it draws over the artwork and is
        // unaffected by the later shift of form controls.
        Panel patchPanel = new Panel { Bounds = new Rectangle(24, 26, 502, 374), BackColor = Color.FromArgb(22, 35, 55), AccessibleName = "최근 패치 내역" };
        patchPanel.Controls.Add(new Label { Text = "패치 내역", Bounds = new Rectangle(18, 13, 250, 31), ForeColor = Color.White, Font = new Font("맑은 고딕", 16, FontStyle.Bold) });
        patchNotesState = new Label { Text = "최근 업데이트 안내", Bounds = new Rectangle(20, 49, 360, 22), ForeColor = Color.LightSteelBlue, Font = new Font("맑은 고딕", 9) };
        patchPanel.Controls.Add(patchNotesState);
        refreshNotes = new LinkLabel { Text = "다시 불러오기", Bounds = new Rectangle(375, 21, 110, 24), LinkColor = Color.FromArgb(167, 207, 255), ActiveLinkColor = Color.White, VisitedLinkColor = Color.FromArgb(167, 207, 255), Font = new Font("맑은 고딕", 9), AccessibleName = "패치 내역 새로고침" };
        patchPanel.Controls.Add(refreshNotes);
        patchNotes = new TextBox { Bounds = new Rectangle(19, 80, 464, 276), Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(22, 35, 55), ForeColor = Color.FromArgb(231, 238, 248), Font = new Font("맑은 고딕", 10), ScrollBars = ScrollBars.Vertical, TabStop = false, AccessibleName = "패치 내역 본문" };
        patchPanel.Controls.Add(patchNotes);
        // The bundled notes are the fallback. A readable cache from an earlier download replaces
        // them, and any read or format error keeps the bundled text.
        string initialNotes = IntegratedLauncher.BundledPatchNotes();
        if (!preview) try { if (File.Exists(NotesCache)) initialNotes = IntegratedLauncher.NormalizePatchNotes(File.ReadAllText(NotesCache, Encoding.UTF8)); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (InvalidDataException) { }
        patchNotes.Text = initialNotes;
        hero.Controls.Add(patchPanel);
        refreshNotes.Enabled = !preview;
        // LoadPatchNotes ignores clicks while a load is already running.
        refreshNotes.LinkClicked += async delegate { await LoadPatchNotes(); };
        LabelText("브라세리", 586, 35, 25, true);
        LabelText("BRASSERIE · GAME LAUNCHER", 589, 84, 9, false);
        LabelText("아이디", 589, 131, 10, false);
        user = Input(589, 157, false);
        rememberId = new CheckBox { Text = "아이디 저장", Bounds = new Rectangle(807, 128, 116, 25), Font = new Font("맑은 고딕", 9), Cursor = Cursors.Hand, AccessibleName = "아이디 저장" }; Controls.Add(rememberId);
        // In preview the path is null. The preview check on the next line short-circuits before
        // File.Exists is reached.
        string savedId = preview ? null : IntegratedLauncher.SavedSetting("brasserie-saved-id.txt", "brisera-saved-id.txt");
        // The saved id is accepted only if it is 1–20 letters, digits or underscores, the same
        // rule used when saving it. Otherwise the box stays empty and unchecked.
        if (!preview && File.Exists(savedId)) try { string id = File.ReadAllText(savedId, Encoding.UTF8).Trim(); if (Regex.IsMatch(id, @"^[A-Za-z0-9_]{1,20}$")) { user.Text = id; rememberId.Checked = true; } } catch (IOException) { } catch (UnauthorizedAccessException) { }
        LabelText("비밀번호", 589, 212, 10, false);
        password = Input(589, 238, true);
        rememberPassword = new CheckBox { Text = "비밀번호 저장", Bounds = new Rectangle(795, 209, 128, 25), Font = new Font("맑은 고딕", 9), Cursor = Cursors.Hand, AccessibleName = "비밀번호 저장" }; Controls.Add(rememberPassword);
        string savedPassword = preview ? null : IntegratedLauncher.SavedSetting("brasserie-saved-password.bin", "brisera-saved-password.bin");
        // The file is decrypted with DPAPI in CurrentUser scope, so it only opens for the Windows
        // user who saved it. Lengths 1–32 match the password box's MaxLength. Any decryption or
        // read failure leaves the box empty and the checkbox unchecked.
        if (!preview && File.Exists(savedPassword)) try { string storedPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(savedPassword), null, DataProtectionScope.CurrentUser)); if (storedPassword.Length > 0 && storedPassword.Length <= 32) { password.Text = storedPassword; rememberPassword.Checked = true; } } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (CryptographicException) { }
        LabelText("창 모드로 실행", 589, 301, 11, true);
        login = ButtonAt("게임 시작", 589, 372, 334, 49);
        // Login stays disabled until SetBusy or UpdateRunningGames enables it, which requires a
        // chosen folder and fewer than 2 running games. AcceptButton lets Enter trigger it.
        login.Enabled = false;
        AcceptButton = login;
        retry = ButtonAt("패치 확인", 589, 438, 102, 32); Button home = ButtonAt("홈페이지", 705, 438, 102, 32);
        home.Click += delegate { OpenSite("/"); };
        Button signup = ButtonAt("회원가입", 821, 438, 102, 32);
        signup.Click += delegate { OpenSite("/brasserie-register.php"); };
        // Starts as a marquee because startup work is pending. SetBusy and the transfer callback
        // switch it to blocks.
        progress = new ProgressBar { Bounds = new Rectangle(589, 492, 334, 5), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25 };
        Controls.Add(progress);
        status = new Label { Text = preview ? "미리보기 · 서버 연결 전" : "업데이트 준비 중", Bounds = new Rectangle(589, 512, 334, 48), ForeColor = Color.FromArgb(93, 110, 139), Font = new Font("맑은 고딕", 9) };
        Controls.Add(status);
        LabelText("BRASSERIE  ·  v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3), 589, 573, 8, false);
        if (!preview) {
            // Runs on every keystroke and checkbox change. It writes the trimmed id while the box
            // is checked and the id is valid; otherwise it deletes the file. Typing an invalid id,
            // such as clearing the box, therefore removes the saved id.
            EventHandler saveId = delegate {
                try {
                    if (rememberId.Checked && Regex.IsMatch(user.Text.Trim(), @"^[A-Za-z0-9_]{1,20}$")) File.WriteAllText(savedId, user.Text.Trim(), new UTF8Encoding(false));
                    else if (File.Exists(savedId)) File.Delete(savedId);
                } catch (IOException) { status.Text = "아이디를 저장하지 못했습니다. 폴더 쓰기 권한을 확인해 주세요."; }
                catch (UnauthorizedAccessException) { status.Text = "아이디를 저장하지 못했습니다. 폴더 쓰기 권한을 확인해 주세요."; }
            };
            rememberId.CheckedChanged += saveId;
            user.TextChanged += saveId;
            // Passes the current password text and checkbox state to StoreRememberedPassword on
            // every change. Write and encryption failures only update the status line.
            EventHandler savePassword = delegate {
                try { IntegratedLauncher.StoreRememberedPassword(savedPassword, password.Text, rememberPassword.Checked); }
                catch (IOException) { status.Text = "비밀번호를 저장하지 못했습니다. 폴더 쓰기 권한을 확인해 주세요."; }
                catch (UnauthorizedAccessException) { status.Text = "비밀번호를 저장하지 못했습니다. 폴더 쓰기 권한을 확인해 주세요."; }
                catch (CryptographicException) { status.Text = "Windows 비밀번호 암호화에 실패했습니다."; }
            };
            rememberPassword.CheckedChanged += savePassword;
            password.TextChanged += savePassword;
        }
        // Every control at y >= 372 moves down 65 pixels to free room for the folder label and
        // button added next. Login moves 372→437, the button row 438→503, progress 492→557, status
        // 512→577 and the version label 573→638. The folder controls are added after this loop, so
        // they stay at 361 and 391.
        foreach (Control control in Controls) if (control.Top >= 372) control.Top += 65;
        folderLabel = new Label { Bounds = new Rectangle(589, 361, 334, 24), AutoEllipsis = true, Text = "설치 폴더를 선택해 주세요", AccessibleName = "클라이언트 설치 폴더", Font = new Font("맑은 고딕", 9) };
        Controls.Add(folderLabel);
        chooseFolder = ButtonAt("설치 폴더 선택 / 변경", 589, 391, 334, 32);
        // A saved install path is used only if it is rooted. If no settings file exists, Root is
        // used when it already holds a usable client. A settings file with a relative path leaves
        // folderChosen false and skips the Root fallback, and any exception also resets
        // folderChosen.
        if (!preview) {
            try {
                if (File.Exists(IntegratedLauncher.InstallSettings)) {
                    string saved = File.ReadAllText(IntegratedLauncher.InstallSettings, Encoding.UTF8).Trim();
                    if (Path.IsPathRooted(saved)) { IntegratedLauncher.GameRoot = Path.GetFullPath(saved); folderChosen = true; }
                } else if (!IntegratedLauncher.NeedsClient(IntegratedLauncher.Root)) { IntegratedLauncher.GameRoot = IntegratedLauncher.Root; folderChosen = true; }
            } catch { folderChosen = false; }
        }
        if (folderChosen) folderLabel.Text = IntegratedLauncher.GameRoot;
        chooseFolder.Enabled = !preview;
        // CheckRunning throws while a game process exists, so the folder cannot change under a
        // running client. Any exception, including that one, is shown in a warning box.
        chooseFolder.Click += async delegate {
            if (busy) return;
            try { CheckRunning(); if (ChooseInstallFolder()) await Prepare(); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "설치 폴더", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        retry.Click += async delegate { await Prepare(); };
        if (preview) { progress.Style = ProgressBarStyle.Blocks; retry.Enabled = false; }
        else Shown += async delegate {
            bool launcherUpdated = false;
            if (!skipLauncherUpdate && !LauncherDiagnostic.Enabled) {
                SetBusy(true);
                launcherUpdated = await LauncherSelfUpdate.Check(delegate(string updateStatus) { status.Text = updateStatus; });
                SetBusy(false);
                if (launcherUpdated) { Close(); return; }
            }
            // Starting the notes download without awaiting it lets it overlap the client patch.
            // LoadPatchNotes handles its own network and data errors.
            Task patchNotesTask = LoadPatchNotes();
            await Prepare();
            await patchNotesTask;
        };
        login.Click += async delegate {
            if (busy) return;
            if (!folderChosen && !ChooseInstallFolder()) return;
            SetBusy(true);
            try {
                // Passes the current game count to CheckGameLimit, and any exception it raises
                // ends in the catch below with a message box.
                IntegratedLauncher.CheckGameLimit(IntegratedLauncher.RunningGameCount());
                string id = user.Text.Trim(); string passwordText = password.Text;
                // The patch check runs again before every login, so a stale or repaired client is
                // brought up to date first.
                ready = false; status.Text = "최신 패치 확인 중…"; version = await IntegratedLauncher.PrepareClient(new Progress<string>(ReportProgress), null, null);
                ready = true; IntegratedLauncher.BuildArguments(version, id, passwordText);
                status.Text = "로그인 확인 중…"; if (!await IntegratedLauncher.Authenticate(id, passwordText)) throw new Exception("아이디 또는 비밀번호를 확인해 주세요.");
                // Selected index 1 is the fullscreen entry. Any other selection launches with the
                // "1024" mode string.
                string screenMode = displayMode.SelectedIndex == 1 ? "fullscreen" : "1024";
                Process game = IntegratedLauncher.RunGame(screenMode, version, id, passwordText);
                // A mobile-support failure does not fail the login, since the game process is
                // already running. Only the status text changes.
                try { status.Text = "게임 실행 완료 · 모바일 연결 준비 중…"; await MobileLauncherSupport.Start(id, passwordText, game.Id); status.Text = "게임 실행 · 휴대폰에서 같은 계정으로 로그인하세요."; }
                catch { status.Text = "게임 실행 완료 · 모바일 연결은 편의 기능에서 다시 시도해 주세요."; }
                // Clearing fires password.TextChanged, so savePassword runs with the box unchecked
                // and an empty text.
                if (!rememberPassword.Checked) password.Clear();
            }
            catch (Exception exception) { lastIssue = exception.GetType().Name + ": " + exception.Message; status.Text = "접속하지 못했습니다."; MessageBox.Show(this, exception.Message, "브라세리", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetBusy(false); }
        };
        // Blocks closing while busy, so async handlers never resume against a disposed form
        // mid-patch.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; status.Text = "진행 중인 작업이 끝난 후 닫아 주세요."; } };
        FormClosed += delegate { if (artwork != null) artwork.Dispose(); };
        // Runs after every base control exists, because it finds some of them by their text and
        // re-parents the patch-notes box.
        AddConvenienceFeatures(hero, patchPanel, preview);
    }

    /// <summary>
    /// Cache path under %LOCALAPPDATA%\BrasserieLauncher. It is read at startup and written after
    /// each successful download.
    /// </summary>
    private string NotesCache { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasserieLauncher", "patch-notes.txt"); } }

    private async Task LoadPatchNotes()
    {
        if (notesLoading || IsDisposed) return;
        notesLoading = true; refreshNotes.Enabled = false; patchNotesState.Text = "최신 패치 내역을 불러오는 중…";
        try {
            string notes = await IntegratedLauncher.DownloadPatchNotes(null);
            // The form may have closed during the download. Touching disposed controls after the
            // await would throw.
            if (IsDisposed) return;
            // Resets the caret and scroll so new notes are shown from the top.
            patchNotes.Text = notes; patchNotes.SelectionStart = 0; patchNotes.ScrollToCaret();
            patchNotesState.Text = "최신 패치 내역 · " + DateTime.Now.ToString("MM.dd HH:mm");
            // Cache write failures are ignored. The next start then shows the bundled or an older
            // cached copy.
            try { Directory.CreateDirectory(Path.GetDirectoryName(NotesCache)); File.WriteAllText(NotesCache, notes, new UTF8Encoding(false)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        } catch (WebException) { if (!IsDisposed) patchNotesState.Text = "저장된 패치 내역 · 서버 연결 시 다시 확인"; }
        catch (InvalidDataException) { if (!IsDisposed) patchNotesState.Text = "저장된 패치 내역을 표시합니다."; }
        finally { notesLoading = false; if (!IsDisposed) refreshNotes.Enabled = true; }
    }

    /// <summary>
    /// Throws on the first process found under any of the three game process names, disposing it
    /// first. It returns normally only when none are running.
    /// </summary>
    private void CheckRunning()
    {
        string[] names = { "Mixmaster", "Mixmaster1024", "Mixmaster1633" };
        foreach (string name in names) {
            foreach (Process process in Process.GetProcessesByName(name)) {
                process.Dispose();
                throw new IOException("실행 중인 게임을 닫은 뒤 다시 시도해 주세요.");
            }
        }
    }

    private bool ChooseInstallFolder()
    {
        // The dialog starts in the current game folder if one was chosen, otherwise in Documents.
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "브라세리 클라이언트를 다운로드할 전용 폴더를 선택하세요.", ShowNewFolderButton = true, SelectedPath = folderChosen ? IntegratedLauncher.GameRoot : Environment.GetFolderPath(Environment.SpecialFolder.Personal) }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            // SelectGameFolder sets GameRoot, and its exceptions are shown as a warning with false
            // returned. On success the caller is expected to run Prepare.
            try { IntegratedLauncher.SelectGameFolder(dialog.SelectedPath); folderChosen = true; ready = false; folderLabel.Text = IntegratedLauncher.GameRoot; return true; }
            catch (Exception exception) { MessageBox.Show(this, "선택한 폴더에 설치할 수 없습니다.\n" + exception.Message, "설치 폴더", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        }
    }

    /// <summary>
    /// Patches the client and, if the auto-launch option allows, starts the game afterwards.
    /// </summary>
    private async Task Prepare()
    {
        if (busy) return;
        // Without a folder the dialog opens first. Cancelling it only leaves a hint in the status
        // line.
        if (!folderChosen && !ChooseInstallFolder()) { status.Text = "설치 폴더를 선택하면 다운로드를 시작합니다."; return; }
        ready = false; SetBusy(true); bool updated = false; didTransfer = false;
        // A completion alert is requested here, but NotifyCompletion shows it only if files were
        // transferred during this run.
        try { version = await IntegratedLauncher.PrepareClient(new Progress<string>(ReportProgress), null, null); ready = true; updated = true; status.Text = "준비 완료 · 클라이언트 " + version; NotifyCompletion("패치가 완료되었습니다."); }
        catch (Exception exception) { lastIssue = exception.GetType().Name + ": " + exception.Message; status.Text = "패치 확인 실패 · 다시 확인을 눌러 주세요."; MessageBox.Show(this, exception.Message, "브라세리 패치", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { SetBusy(false); }
        // This runs after the finally block, because the login handler returns at once while busy
        // is true. It requires saved credentials in both boxes and fewer than 2 running games.
        if (updated && autoLaunch != null && autoLaunch.Checked && user.TextLength > 0 && password.TextLength > 0 && IntegratedLauncher.RunningGameCount() < 2) login.PerformClick();
    }

    private void SetBusy(bool value)
    {
        // Every long-running handler checks busy first, so this is the single switch that blocks
        // re-entry. It also greys out the inputs those handlers read.
        busy = value; login.Enabled = !value && folderChosen; retry.Enabled = !value; chooseFolder.Enabled = !value;
        user.Enabled = rememberId.Enabled = password.Enabled = rememberPassword.Enabled = !value; progress.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
        // This must come after the line that sets login.Enabled, because it recomputes
        // login.Enabled with the running-game limit and its value is the one that stays.
        UpdateRunningGames();
        // Repair is allowed only when no game is running, since running clients hold game files
        // open.
        if (repairButton != null) repairButton.Enabled = !value && folderChosen && IntegratedLauncher.RunningGameCount() == 0;
        if (profilePicker != null) profilePicker.Enabled = !value;
    }
    /// <summary>
    /// Opens Portal plus path in the default browser through the shell. Failures are shown in a
    /// message box.
    /// </summary>
    private void OpenSite(string path) { try { Process.Start(new ProcessStartInfo(IntegratedLauncher.Portal + path) { UseShellExecute = true }); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "홈페이지"); } }
    private void LabelText(string text, int x, int y, int size, bool bold) { Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Ink, Font = new Font("맑은 고딕", size, bold ? FontStyle.Bold : FontStyle.Regular) }); }
    /// <summary>
    /// MaxLength 20 for the id and 32 for the password match the limits checked when saved values
    /// are loaded.
    /// </summary>
    private TextBox Input(int x, int y, bool secret) { TextBox box = new TextBox { Bounds = new Rectangle(x, y, 334, 35), Font = new Font("맑은 고딕", 14), BackColor = Color.FromArgb(244, 247, 251), ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret, MaxLength = secret ? 32 : 20, AccessibleName = secret ? "비밀번호" : "아이디" }; Controls.Add(box); return box; }
    /// <summary>
    /// Buttons taller than 40 pixels get a 13pt bold font. In the shown code only the login button
    /// is that tall.
    /// </summary>
    private Button ButtonAt(string text, int x, int y, int w, int h) { Button button = new Button { Text = text, Bounds = new Rectangle(x, y, w, h), FlatStyle = FlatStyle.Flat, BackColor = Blue, ForeColor = Color.White, Cursor = Cursors.Hand, Font = new Font("맑은 고딕", h > 40 ? 13 : 9, h > 40 ? FontStyle.Bold : FontStyle.Regular) }; button.FlatAppearance.BorderSize = 0; Controls.Add(button); return button; }

    private void AddConvenienceFeatures(Panel hero, Panel notesPanel, bool preview)
    {
        extrasPreview = preview;
        preferences = preview ? new LauncherPreferences() : LauncherExtras.Load(); extraTips = new ToolTip();
        // Controls are located by their exact text. Changing the subtitle or the window-mode label
        // string silently stops these lookups from matching.
        foreach (Control control in Controls) if (control.Text == "BRASSERIE · GAME LAUNCHER") control.Visible = false;
        // Takes the spot of the hidden subtitle at y=84.
        serverState = new Label { Bounds = new Rectangle(589, 84, 334, 21), Text = preview ? "서버 상태 · 미리보기" : "서버 상태를 확인하는 중…", Font = new Font("맑은 고딕", 10, FontStyle.Bold), ForeColor = Color.FromArgb(48, 106, 84) };
        Controls.Add(serverState); runningGames = new Label { Bounds = new Rectangle(589, 107, 334, 20), Font = new Font("맑은 고딕", 9), ForeColor = Color.FromArgb(90, 105, 129) }; Controls.Add(runningGames);
        foreach (Control control in Controls) if (control.Text == "창 모드로 실행") { control.Text = "계정 프로필"; control.Font = new Font("맑은 고딕", 9); }
        displayMode = new ComboBox { Bounds = new Rectangle(760, 294, 163, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("맑은 고딕", 9), AccessibleName = "게임 화면 모드" };
        displayMode.Items.AddRange(new object[] { "창모드", "전체화면" }); displayMode.SelectedIndex = preferences.Fullscreen ? 1 : 0; Controls.Add(displayMode);
        extraTips.SetToolTip(displayMode, "전체화면은 게임 비율을 유지합니다. 화면 모드 변경은 게임을 모두 종료한 뒤 적용됩니다.");
        // The initial SelectedIndex is set before this handler is attached, so loading preferences
        // does not trigger a save.
        displayMode.SelectedIndexChanged += delegate { if (extrasPreview) return; preferences.Fullscreen = displayMode.SelectedIndex == 1; SavePreferences(); };
        profilePicker = new ComboBox { Bounds = new Rectangle(589, 324, 220, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("맑은 고딕", 9), AccessibleName = "계정 프로필 선택" }; Controls.Add(profilePicker);
        // Passing null selects the placeholder at index 0.
        Button profileSave = ButtonAt("저장", 816, 322, 50, 28), profileDelete = ButtonAt("삭제", 873, 322, 50, 28); ReloadProfiles(null);
        // Index 0 is the placeholder item and never matches a profile, and ReloadProfiles' own
        // reselection loads nothing, so a save keeps what was typed. A password that cannot be
        // decrypted loads as empty and unchecks password saving.
        profilePicker.SelectedIndexChanged += delegate { if (reloadingProfiles || profilePicker.SelectedIndex <= 0) return; AccountProfile profile = preferences.Profiles.FirstOrDefault(x => x.User == (string)profilePicker.SelectedItem); if (profile == null) return; string savedPassword = ""; try { savedPassword = LauncherExtras.Unprotect(profile.EncryptedPassword); } catch (CryptographicException) { } catch (FormatException) { } user.Text = profile.User; rememberId.Checked = true; rememberPassword.Checked = savedPassword.Length > 0; password.Text = savedPassword; };
        profileSave.Enabled = profileDelete.Enabled = !preview;
        // Validates the id with the same pattern as the saved-id file. It updates an existing
        // profile for that id, or adds one while fewer than 20 exist.
        profileSave.Click += delegate {
            try {
                string id = user.Text.Trim(); if (!Regex.IsMatch(id, @"^[A-Za-z0-9_]{1,20}$")) throw new ArgumentException("저장할 게임 아이디를 입력해 주세요.");
                AccountProfile profile = preferences.Profiles.FirstOrDefault(x => x.User == id);
                if (profile == null) { if (preferences.Profiles.Count >= 20) throw new IOException("계정 프로필은 최대 20개까지 저장할 수 있습니다."); profile = new AccountProfile { User = id }; preferences.Profiles.Add(profile); }
                // An unchecked or empty password stores an empty string, which also clears any
                // password kept from an earlier save. ReloadProfiles(id) reselects the saved entry
                // without reloading its fields.
                profile.EncryptedPassword = rememberPassword.Checked && password.TextLength > 0 ? LauncherExtras.Protect(password.Text) : ""; SavePreferences(); ReloadProfiles(id); status.Text = "계정 프로필을 저장했습니다.";
            } catch (Exception exception) { ShowFeatureError(exception); }
        };
        // Index 0 is the placeholder, so nothing is deleted unless a real profile is selected.
        // RemoveAll removes every profile with that id.
        profileDelete.Click += delegate { if (profilePicker.SelectedIndex <= 0) return; string id = (string)profilePicker.SelectedItem; preferences.Profiles.RemoveAll(x => x.User == id); SavePreferences(); ReloadProfiles(null); status.Text = "선택한 계정 프로필을 삭제했습니다."; };
        extraTips.SetToolTip(profileSave, "아이디를 프로필로 저장합니다. 비밀번호 저장을 체크한 경우에만 암호화하여 함께 보관합니다.");
        foreach (Control control in notesPanel.Controls) if (control is Label && control.Text == "패치 내역") control.Text = "업데이트 · 소식";
        TabControl tabs = new TabControl { Bounds = new Rectangle(16, 77, 470, 280), AccessibleName = "공지와 이용 안내" };
        TabPage updates = new TabPage("패치 내역"), events = new TabPage("이벤트 일정"), guide = new TabPage("이용 가이드");
        tabs.TabPages.AddRange(new TabPage[] { updates, events, guide }); notesPanel.Controls.Add(tabs);
        // Setting Parent moves the existing patch-notes box into the first tab. The new bounds are
        // relative to the tab page.
        patchNotes.Parent = updates; patchNotes.Bounds = new Rectangle(8, 7, 445, 237);
        // The placeholder text is replaced when RefreshServerInfo receives the server's event
        // list.
        eventsText = ExtraTextBox("진행 중인 이벤트와 예정 일정은\r\n서버에 등록된 공지를 불러와 표시합니다."); events.Controls.Add(eventsText);
        TextBox guideText = ExtraTextBox("처음 오셨나요?\r\n\r\n1. 홈페이지에서 게임 계정을 만드세요.\r\n2. 설치 폴더를 선택해 클라이언트를 받으세요.\r\n3. 아이디·비밀번호를 입력하고 게임 시작!\r\n\r\n한 PC에서 게임을 최대 2개까지 실행할 수 있습니다.\r\n계정 프로필을 저장하면 계정을 빠르게 바꿀 수 있습니다.\r\n\r\n파일 문제가 생기면 게임을 모두 닫은 뒤\r\n[파일 검사·복구]를 이용하세요.\r\n개인 UI 배치와 설정은 복구 대상에서 제외합니다."); guide.Controls.Add(guideText);
        Panel extras = new Panel { Bounds = new Rectangle(24, 415, 502, 226), BackColor = Color.FromArgb(22, 35, 55), AccessibleName = "편의 기능" }; hero.Controls.Add(extras);
        extras.Controls.Add(new Label { Text = "편의 기능", Bounds = new Rectangle(18, 12, 400, 29), Font = new Font("맑은 고딕", 15, FontStyle.Bold), ForeColor = Color.White });
        repairButton = UtilityButton(extras, "파일 검사·복구", 18, 49, 225, 34); Button openFolder = UtilityButton(extras, "게임 폴더 열기", 257, 49, 225, 34);
        Button diagnostic = UtilityButton(extras, "오류 진단 파일 저장", 18, 92, 225, 32); Button mobile = UtilityButton(extras, "휴대폰 연결 · LTE/5G", 257, 92, 225, 32); mobile.Enabled = !preview;
        mobile.Click += async delegate {
            if (busy) return;
            SetBusy(true);
            // Requires exactly one process under the first game process name, because mobile
            // support binds to a single process id. It uses whatever id and password are currently
            // typed.
            try { Process[] running = Process.GetProcessesByName("Mixmaster"); if (running.Length != 1) throw new IOException("연결할 게임을 한 개 실행한 뒤 다시 눌러 주세요."); status.Text = "모바일 연결 준비 중…"; await MobileLauncherSupport.Start(user.Text.Trim(), password.Text, running[0].Id); status.Text = "모바일 연결 준비 완료 · 휴대폰에서 같은 게임 계정으로 로그인하세요."; OpenSite("/mobile/"); } catch (Exception exception) { ShowFeatureError(exception); }
            finally { SetBusy(false); }
        };
        Button shop = UtilityButton(extras, "캐시샵", 18, 135, 146, 29); shop.Click += delegate { OpenSite("/brasserie-shop.php"); };
        Button ranking = UtilityButton(extras, "랭킹", 178, 135, 146, 29); ranking.Click += delegate { OpenSite("/brasserie-ranking.php"); };
        Button guideSite = UtilityButton(extras, "가이드", 338, 135, 144, 29); guideSite.Click += delegate { OpenSite("/#guide"); };
        notifyCompletion = UtilityCheck(extras, "완료 알림", 18, 181, 114, preferences.Notifications);
        autoLaunch = UtilityCheck(extras, "패치 후 실행", 145, 181, 143, preferences.AutoLaunch);
        rememberPosition = UtilityCheck(extras, "창 위치 기억", 304, 181, 168, preferences.RememberPosition);
        extraTips.SetToolTip(autoLaunch, "아이디와 비밀번호가 입력되어 있으면 패치 완료 후 게임을 실행합니다.");
        extraTips.SetToolTip(repairButton, "설치된 파일을 검사하고 누락·손상된 파일만 다시 받습니다. 실행 중인 게임을 먼저 닫아 주세요.");
        // Any option change saves all preferences, because SavePreferences copies every checkbox
        // state.
        foreach (CheckBox box in new[] { notifyCompletion, autoLaunch, rememberPosition }) box.CheckedChanged += delegate { SavePreferences(); };
        repairButton.Click += async delegate {
            if (busy) return;
            if (!folderChosen && !ChooseInstallFolder()) return;
            // Mirrors Prepare but calls RepairClient and never auto-launches.
            SetBusy(true); didTransfer = false;
            try { version = await IntegratedLauncher.RepairClient(new Progress<string>(ReportProgress), null); status.Text = "파일 검사·복구 완료 · " + version; NotifyCompletion("게임 파일 검사·복구가 완료되었습니다."); }
            catch (Exception exception) { ShowFeatureError(exception); } finally { SetBusy(false); }
        };
        openFolder.Click += delegate { try { if (!folderChosen || !Directory.Exists(IntegratedLauncher.GameRoot)) throw new IOException("클라이언트 설치 폴더를 먼저 선택해 주세요."); Process.Start(new ProcessStartInfo("explorer.exe", IntegratedLauncher.GameRoot) { UseShellExecute = true }); } catch (Exception exception) { ShowFeatureError(exception); } };
        // explorer's /select argument opens the Diagnostics folder with the new file highlighted.
        diagnostic.Click += delegate { try { string file = SaveDiagnostic(); status.Text = "오류 진단 파일을 저장했습니다."; Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true }); } catch (Exception exception) { ShowFeatureError(exception); } };
        if (preview) { repairButton.Enabled = openFolder.Enabled = diagnostic.Enabled = notifyCompletion.Enabled = autoLaunch.Enabled = rememberPosition.Enabled = false; }
        // Shrinking the status label keeps it from overlapping the transfer line. At its shifted
        // top of 577, it now ends at 607 instead of 625, above transferDetails at 612.
        status.Height = 30;
        transferDetails = new Label { Bounds = new Rectangle(589, 612, 334, 23), Font = new Font("맑은 고딕", 8), ForeColor = Color.FromArgb(82, 104, 138), Text = preview ? "다운로드 용량 · 속도 · 남은 시간" : "" };
        Controls.Add(transferDetails);
        // The Progress<T> is created on the UI thread, so reports are posted back to it. A zero
        // Total means the size is unknown and shows a marquee, and Percent is clamped to 0–100
        // before it reaches the progress bar.
        IntegratedLauncher.TransferProgress = new Progress<TransferStatus>(p => { if (IsDisposed) return; didTransfer = true; progress.Style = p.Total > 0 ? ProgressBarStyle.Blocks : ProgressBarStyle.Marquee; progress.Value = Math.Max(0, Math.Min(100, p.Percent)); transferDetails.Text = LauncherExtras.TransferText(p); extraTips.SetToolTip(transferDetails, transferDetails.Text); });
        UpdateRunningGames();
        if (!preview) {
            // The tray icon stays hidden until the first completion balloon makes it visible.
            // Clicking the balloon brings the form back.
            notificationIcon = new NotifyIcon { Icon = Icon ?? SystemIcons.Information, Text = "브라세리 접속기", Visible = false };
            notificationIcon.BalloonTipClicked += delegate { Show(); Activate(); };
            // Polls the game count every 5 seconds and server info every 30 seconds.
            gameTimer = new Timer { Interval = 5000 }; gameTimer.Tick += delegate { UpdateRunningGames(); }; gameTimer.Start();
            serverTimer = new Timer { Interval = 30000 }; serverTimer.Tick += async delegate { await RefreshServerInfo(); }; serverTimer.Start();
            Shown += async delegate { RestorePosition(); await RefreshServerInfo(); };
            // The earlier busy handler sets Cancel before this one runs, so the position is saved
            // only on a close that goes through. HasPosition mirrors the checkbox, so unchecking
            // it stops the restore.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!e.Cancel && !busy) { preferences.HasPosition = rememberPosition.Checked; preferences.X = Left; preferences.Y = Top; SavePreferences(); } };
        }
        // Clearing TransferProgress stops further progress reports from reaching this form after
        // it closes.
        FormClosed += delegate { if (gameTimer != null) gameTimer.Dispose(); if (serverTimer != null) serverTimer.Dispose(); if (notificationIcon != null) notificationIcon.Dispose(); extraTips.Dispose(); IntegratedLauncher.TransferProgress = null; };
    }
    private TextBox ExtraTextBox(string text) { return new TextBox { Bounds = new Rectangle(8, 7, 445, 237), Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(22, 35, 55), ForeColor = Color.FromArgb(231, 238, 248), Font = new Font("맑은 고딕", 10), ScrollBars = ScrollBars.Vertical, Text = text }; }
    private Button UtilityButton(Control parent, string text, int x, int y, int w, int h) { Button button = new Button { Text = text, Bounds = new Rectangle(x, y, w, h), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 78, 111), ForeColor = Color.White, Cursor = Cursors.Hand, Font = new Font("맑은 고딕", 9) }; button.FlatAppearance.BorderSize = 0; parent.Controls.Add(button); return button; }
    private CheckBox UtilityCheck(Control parent, string text, int x, int y, int width, bool selected) { CheckBox box = new CheckBox { Text = text, Bounds = new Rectangle(x, y, width, 25), ForeColor = Color.White, Checked = selected, Font = new Font("맑은 고딕", 9) }; parent.Controls.Add(box); return box; }
    /// <summary>
    /// Rebuilds the list as the placeholder followed by each profile's user in stored order. It
    /// selects the requested id if present, otherwise the placeholder.
    /// </summary>
    private void ReloadProfiles(string selected) { reloadingProfiles = true; profilePicker.Items.Clear(); profilePicker.Items.Add("계정 프로필 선택"); foreach (AccountProfile profile in preferences.Profiles) profilePicker.Items.Add(profile.User); profilePicker.SelectedIndex = selected != null && profilePicker.Items.Contains(selected) ? profilePicker.Items.IndexOf(selected) : 0; reloadingProfiles = false; }
    /// <summary>
    /// The null checks let it run before the option checkboxes are created. Save failures are
    /// reported in the status line and never thrown.
    /// </summary>
    private void SavePreferences() { if (extrasPreview || preferences == null) return; preferences.Notifications = notifyCompletion == null ? preferences.Notifications : notifyCompletion.Checked; preferences.AutoLaunch = autoLaunch == null ? preferences.AutoLaunch : autoLaunch.Checked; preferences.RememberPosition = rememberPosition == null ? preferences.RememberPosition : rememberPosition.Checked; try { LauncherExtras.Save(preferences); } catch (IOException) { status.Text = "접속기 설정을 저장하지 못했습니다."; } catch (UnauthorizedAccessException) { status.Text = "접속기 설정 폴더의 쓰기 권한을 확인해 주세요."; } }
    private async Task RefreshServerInfo()
    {
        // The form may already be disposed when a timer tick arrives, so the request is skipped.
        if (infoLoading || IsDisposed) return;
        infoLoading = true;
        try {
            string json;
            using (NetworkClient client = new NetworkClient()) {
                client.Encoding = Encoding.UTF8;
                // The no-cache policy and the tick-based query value both keep intermediate caches
                // from serving an old response.
                client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                json = await client.DownloadStringTaskAsync(IntegratedLauncher.Portal + "/launcher/launcher-info.php?t=" + DateTime.UtcNow.Ticks);
            }
            // Responses over 131072 characters are rejected before parsing.
            if (json.Length > 131072) throw new InvalidDataException("서버 안내가 너무 깁니다.");
            // The ArgumentException and InvalidOperationException handlers below catch JSON that
            // fails to parse or map.
            LauncherServerInfo info = new JavaScriptSerializer().Deserialize<LauncherServerInfo>(json);
            if (info == null) throw new InvalidDataException("서버 안내를 확인할 수 없습니다.");
            if (IsDisposed) return;
            // Maintenance takes priority over the online flag, and an offline server also shows
            // the maintenance text.
            serverState.Text = info.maintenance ? "● 서버 점검 중" : (info.server_online ? "● 서버 정상 운영 중" : "● 서버 점검 중");
            // Green only when the server is online and not in maintenance; otherwise amber.
            serverState.ForeColor = info.server_online && !info.maintenance ? Color.FromArgb(38, 124, 83) : Color.FromArgb(169, 107, 39);
            string tip = info.message ?? "";
            DateTime until;
            // maintenance_until is parsed with the current culture. An unparsable value simply
            // omits the end time from the tooltip.
            if (info.maintenance && DateTime.TryParse(info.maintenance_until, out until)) tip += "\r\n점검 종료 예정: " + until.ToLocalTime().ToString("MM.dd HH:mm");
            extraTips.SetToolTip(serverState, tip);
            // An empty or whitespace-only events field shows a default "no events" message.
            eventsText.Text = string.IsNullOrWhiteSpace(info.events) ? "현재 등록된 이벤트 일정이 없습니다.\r\n새 일정이 등록되면 여기에 표시됩니다." : info.events;
        } catch (WebException) { if (!IsDisposed) { serverState.Text = "● 서버 상태 확인 불가"; serverState.ForeColor = Color.Gray; } }
        catch (InvalidDataException) { if (!IsDisposed) serverState.Text = "● 서버 안내 확인 필요"; }
        catch (ArgumentException) { if (!IsDisposed) serverState.Text = "● 서버 안내 확인 필요"; }
        catch (InvalidOperationException) { if (!IsDisposed) serverState.Text = "● 서버 안내 확인 필요"; }
        finally { infoLoading = false; }
    }
    /// <summary>
    /// Restores the saved location only if at least 200x150 pixels of the window would land inside
    /// some screen's working area. A position left on a monitor that is no longer attached
    /// intersects nothing, so the form keeps its centred start.
    /// </summary>
    private void RestorePosition()
    {
        if (!preferences.RememberPosition || !preferences.HasPosition) return;
        Rectangle proposed = new Rectangle(preferences.X, preferences.Y, Width, Height);
        if (Screen.AllScreens.Any(screen => { Rectangle visible = Rectangle.Intersect(screen.WorkingArea, proposed); return visible.Width >= 200 && visible.Height >= 150; })) { StartPosition = FormStartPosition.Manual; Location = proposed.Location; }
    }
    private void UpdateRunningGames()
    {
        if (runningGames == null || IsDisposed) return;
        int count = IntegratedLauncher.RunningGameCount();
        // The limit shown is 2, and the text turns orange once the count reaches it.
        runningGames.Text = "실행 중 " + count + " / 2 · 창모드"; runningGames.ForeColor = count >= 2 ? Color.FromArgb(171, 91, 48) : Color.FromArgb(90, 105, 129);
        // This is the final word on login availability, because SetBusy calls this method last.
        login.Enabled = !busy && folderChosen && count < 2;
        if (repairButton != null) repairButton.Enabled = !extrasPreview && !busy && folderChosen && count == 0;
    }
    /// <summary>
    /// Shows each patch message and turns it into a percentage when it carries a "파일 확인 n / m" or
    /// "클라이언트 확인 n / m" counter.
    /// </summary>
    private void ReportProgress(string text)
    {
        if (IsDisposed) return;
        status.Text = text;
        Match match = Regex.Match(text, @"(?:파일 확인|클라이언트 확인) (\d+) / (\d+)");
        // Multiplies as long so large counts cannot overflow. For example, 37 / 120 gives 3700 /
        // 120 = 30 percent, and a total of 0 gives 0.
        if (match.Success) { int current = int.Parse(match.Groups[1].Value), total = int.Parse(match.Groups[2].Value); progress.Style = ProgressBarStyle.Blocks; progress.Value = total > 0 ? Math.Min(100, (int)(current * 100L / total)) : 0; }
    }
    /// <summary>
    /// Only alerts when the tray icon exists (outside preview), the option is checked and a
    /// transfer happened. The balloon shows for 7000 ms with the system asterisk sound.
    /// </summary>
    private void NotifyCompletion(string text) { if (notificationIcon == null || !notifyCompletion.Checked || !didTransfer) return; notificationIcon.Visible = true; notificationIcon.BalloonTipTitle = "브라세리"; notificationIcon.BalloonTipText = text; notificationIcon.BalloonTipIcon = ToolTipIcon.Info; notificationIcon.ShowBalloonTip(7000); System.Media.SystemSounds.Asterisk.Play(); }
    /// <summary>
    /// Records the failure for SaveDiagnostic, then shows it in both the status line and a warning
    /// box.
    /// </summary>
    private void ShowFeatureError(Exception exception) { lastIssue = exception.GetType().Name + ": " + exception.Message; status.Text = exception.Message; MessageBox.Show(this, exception.Message, "브라세리", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    private string SaveDiagnostic()
    {
        // Writes a plain-text report under %LOCALAPPDATA%\BrasserieLauncher\Diagnostics and
        // returns its path.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasserieLauncher", "Diagnostics"); Directory.CreateDirectory(directory);
        // The second-level timestamp keeps the file names of successive reports apart.
        string file = Path.Combine(directory, "brasserie-diagnostic-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        StringBuilder diagnostic = new StringBuilder();
        diagnostic.AppendLine("브라세리 접속기 진단"); diagnostic.AppendLine("시간: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); diagnostic.AppendLine("접속기: " + Application.ProductVersion);
        diagnostic.AppendLine("Windows: " + Environment.OSVersion); diagnostic.AppendLine("게임 실행 수: " + IntegratedLauncher.RunningGameCount());
        diagnostic.AppendLine("설치 폴더: " + IntegratedLauncher.GameRoot); diagnostic.AppendLine("서버 안내: " + serverState.Text);
        // The version file's content is included only if it matches the expected version pattern.
        // Anything else is left out.
        string versionFile = Path.Combine(IntegratedLauncher.GameRoot, "mixmaster.cfg"); if (File.Exists(versionFile)) { string gameVersion = File.ReadAllText(versionFile, Encoding.ASCII).Trim(); if (Regex.IsMatch(gameVersion, @"^(?:ver)?[0-9]+\.[0-9]{5}$")) diagnostic.AppendLine("게임 버전: " + gameVersion); }
        string[] files = { "Mixmaster.exe", "TESTE.dll", "Brasserie.dll", "ina_probe.dll", @"Data/script/item.sct", @"Data/interface/game.ace" };
        // Each listed file is reported with its size and SHA-256, or marked as missing. Forward
        // slashes are converted to the platform separator before the lookup.
        foreach (string relative in files) { string path = Path.Combine(IntegratedLauncher.GameRoot, relative.Replace('/', Path.DirectorySeparatorChar)); diagnostic.AppendLine(relative + ": " + (File.Exists(path) ? "크기=" + new FileInfo(path).Length + " SHA256=" + IntegratedLauncher.Hash(path) : "없음")); }
        string scrubbedIssue = lastIssue;
        // The password is replaced before the id, so an id that occurs inside the password cannot
        // leave part of the password behind.
        if (password.TextLength > 0) scrubbedIssue = scrubbedIssue.Replace(password.Text, "[비밀번호 제외]");
        if (user.TextLength > 0) scrubbedIssue = scrubbedIssue.Replace(user.Text, "[아이디 제외]");
        diagnostic.AppendLine("최근 오류: " + scrubbedIssue);
        diagnostic.AppendLine("계정 비밀번호·인증 요청·게임 실행 인자는 수집하지 않습니다.");
        // Written as UTF-8 without a BOM. The returned path feeds explorer's /select.
        File.WriteAllText(file, diagnostic.ToString(), new UTF8Encoding(false)); return file;
    }
    /// <summary>
    /// Shared text and button colours used by LabelText, Input and ButtonAt.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(38, 54, 80), Blue = Color.FromArgb(73, 108, 165);
}
