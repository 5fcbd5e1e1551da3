// Stand-ins for GarveZo's update server, login server (accounts.txt: name password token) and game,
// RF_Online.bin: a copy of this program that appends its arguments to game.log beside itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorneBex {
public static class Stubs {
    static readonly string Me = new Uri(typeof(Stubs).Assembly.CodeBase).LocalPath, Dir = Path.GetDirectoryName(Me), Content = Dir + "/content/";

    static void Main(string[] args) {
        if (Me.EndsWith("RF_Online.bin")) { File.AppendAllText(Dir + "/game.log", string.Join(" ", args) + "\n"); return; }
        UpdateServer("http://127.0.0.1:5880/", args.Contains("closed")); LoginServer(5881); Thread.Sleep(-1);
    }
    static void Serve(Action a) { new Thread(() => { while (true) try { a(); } catch {} }) { IsBackground = true }.Start(); }

    public static void UpdateServer(string prefix, bool closed) {
        File.Copy(Me, Content + "RF_Online.bin", true);
        var l = new HttpListener(); l.Prefixes.Add(prefix); l.Start();
        Serve(() => {
            var c = l.GetContext(); string p = c.Request.Url.AbsolutePath.Substring(1);
            try {
                var b = p == "status" ? Encoding.UTF8.GetBytes(closed ? "closed" : "open") : p == "manifest.json" ? Encoding.UTF8.GetBytes(Manifest()) : File.ReadAllBytes(Content + p.Substring(6));
                c.Response.OutputStream.Write(b, 0, b.Length);
            } catch { c.Response.StatusCode = 404; }
            c.Response.Close();
        });
    }
    static string Manifest() {
        var all = new DirectoryInfo(Content).GetFiles("*", SearchOption.AllDirectories);
        var files = all.Select(f => { string p = f.FullName.Substring(Content.Length); var lang = Regex.Match(p, "^lang/(.+?)/(.+)").Groups;
            return new ManifestFile { path = p, size = f.Length, flags = p.EndsWith(".ini") ? "keep" : "", lang = lang[1].Value, dest = lang[2].Value,
                sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(f.FullName))).Replace("-", "") }; }).ToList();
        return new JavaScriptSerializer().Serialize(new Manifest { build = all.Max(f => f.LastWriteTimeUtc).ToString("yyMMdd.HHmm"), files = files,
            languages = files.Select(f => f.lang).Where(l => l != "").Prepend("en").Distinct().ToList() });
    }

    public static void LoginServer(int port) {
        var l = new TcpListener(IPAddress.Loopback, port); var inside = new HashSet<string>(); l.Start();
        Serve(() => { using (var c = l.AcceptTcpClient()) {
            var q = new StreamReader(c.GetStream()).ReadLine().Split(' ');
            var a = File.ReadLines(Dir + "/accounts.txt").Select(x => x.Split(' ')).FirstOrDefault(x => q[0] == "LOGIN" ? x[0] == q[1] && x[1] == q[2] : x[2] == q[1]);
            new StreamWriter(c.GetStream()) { AutoFlush = true }.Write((a == null ? "BAD" : inside.Add(a[0]) ? "OK " + Guid.NewGuid().ToString("N") : "BUSY") + "\n");
        } });
    }
}
}
