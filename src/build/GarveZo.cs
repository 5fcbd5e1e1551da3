using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorneBex {
/// <summary>
/// Public settable properties and a parameterless constructor are the shape JavaScriptSerializer
/// needs to fill an object from JSON by matching property names.
/// </summary>
public class ManifestFile {
    public string path { get; set; } public long size { get; set; }
    public string sha256 { get; set; } public string flags { get; set; }
    public string lang { get; set; } public string dest { get; set; }
}

/// <summary>
/// count and total are stored values in their own right; nothing here derives them from files.
/// </summary>
public class Manifest {
    public string build { get; set; } public int count { get; set; }
    public long total { get; set; }
    public List<string> languages { get; set; }
    public List<ManifestFile> files { get; set; }
}

public class Program {
    const string PROTO = "tornebex";
    const int SW_RESTORE = 9;
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr h, int cmd);

    [STAThread]
    public static void Main(string[] args) {
        // Runs on every start, before the single-instance check, so even an instance that exits at
        // once refreshes the registry entry.
        RegisterProtocol();
        // launched by clicking a website button?
        var url = Array.Find(args, a => a.StartsWith("tornebex://", StringComparison.OrdinalIgnoreCase));
        bool start = url != null;
        UrlLang = UrlParam(url, "lang");
        UrlToken = UrlParamRaw(url, "t");
        // The prefix "--after=" is 8 characters, so --after=1234 gives Substring(8) "1234". The
        // wait happens before the mutex is taken so the earlier process can release it first.
        string after = Array.Find(args, a => a.StartsWith("--after=", StringComparison.OrdinalIgnoreCase));
        if (after != null) { int ap; if (int.TryParse(after.Substring(8), out ap)) { try {
            // Waits at most 15 seconds. If the process is already gone, GetProcessById throws, and
            // the catch lets startup continue.
            var prev = Process.GetProcessById(ap); prev.WaitForExit(15000);
        } catch {} } } // wait for the previous launcher to exit
        bool created;
        // The Local\ prefix scopes the mutex to the current session. Because Application.Run
        // blocks until the form closes, the using block keeps the mutex owned for the launcher's
        // whole life.
        using (var mutex = new Mutex(true, @"Local\GarveZo", out created)) {
            if (!created) {
                // already running - bring the existing window forward
                var me = Process.GetCurrentProcess();
                // Matches other processes by executable name, skips this one and any without a
                // main window, and restores only the first hit.
                foreach (Process p in Process.GetProcessesByName(me.ProcessName)) {
                    if (p.Id == me.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                    ShowWindowAsync(p.MainWindowHandle, SW_RESTORE); SetForegroundWindow(p.MainWindowHandle);
                    break;
                }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(start));
        }
    }
    /// <summary>
    /// Set in Main before MainForm is constructed, so the form can read them during startup; they
    /// stay null without a URL or when validation fails.
    /// </summary>
    public static string UrlLang, UrlToken;

    /// <summary>
    /// Only the first part whose key matches, ignoring case, is used. If its value fails the
    /// pattern, null is returned even if a later duplicate would pass. The value's case is kept.
    /// </summary>
    static string UrlParamRaw(string url, string key) {
        if (string.IsNullOrEmpty(url)) return null;
        int q = url.IndexOf('?'); if (q < 0) return null;
        foreach (string part in url.Substring(q + 1).Split('&')) {
            int eq = part.IndexOf('=');
            if (eq > 0 && part.Substring(0, eq).Equals(key, StringComparison.OrdinalIgnoreCase)) {
                string raw = Uri.UnescapeDataString(part.Substring(eq + 1)).Trim();
                // Accepts 16 to 80 letters, digits, underscores or hyphens. A decoded "+" or "."
                // fails, so "?t=abc" (too short) also yields null.
                return Regex.IsMatch(raw, "^[A-Za-z0-9_-]{16,80}$") ? raw : null;
            }
        }
        return null;
    }
    static string UrlParam(string url, string key) {
        if (string.IsNullOrEmpty(url)) return null;
        int q = url.IndexOf('?'); if (q < 0) return null;
        foreach (string part in url.Substring(q + 1).Split('&')) {
            int eq = part.IndexOf('=');
            if (eq > 0 && part.Substring(0, eq).Equals(key, StringComparison.OrdinalIgnoreCase)) {
                // Decodes percent escapes, trims, then lowercases before checking. So "?lang=En"
                // gives "en", but "?lang=en-US" gives null because of the hyphen.
                string v = Uri.UnescapeDataString(part.Substring(eq + 1)).Trim().ToLowerInvariant();
                return Regex.IsMatch(v, "^[a-z]{2,5}$") ? v : null;
            }
        }
        return null;
    }

    // So the website's "Play" button can start us.
    static void RegisterProtocol() {
        RegisterProtocolFor(Assembly.GetExecutingAssembly().Location);
    }
    /// <summary>
    /// Writes under HKEY_CURRENT_USER, so no elevation is needed. Any exception is swallowed, and
    /// the launcher then runs without a working link.
    /// </summary>
    public static void RegisterProtocolFor(string exe) {
        try {
            if (string.IsNullOrEmpty(exe)) return;
            // CreateSubKey opens the key if it exists, so each launch repoints the command at the
            // current executable's location.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + PROTO)) {
                k.SetValue("", "URL:RF Online Protocol");
                // An empty "URL Protocol" value is what marks the key as a URL scheme for the
                // Windows shell.
                k.SetValue("URL Protocol", "");
                using (var c = k.CreateSubKey(@"shell\open\command"))
                    c.SetValue("", "\"" + exe + "\" \"%1\"");
            }
        } catch {}
    }
}

