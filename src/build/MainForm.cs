using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using static TorneBex.Localizer;

namespace TorneBex {
// The launcher window.
public class MainForm : Form {
    /// <summary>
    /// Both addresses are used as raw prefixes: UpdateAt gets "status", "manifest.json" or
    /// "files/…" appended directly, so it needs a trailing slash, and LoginAt is split at ':' into
    /// host and port.
    /// </summary>
    public static string UpdateAt = ConfigurationManager.AppSettings["update"], LoginAt = ConfigurationManager.AppSettings["login"];
    /// <summary>
    /// Holds Folder, Lang, Account and Password as string values; the key is created if absent.
    /// </summary>
    static RegistryKey Settings = Registry.CurrentUser.CreateSubKey(@"Software\GarveZo");
    /// <summary>
    /// start makes the first clean check end in Play; install is set by each finished Run and picks
    /// between downloading and re-checking; a non-null token replaces account and password at
    /// login; man is the last manifest fetched and supplies the build number.
    /// </summary>
    bool start, install; string token = Program.UrlToken; Manifest man;
    /// <summary>
    /// Read and written by both the UI thread and Run's worker; stop is only polled between files,
    /// so the file in progress still completes.
    /// </summary>
    public volatile bool Busy, stop;
    public string Folder = Setting("Folder");
    /// <summary>
    /// Replaced by each Outdated pass and shrunk by Download; Play refuses to start the game while
    /// it is non-empty.
    /// </summary>
    public List<ManifestFile> Todo = new();
    public Label server = new(), folderText = new(), status = new();
    public Button main = new(), change = new(), verify = new(), logButton = new(), play = new();
    public ComboBox lang = new(), res = new();
    public TextBox account = new(), password = new(), log = new();
    public CheckBox remember = new(), fullscreen = new();
    ThinBar bar = new();

