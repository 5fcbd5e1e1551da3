/*
 * Drives MainForm against the stub servers in xUnit tests, starting an open update server on 5890,
 * a closed one on 5892 and a login server on 5891 once per class. Open writes the registry
 * settings the constructor reads, points the static addresses at the stubs, shows the form and
 * waits out its startup check. Installed builds on Open with a fresh temporary folder and presses
 * the main button to install everything. Until pumps Windows messages, because the form's Ui calls
 * only land when the message queue is processed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TorneBex {
// The launcher's jobs against the stand-ins.
public class Jobs {
    static Jobs() { Stubs.UpdateServer("http://127.0.0.1:5890/", false); Stubs.UpdateServer("http://127.0.0.1:5892/", true); Stubs.LoginServer(5891); }
    /// <summary>
    /// Polls at most 2000 times with 9 ms sleeps, about 18 seconds, and returns silently on
    /// timeout, leaving the following assertions to fail.
    /// </summary>
    static void Until(Func<bool> done) { for (int i = 0; i < 2000 && !done(); i++) { Thread.Sleep(9); Application.DoEvents(); } }
    /// <summary>
    /// While a run is in progress this click requests a stop instead of starting one.
    /// </summary>
    static MainForm Press(MainForm f) { f.main.PerformClick(); Until(() => !f.Busy); return f; }
    static MainForm Open(string folder = null, string lang = "en") {
        // Settings are written before the form is built because its constructor reads them.
        var k = Registry.CurrentUser.CreateSubKey(@"Software\GarveZo"); k.SetValue("Lang", lang); k.DeleteValue("Folder", false);
        if (folder != null) k.SetValue("Folder", folder);
        MainForm.UpdateAt = "http://127.0.0.1:5890/"; MainForm.LoginAt = "127.0.0.1:5891"; var f = new MainForm(false); f.Show(); Until(() => !f.Busy); return f;
    }
    /// <summary>
    /// The new folder is empty, so Open's check leaves install set and Press downloads every listed
    /// file.
    /// </summary>
    static MainForm Installed(string lang = "en") { return Press(Open(Path.GetTempPath() + Guid.NewGuid(), lang)); }

    [Fact] public void StartFromTheWebsite() {
        // Installs Russian into a folder, then opens a form on it so the stub addresses are set
        // again before Program.Main starts.
        string log = Open(Installed("ru").Folder).Folder + "/game.log"; MainForm f = null;
        new Thread(() => Program.Main(new[] { "tornebex://play/?lang=ru&t=webtoken_tester_00002" })).Start();
        // A form owned by another thread is the one Program.Main created.
        Until(() => File.Exists(log) && (f = Application.OpenForms.OfType<MainForm>().FirstOrDefault(w => w.InvokeRequired)) != null);
        // Clears the URL values so later forms do not inherit the token or language.
        f.Invoke((Action)f.Close); Program.UrlLang = Program.UrlToken = null;
        Assert.Equal("ИГРАТЬ", f.play.Text); Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes\tornebex"));
    }

    [Fact] public void ServerStatus() {
        var f = Open(); Assert.Contains("open", f.ServerStatus()); MainForm.UpdateAt = "http://127.0.0.1:5892/";
        // "x" is not a usable URL, so the request throws and the unreachable text comes back.
        Assert.Contains("closed", f.ServerStatus()); MainForm.UpdateAt = "x"; Assert.Contains("unreachable", f.ServerStatus());
    }

    [Fact] public void GameFolder() {
        var f = Open(); string d = Installed().Folder; Assert.StartsWith("Use the", MainForm.Confirm(d)); File.Delete(d + "/RF_Online.bin");
        // Deleting the game binary leaves 3 top-level entries; a new form reads the saved folder
        // back from the registry.
        Assert.Contains("(3 item(s))", MainForm.Confirm(d)); f.UseFolder(d); Assert.Equal(d, new MainForm(false).folderText.Text);
    }

    [Fact] public void CheckAndInstall() {
        // The first click starts the install and Press's click stops it, leaving 4 files.
        var f = Open(Path.GetTempPath() + Guid.NewGuid()); f.main.PerformClick(); Assert.StartsWith("4 file(s) still", Press(f).status.Text);
        Assert.StartsWith("Game is up to date", Press(f).status.Text); string d = f.Folder + "/";
        // Appending changes data.edf's size, the ini is flagged keep and ignored, and the deleted
        // text.dat is listed by its manifest path lang/en/text.dat.
        File.AppendAllText(d + "data.edf", "x"); File.AppendAllText(d + "R3Engine.ini", "x"); File.Delete(d + "text.dat");
        Assert.Equal("data.edf lang/en/text.dat", string.Join(" ", Press(f).Todo.Select(x => x.path).OrderBy(x => x)));
    }

    [Fact] public void Verify() {
        // The replacement has the same length as the expected content, so only verification's hash
        // comparison can catch it.
        var f = Installed(); string data = f.Folder + "/data.edf"; File.WriteAllText(data, "RF Online data 9999\n");
        f.Run(true, true); Until(() => !f.Busy); Assert.Equal("RF Online data 0001\n", File.ReadAllText(data));
    }

    [Fact] public void Language() {
        // pkill matches the relaunched instance by its --after argument; exit code 0 means a
        // process was found.
        Installed().ChooseLang("ru"); var k = Process.Start("pkill", "-f after=" + Process.GetCurrentProcess().Id); k.WaitForExit();
        // The new form reads Lang "ru" while only English was installed, so Play reports the
        // missing language files.
        var f = new MainForm(false); f.Show(); Until(() => !f.Busy); f.Play(); Assert.Equal(0, k.ExitCode); Assert.StartsWith("Языковые файлы (ru)", f.status.Text);
    }

    [Fact] public void Display() {
        var f = Open(Path.GetTempPath() + Guid.NewGuid()); string ini = f.Folder + "/R3Engine.ini"; Assert.StartsWith("Install", f.SaveDisplay());
        // Index 1 is "1280x720".
        Press(f).res.SelectedIndex = 1; f.fullscreen.Checked = true; f.SaveDisplay();
        Assert.Equal("[RenderState]\nScreenXSize=1280\nScreenYSize=720\nFullScreen=TRUE\n[Sound]\nVolume=80\n", File.ReadAllText(ini));
        // Holding a read stream open makes the write fail.
        using (File.OpenRead(ini)) Assert.StartsWith("Could not write", f.SaveDisplay());
    }

    // Account, then PLAY and the login's replies.
    [Fact] public void Play() {
        // The stub game appends its arguments to game.log: a 32-character GUID from the "OK "
        // reply plus a newline gives 33 bytes.
        var f = Installed(); string log = f.Folder + "/game.log"; f.account.Text = "player"; f.password.Text = "secret"; f.remember.Checked = true; f.Play();
        Until(() => File.Exists(log) && new FileInfo(log).Length > 0); Assert.Equal(33, new FileInfo(log).Length); f = Open(f.Folder); Assert.Equal("secret", f.password.Text);
        // With remember cleared, the saved account is deleted; "player" is still marked as logged
        // in by the stub, so a second login gets BUSY.
        f.remember.Checked = false; f.Play(); Assert.Empty(new MainForm(false).account.Text); Assert.EndsWith("logged in", f.Login("LOGIN player secret"));
        Assert.EndsWith("password", f.Login("LOGIN player nope")); var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 5893);
        // This listener accepts but never answers, so Login times out; the pending connection is
        // then accepted and closed.
        l.Start(); MainForm.LoginAt = "127.0.0.1:5893"; Assert.EndsWith("login server", f.Login("")); l.AcceptTcpClient().Close();
        // Accept-and-close with no reply reaches the closed-connection message.
        new Thread(() => l.AcceptTcpClient().Close()).Start(); Assert.EndsWith("connection", f.Login(""));
    }

    [Fact] public void Log() {
        // The folder hint shown at startup also goes to the log.
        var f = Open(); f.logButton.PerformClick(); Assert.True(f.log.Visible); Assert.Contains("Choose where the game should live", f.log.Text);
    }
}
}