/// <summary>
/// A 4-pixel bar painted by hand: a dark track with a light fill whose width is proportional to
/// Value over Maximum.
/// </summary>
public class ThinBar : Control {
    int max = 1000, v;
    /// <summary>
    /// The floor of 1 keeps the division in OnPaint from dividing by zero.
    /// </summary>
    public int Maximum { get { return max; } set { max = Math.Max(1, value); Invalidate(); } }
    /// <summary>
    /// Clamped on set. With Maximum 1000, setting 1500 stores 1000 and setting -5 stores 0.
    /// </summary>
    public int Value { get { return v; } set { v = Math.Max(0, Math.Min(max, value)); Invalidate(); } }
    /// <summary>
    /// UserPaint with double buffering lets OnPaint draw every pixel without flicker from the
    /// default background erase.
    /// </summary>
    public ThinBar() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Height = 4; }
    protected override void OnPaint(PaintEventArgs e) {
        using (var t = new SolidBrush(Color.FromArgb(40, 41, 48))) e.Graphics.FillRectangle(t, 0, 0, Width, Height);
        using (var f = new SolidBrush(Color.FromArgb(169, 196, 255)))
            e.Graphics.FillRectangle(f, 0, 0, (int)((long)Width * v / max), Height);
    }
}

// Launcher-only strings.
public static class Localizer {
    /// <summary>
    /// A shared static, so setting it changes every later Translate call. Only the exact value "ru"
    /// selects the Russian table.
    /// </summary>
    public static string Lang = "en";