    public MainForm(bool start) {
        // Language precedence is the launch URL, then the saved setting, then "en".
        this.start = start; Lang = Program.UrlLang ?? Setting("Lang") ?? "en";
        SetClientSizeCore(560, 300);
        Add(server, 16, 12, 528, "Checking the server…"); Add(new Label(), 16, 44, 100, "Game folder"); Add(folderText, 120, 44, 280).Height = 40;
        Add(change, 404, 40, 140).Click += (s, e) => ChooseFolder();
        Add(new Label(), 16, 96, 100, "Language"); Add(lang, 120, 92, 80, Lang);
        Add(new Label(), 16, 128, 100, "Account"); Add(account, 120, 124, 140); Add(password, 270, 124, 140); Add(remember, 420, 124, 124, "remember");
        Add(new Label(), 120, 148, 140, "account name"); Add(new Label(), 270, 148, 140, "password");
        Add(new Label(), 16, 180, 100, "Display"); Add(fullscreen, 270, 176, 200, "fullscreen");
        Add(res, 120, 176, 140).Items.AddRange(new[] { "1024x768", "1280x720", "1366x768", "1600x900", "1920x1080" });
        Add(status, 16, 208, 528).Height = 32; Add(bar, 16, 244, 528);
        Add(main, 16, 258, 150, "Check for updates"); Add(verify, 172, 258, 120, "Verify files"); Add(logButton, 298, 258, 120, "Show log"); Add(play, 434, 258, 110, "PLAY");
        Add(log, 16, 300, 528).Multiline = true; log.Height = 160; log.Visible = false;
        password.UseSystemPasswordChar = true;
        account.Text = Setting("Account"); remember.Checked = account.Text != "";
        // The pattern matches only when the value exists; it holds base64 of DPAPI-protected UTF-8
        // bytes, which only the same Windows user can unprotect.
        if (Setting("Password") is string saved) password.Text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser));
        // The main button has three roles: while busy it requests a stop, with no folder it opens
        // the chooser, otherwise it downloads if the last run left install set and only re-checks
        // if not.
        main.Click += (s, e) => { if (Busy) stop = true; else if (Folder == null) ChooseFolder(); else Run(false, install); };
        verify.Click += (s, e) => {
            if (Folder == null) Status("Choose the game folder first.");
            else if (!Busy && MessageBox.Show(this, Translate("Check every installed file against its checksum?\r\n\r\nThis reads all 4.2 GB and takes a few minutes. Anything damaged or incomplete is re-downloaded.\r\n\r\nUse this if the game fails to start or reports missing or broken data."), Translate("RF Online - verify files"), MessageBoxButtons.YesNo) == DialogResult.Yes) Run(true, true);
        };
        // 476 is the 300-pixel window plus room for the 160-pixel log placed at y = 300.
        logButton.Click += (s, e) => { log.Visible ^= true; logButton.Text = Translate(log.Visible ? "Hide log" : "Show log"); SetClientSizeCore(560, log.Visible ? 476 : 300); };
        // Choosing a language restarts the program rather than retranslating the open window.
        lang.SelectionChangeCommitted += (s, e) => ChooseLang((string)lang.SelectedItem);
        res.SelectionChangeCommitted += (s, e) => Status(SaveDisplay());
        fullscreen.Click += (s, e) => Status(SaveDisplay());
        play.Click += (s, e) => Play();
        ShowFolder();
    }
    /// <summary>
    /// Keeps the control's default height, translates the caption, and returns the control typed so
    /// callers can chain Height or Click.
    /// </summary>
    T Add<T>(T c, int x, int y, int w, string text = "") where T : Control {
        c.SetBounds(x, y, w, c.Height); c.Text = Translate(text); Controls.Add(c); return c;
    }
    /// <summary>
    /// Null when the value is missing or is not a string.
    /// </summary>
    static string Setting(string name) { return Settings.GetValue(name) as string; }
    /// <summary>
    /// Null deletes the value, and a missing value raises no error.
    /// </summary>
    static void Save(string name, string v) { if (v == null) Settings.DeleteValue(name, false); else Settings.SetValue(name, v); }
    /// <summary>
    /// BeginInvoke queues the action, so a worker's call returns before the UI has changed; on the
    /// UI thread the action runs at once.
    /// </summary>
    void Ui(Action a) { if (InvokeRequired) BeginInvoke(a); else a(); }
    void Log(string s) { Ui(() => log.AppendText(s + "\r\n")); }
    /// <summary>
    /// Translates and shows the text, and also writes it to the log.
    /// </summary>
    void Status(string s) { Ui(() => { status.Text = s = Translate(s); Log(s); }); }

    protected override void OnLoad(EventArgs e) {
        // The status fetch runs on a worker so the window appears without waiting; a known folder
        // triggers a check that downloads nothing.
        base.OnLoad(e); Task.Run(() => { string s = Translate(ServerStatus()); Ui(() => server.Text = s); });
        if (Folder != null) Run(false, false);
    }
    public string ServerStatus() {
        // Only the exact body "open" counts as online; any other body means a problem, and any
        // exception, including a malformed address, means unreachable.
        try { return new WebClient().DownloadString(UpdateAt + "status") == "open" ? "Server online · world open" : "Server problem · world closed"; }
        catch { return "Server unreachable"; }
    }

    void ShowFolder() {
        // ?? binds looser than +, so a chosen folder is shown alone and only the null case gets
        // the two-line hint.
        folderText.Text = Folder ?? Translate("Not chosen yet") + "\r\n" + Translate("Pick an empty folder, or your existing RF Online folder.");
        change.Text = Translate(Folder == null ? "Choose game folder" : "Change");
        if (Folder == null) Status("Choose where the game should live, then press the button.");
    }
    void ChooseFolder() {
        var d = new FolderBrowserDialog { Description = Translate("Choose where RF Online should be installed") };
        // The folder is used only when the dialog returns OK and the confirmation is answered Yes.
        if (d.ShowDialog(this) == DialogResult.OK && MessageBox.Show(this, Confirm(d.SelectedPath), Translate("RF Online - confirm game folder"), MessageBoxButtons.YesNo) == DialogResult.Yes) UseFolder(d.SelectedPath);
    }
    /// <summary>
    /// An existing RF_Online.bin marks a reusable installation; otherwise the top-level files and
    /// folders are counted, e.g. 3 entries add "(3 item(s))" to the question.
    /// </summary>
    public static string Confirm(string dir) {
        if (File.Exists(Path.Combine(dir, "RF_Online.bin"))) return Translate("Use the RF Online installation already in this folder?") + "\r\n\r\n" + Translate("Only missing or outdated files will be downloaded. Your settings and key bindings are left untouched.");
        int n = Directory.GetFileSystemEntries(dir).Length;
        return Translate("Install RF Online into this folder?") + "\r\n\r\n" + Translate("About 4.2 GB will be downloaded.")
            + (n > 0 ? "\r\n\r\n" + Translate("Note: this folder is not empty (") + n + Translate(" item(s)). Nothing existing is deleted, but a new game folder is usually tidier.") : "");
    }
    public void UseFolder(string dir) { Save("Folder", Folder = dir); ShowFolder(); Run(false, false); }

    public void Run(bool verify, bool download) {
        Busy = true; stop = false; main.Text = Translate("Stop");
        Task.Run(() => {
            string end = null;
            try {
                if ((Todo = Outdated(verify)).Count > 0 && download) {
                    int failed = Download();
                    // E.g. stopping with 4 files left gives "4 file(s) still need downloading.";
                    // failures give the retry hint, and a clean download leaves end null.
                    end = stop ? Todo.Count + Translate(" file(s) still need downloading.") : failed > 0 ? failed + Translate(" file(s) failed - press Check for updates to retry") : null;
                    // The re-check compares sizes only, even after verification, so it is fast.
                    if (end == null) Todo = Outdated(false);
                }
            } catch (Exception e) { end = Translate("Check failed: ") + e.Message; }
            Ui(() => {
                // With no error, install follows whether files remain; after an error it follows
                // stop, so a stopped download offers Install while a failed one offers Check for
                // updates.
                Busy = false; install = end == null ? Todo.Count > 0 : stop; main.Text = Translate(install ? "Install" : "Check for updates"); ReadDisplay();
                if (end != null) Status(end);
                else if (install) Status(Todo.Count + " " + Translate("files to download") + "\r\n" + Translate("An update is required before you can play."));
                else { Status(Translate("Game is up to date") + " · " + Translate("build") + " " + man.build + "\r\n" + Translate("Enter your account, then press PLAY.")); if (start) { start = false; Play(); } }
            });
        });
    }
    /// <summary>
    /// Downloads the manifest, refreshes the language list and keeps the files that need
    /// downloading. Files for another language are skipped, a missing file is always kept, and an
    /// existing file flagged "keep" never is, so its local edits survive. Otherwise a plain check
    /// compares sizes and verification compares SHA-256.
    /// </summary>
    List<ManifestFile> Outdated(bool verify) {
        Status("Fetching file list...");
        man = new JavaScriptSerializer().Deserialize<Manifest>(new WebClient().DownloadString(UpdateAt + "manifest.json"));
        Ui(() => { lang.Items.Clear(); lang.Items.AddRange(man.languages.ToArray()); lang.SelectedItem = Lang; });
        return man.files.FindAll(f => {
            if (!string.IsNullOrEmpty(f.lang) && f.lang != Lang) return false;
            Status(Translate(verify ? "Verifying " : "Checking ") + f.path); var fi = new FileInfo(Local(f));
            if (!fi.Exists || (f.flags ?? "").Contains("keep")) return !fi.Exists;
            if (!verify) return fi.Length != f.size;
            // BitConverter gives "AB-CD-…"; dropping the dashes leaves hex, compared ignoring
            // case.
            using (var s = fi.OpenRead()) return string.Compare(BitConverter.ToString(SHA256.Create().ComputeHash(s)).Replace("-", ""), f.sha256, true) != 0;
        });
    }
    /// <summary>
    /// dest, when present, overrides where the file lands, while path still names it on the server.
    /// </summary>
    string Local(ManifestFile f) { return Path.Combine(Folder, string.IsNullOrEmpty(f.dest) ? f.path : f.dest); }
    int Download() {
        // total starts at 1 so the progress division never hits zero. E.g. files of 300 and 700
        // bytes give total 1001, and after the first the bar is at 300 × Maximum / 1001.
        long total = 1, done = 0; int failed = 0; Todo.ForEach(f => total += f.size);
        foreach (var f in Todo.ToArray()) try {
            if (stop) break;
            Directory.CreateDirectory(Path.GetDirectoryName(Local(f))); new WebClient().DownloadFile(UpdateAt + "files/" + f.path, Local(f));
            Todo.Remove(f); Log(f.path); done += f.size; int v = (int)(done * bar.Maximum / total); Ui(() => bar.Value = v);
        } catch (Exception e) { failed++; Log(f.path + ": " + e.Message); }
        return failed;
    }

    public void ChooseLang(string l) {
        // The new instance gets this process's id after --after=, and this window then closes.
        Save("Lang", l); Process.Start(typeof(MainForm).Assembly.Location, "--after=" + Process.GetCurrentProcess().Id); Close();
    }

    /// <summary>
    /// Checks run in order: folder, pending files, credentials, game binary. Pending files that all
    /// belong to the current language get a language message, and anything else pending gets the
    /// update dialog. A URL token skips the account and password check. Credentials are saved or
    /// cleared by remember before logging in on a worker.
    /// </summary>
    public void Play() {
        if (Folder == null) Status("Choose the game folder first.");
        else if (Todo.Count > 0 && Todo.TrueForAll(f => f.lang == Lang)) Status(string.Format(Translate("The {0} language files are not installed yet."), Lang));
        else if (Todo.Count > 0) MessageBox.Show(this, string.Format(Translate("A game update is available (build {0}).\r\nUpdate before playing - a client that is behind the server will misbehave."), man.build), Translate("RF Online - update required"));
        else if (token == null && (account.Text == "" || password.Text == "")) Status("Enter your account name and password.");
        else if (!File.Exists(Path.Combine(Folder, "RF_Online.bin"))) Status("RF_Online.bin not found in the game folder.");
        else {
            Save("Account", remember.Checked ? account.Text : null);
            Save("Password", remember.Checked ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password.Text), null, DataProtectionScope.CurrentUser)) : null);
            // Sends "TOKEN <token>" or "LOGIN <account> <password>" as one space-separated line.
            string line = token != null ? "TOKEN " + token : "LOGIN " + account.Text + " " + password.Text;
            Task.Run(() => Status(Login(line)));
        }
    }
    /// <summary>
    /// Sends one line and waits up to 10 seconds for one reply line. A reply starting "OK "
    /// launches the game with the rest as arguments; "BUSY" means already logged in, and any other
    /// reply means wrong credentials. Connection errors report the innermost exception's message.
    /// </summary>
    public string Login(string line) {
        try {
            string[] at = LoginAt.Split(':');
            using (var c = new TcpClient(at[0], int.Parse(at[1]))) {
                new StreamWriter(c.GetStream()) { AutoFlush = true }.Write(line + "\n");
                // a is null on timeout and "" when the server closed without a line.
                var r = new StreamReader(c.GetStream()).ReadLineAsync(); string a = r.Wait(10000) ? r.Result ?? "" : null;
                if (a == null || !a.StartsWith("OK ")) return Translate("Login failed: ") + Translate(a == null ? "timed out waiting for the login server" : a == "" ? "login server closed the connection" : a == "BUSY" ? "that account is already logged in" : "wrong account name or password");
                // UseShellExecute false starts the .bin directly rather than through a file
                // association, with the game folder as working directory.
                Process.Start(new ProcessStartInfo(Path.Combine(Folder, "RF_Online.bin"), a.Substring(3)) { WorkingDirectory = Folder, UseShellExecute = false });
                return Translate("Game started - have fun");
            }
        } catch (Exception e) { return Translate("Login failed: ") + e.GetBaseException().Message; }
    }

    /// <summary>
    /// "" when no folder is set, so File.Exists fails and the display methods bail out.
    /// </summary>
    string Ini() { return Folder == null ? "" : Path.Combine(Folder, "R3Engine.ini"); }
    /// <summary>
    /// Case-insensitive and multiline: matches "key=" at a line start and captures the rest of that
    /// line.
    /// </summary>
    static Regex Key(string key) { return new Regex("(?im)^" + key + @"=([^\r\n]*)"); }
    /// <summary>
    /// A missing key yields "".
    /// </summary>
    static string Get(string t, string key) { return Key(key).Match(t).Groups[1].Value; }
    /// <summary>
    /// Replaces every matching line; if the key is absent the text is returned unchanged and no
    /// line is added.
    /// </summary>
    static string Put(string t, string key, string v) { return Key(key).Replace(t, key + "=" + v); }
    void ReadDisplay() {
        if (!File.Exists(Ini())) return;
        // E.g. ScreenXSize=1280 and ScreenYSize=720 select "1280x720"; fullscreen is ticked only
        // for exactly "TRUE".
        string t = File.ReadAllText(Ini()); res.SelectedItem = Get(t, "ScreenXSize") + "x" + Get(t, "ScreenYSize"); fullscreen.Checked = Get(t, "FullScreen") == "TRUE";
    }
    /// <summary>
    /// Returns messages for Status to translate. E.g. "1920x1080" splits into 1920 and 1080, and
    /// the three keys are rewritten in the file's existing text.
    /// </summary>
    public string SaveDisplay() {
        if (!File.Exists(Ini())) return "Install the game first.";
        if (res.SelectedItem == null) return "Pick a resolution.";
        try {
            string[] r = $"{res.SelectedItem}".Split('x');
            File.WriteAllText(Ini(), Put(Put(Put(File.ReadAllText(Ini()), "ScreenXSize", r[0]), "ScreenYSize", r[1]), "FullScreen", fullscreen.Checked ? "TRUE" : "FALSE"));
            return "Display saved - takes effect next time the game starts.";
        } catch (Exception e) { return Translate("Could not write R3Engine.ini:\r\n") + e.Message; }
    }
}
}