    // English text is its own key; an unknown language falls back to it.
    static readonly Dictionary<string, string> RU = new Dictionary<string, string> {
        {"Checking the server…","Проверяем сервер…"},
        {"Game folder","Папка игры"},
        {"Not chosen yet","Ещё не выбрана"},
        {"Change","Изменить"},
        {"Language","Язык игры"},
        {"Account","Аккаунт"},
        {"Display","Экран"},
        {"account name","имя аккаунта"},
        {"password","пароль"},
        {"remember","запомнить"},
        {"fullscreen","во весь экран"},
        {"Choose game folder","Выбрать папку игры"},
        {"Stop","Стоп"},
        {"Verify files","Проверить файлы"},
        {"Show log","Показать журнал"},
        {"Hide log","Скрыть журнал"},
        {"Choose the game folder first.","Сначала выберите папку игры."},
        {"Check every installed file against its checksum?\r\n\r\nThis reads all 4.2 GB and takes a few minutes. Anything damaged or incomplete is re-downloaded.\r\n\r\nUse this if the game fails to start or reports missing or broken data.","Сверить каждый установленный файл с контрольной суммой?\r\n\r\nЭто читает все 4,2 ГБ и занимает несколько минут. Повреждённое или неполное скачается заново.\r\n\r\nПригодится, если игра не запускается или жалуется на битые данные."},
        {"RF Online - verify files","RF Online — проверка файлов"},
        {"An update is required before you can play.","Перед игрой нужно обновиться."},
        {"Choose where the game should live, then press the button.","Выберите, где будет жить игра, и нажмите кнопку."},
        {"Enter your account, then press PLAY.","Введите аккаунт и нажмите «Играть»."},
        {"Install the game first.","Сначала установите игру."},
        {"Pick a resolution.","Выберите разрешение."},
        {"Display saved - takes effect next time the game starts.","Экран сохранён — применится при следующем запуске игры."},
        {"Could not write R3Engine.ini:\r\n","Не удалось записать R3Engine.ini:\r\n"},
        {"Server online · world open","Сервер онлайн · мир открыт"},
        {"Server problem · world closed","Проблема на сервере · мир закрыт"},
        {"Server unreachable","Сервер недоступен"},
        {"Pick an empty folder, or your existing RF Online folder.","Пустая папка или ваша папка с RF Online."},
        {"Check for updates","Проверить обновления"},
        {"Install","Установить"},
        {"files to download","файлов к загрузке"},
        {"PLAY","ИГРАТЬ"},
        {"Game is up to date","Игра обновлена"},
        {"build","сборка"},
        {"Choose where RF Online should be installed","Куда установить RF Online"},
        {"Use the RF Online installation already in this folder?","Использовать установку RF Online из этой папки?"},
        {"Only missing or outdated files will be downloaded. Your settings and key bindings are left untouched.","Скачается только недостающее и устаревшее. Настройки и раскладка останутся как были."},
        {"Install RF Online into this folder?","Установить RF Online в эту папку?"},
        {"About 4.2 GB will be downloaded.","Будет скачано около 4,2 ГБ."},
        {"Note: this folder is not empty (","Внимание: папка не пуста ("},
        {" item(s)). Nothing existing is deleted, but a new game folder is usually tidier."," элем.). Ничего не удаляется, но отдельная папка для игры обычно удобнее."},
        {"RF Online - confirm game folder","RF Online — подтвердите папку"},
        {"Fetching file list...","Получаем список файлов…"},
        {"Verifying ","Проверяем "},
        {"Checking ","Сравниваем "},
        {"Check failed: ","Проверка не удалась: "},
        {" file(s) failed - press Check for updates to retry"," файл(ов) не скачалось — нажмите «Проверить обновления», чтобы повторить"},
        {" file(s) still need downloading."," файл(ов) ещё нужно скачать."},
        {"The {0} language files are not installed yet.","Языковые файлы ({0}) ещё не установлены."},
        {"A game update is available (build {0}).\r\nUpdate before playing - a client that is behind the server will misbehave.","Есть обновление игры (сборка {0}).\r\nОбновитесь перед игрой — отставший от сервера клиент работает неправильно."},
        {"Enter your account name and password.","Введите имя аккаунта и пароль."},
        {"RF_Online.bin not found in the game folder.","В папке игры нет RF_Online.bin."},
        {"RF Online - update required","RF Online — нужно обновление"},
        {"Login failed: ","Вход не удался: "},
        {"Game started - have fun","Игра запущена — удачи"},
        {"that account is already logged in","этот аккаунт уже в игре"},
        {"wrong account name or password","неверное имя аккаунта или пароль"},
        {"timed out waiting for the login server","сервер входа не ответил"},
        {"login server closed the connection","сервер входа закрыл соединение"},
    };

    /// <summary>
    /// Lookup is exact, including trailing spaces and \r\n, so callers must pass the English text
    /// exactly as keyed. Keys with {0} are translated first and formatted afterwards. For example,
    /// with Lang "ru", "PLAY" returns "ИГРАТЬ", while "Play" comes back unchanged.
    /// </summary>
    public static string Translate(string key) {
        string v;
        return (Lang == "ru" && RU.TryGetValue(key, out v)) ? v : key;
    }
}
}
