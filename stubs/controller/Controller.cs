/*
 * Stand-in for the controller that ComputerLink.exe drives (in the installed folder,
 * runtime/pythonw.exe app/sodium-computer-link.py --controller), which belongs to the larger
 * product and is not in this project, and for the Python runtime itself: run any other way, as
 * InstallCore.Smoke's "python.exe -I -B -c ..." is, it exits 0 at once.
 *
 * As the controller it keeps the pairing code in pairing.dpapi, answers on 127.0.0.1:19173 with the
 * status that LinkWindow reads, and carries out its commands. After a quit it answers for 2 s more
 * with quitting set, then stops listening. The signed-in Sodium browser tab is a JSON file named by
 * SODIUM_LINK_BROWSER: {account, origin, project {id, name, tracks [{id, name, plugin, owner,
 * editorSize}]}}. The plugin editor is not hosted: editor-host only reports it open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using SodiumComputerLink;

internal static class Controller
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Guards the state below, which the scan worker writes while requests are served.
    /// </summary>
    static readonly object Gate = new object();
    static string key, account = "", plugin = "";
    static List<string> folders = new List<string>(), origins = new List<string>();
    static List<object> catalog = new List<object>(), scanErrors = new List<object>();
    static readonly List<Dictionary<string, object>> requests = new List<Dictionary<string, object>>();
    static bool scanning, connected, connecting, editorPending, editorOpen, editorAttached, quitting;
    static int scanRun, scanDone, scanTotal, showSerial, editorSerial;
    /// <summary>
    /// tab is the browser file as last read; context and editorSize describe the editor.
    /// </summary>
    static Dictionary<string, object> tab, context, editorSize;

    static int Main(string[] args)
    {
        if (!args.Contains("--controller")) return 0;
        Directory.CreateDirectory(Protocol.DataPath);
        // A missing, unreadable or invalid code is replaced.
        try { key = Protocol.ReadKey(); }
        catch (Exception) { key = NewKey(); }
        string saved = Path.Combine(Protocol.DataPath, "settings.json");
        if (File.Exists(saved))
        {
            var settings = Protocol.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(saved));
            folders = Protocol.Array(settings, "folders").Select(Convert.ToString).ToList();
            origins = Protocol.Array(settings, "origins").Select(Convert.ToString).ToList();
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:19173/");
        listener.Start();
        lock (Gate) Scan();
        while (!Serve(listener.GetContext())) { }
        // For 2 s after a quit every status says quitting, so a window that did not ask for it
        // sees it at its next poll and closes; then the port closes.
        var next = listener.BeginGetContext(null, null);
        for (var end = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < end; )
            if (next.AsyncWaitHandle.WaitOne(100)) { Serve(listener.EndGetContext(next)); next = listener.BeginGetContext(null, null); }
        listener.Stop();
        return 0;
    }

    /// <summary>
    /// Answers one request and returns true once a quit has been answered.
    /// </summary>
    static bool Serve(HttpListenerContext http)
    {
        int code = 200;
        bool quit = false;
        Dictionary<string, object> reply;
        try
        {
            string path = http.Request.Url.AbsolutePath;
            if (path == "/hello") reply = new Dictionary<string, object> { { "computerLink", true } };
            else if (path != "/local") { code = 404; reply = Error("Computer Link has no such page."); }
            else if (http.Request.Headers["X-Sodium-Key"] != key) { code = 403; reply = Error("Computer Link did not accept this pairing code."); }
            else lock (Gate)
            {
                if (http.Request.HttpMethod == "POST")
                    using (var reader = new StreamReader(http.Request.InputStream, Encoding.UTF8))
                        quit = Run(Protocol.Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()));
                reply = Status();
                reply["quitReady"] = quit;
            }
        }
        catch (Exception refused) { code = 400; reply = Error(refused.Message); quit = false; }
        byte[] body = Encoding.UTF8.GetBytes(Protocol.Json.Serialize(reply));
        http.Response.StatusCode = code;
        http.Response.ContentType = "application/json";
        http.Response.ContentLength64 = body.Length;
        http.Response.OutputStream.Write(body, 0, body.Length);
        http.Response.Close();
        return quit;
    }

    /// <summary>
    /// Carries out one command; a refusal throws with the sentence shown to the user.
    /// </summary>
    static bool Run(Dictionary<string, object> command)
    {
        string nonce = Protocol.Text(command, "nonce");
        switch (Protocol.Text(command, "type"))
        {
            case "connect":
                connecting = !connected;
                break;
            case "approve":
                if (requests.RemoveAll(request => Protocol.Text(request, "nonce") == nonce) == 0)
                    throw new InvalidOperationException("That browser request has expired. Connect again from Sodium.");
                origins.Add(Protocol.Text(tab, "origin"));
                Save();
                Connect();
                break;
            case "reject":
                requests.RemoveAll(request => Protocol.Text(request, "nonce") == nonce);
                connecting = false;
                break;
            case "show":
                showSerial++;
                break;
            case "scan":
                Scan();
                break;
            case "settings":
                var chosen = Protocol.Array(command, "folders").Select(Convert.ToString).ToList();
                if (chosen.Count > 32) throw new InvalidOperationException("Choose up to 32 plugin folders.");
                if (chosen.Any(folder => !Path.IsPathRooted(folder) || !Directory.Exists(folder)))
                    throw new InvalidOperationException("That folder is unavailable. Check its path and permissions.");
                using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                    if (Equals(command.ContainsKey("startup") ? command["startup"] : null, true))
                        run.SetValue("Sodium Computer Link", "\"" + Environment.GetEnvironmentVariable("SODIUM_LINK_EXE") + "\" --background");
                    else run.DeleteValue("Sodium Computer Link", false);
                bool changed = !chosen.SequenceEqual(folders);
                folders = chosen;
                Save();
                if (changed) Scan();
                break;
            case "disconnect":
                origins.Clear();
                Save();
                connected = connecting = false;
                account = "";
                tab = null;
                requests.Clear();
                key = NewKey();
                break;
            case "open-track":
                var track = Tracks().FirstOrDefault(item => Protocol.Text(item, "id") == Protocol.Text(command, "trackId"));
                if (track == null || !Equals(track["editable"], true) || !Equals(track["available"], true))
                    throw new InvalidOperationException("This track's plugin can't be opened on this computer.");
                editorSerial++;
                editorPending = true;
                editorOpen = editorAttached = false;
                context = new Dictionary<string, object> { { "trackId", Protocol.Text(track, "id") } };
                plugin = Protocol.Text(track, "plugin");
                editorSize = null;
                break;
            case "editor-host":
                if (context == null) throw new InvalidOperationException("No plugin editor is opening.");
                editorPending = false;
                editorOpen = editorAttached = true;
                editorSize = Protocol.Array(Protocol.Object(tab, "project"), "tracks").OfType<Dictionary<string, object>>()
                    .Where(item => Protocol.Text(item, "id") == Protocol.Text(context, "trackId")).Select(item => Protocol.Object(item, "editorSize")).FirstOrDefault();
                break;
            case "close-editor":
                editorPending = editorOpen = editorAttached = false;
                context = editorSize = null;
                plugin = "";
                break;
            case "quit":
                quitting = true;
                return true;
            default:
                throw new InvalidOperationException("Computer Link does not know that command.");
        }
        return false;
    }

    static Dictionary<string, object> Status()
    {
        // While a connect waits, the signed-in tab answers as soon as its file is there.
        if (connecting && requests.Count == 0) Browse();
        Dictionary<string, object> project = null, shared = Protocol.Object(tab, "project");
        if (connected && shared != null)
            project = new Dictionary<string, object> { { "id", Protocol.Text(shared, "id") }, { "name", Protocol.Text(shared, "name") }, { "tracks", Tracks().ToArray() } };
        bool startup;
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
            startup = run != null && run.GetValue("Sodium Computer Link") != null;
        return new Dictionary<string, object>
        {
            { "computerLink", true }, { "version", Assembly.GetExecutingAssembly().GetName().Version.ToString(3) },
            { "catalog", catalog.ToArray() }, { "scanning", scanning },
            { "scanProgress", new Dictionary<string, object> { { "done", scanDone }, { "total", scanTotal } } },
            { "scanErrors", scanErrors.ToArray() }, { "connected", connected }, { "connecting", connecting },
            { "account", account }, { "requests", requests.ToArray() }, { "project", project },
            { "settings", new Dictionary<string, object> { { "folders", folders.ToArray() }, { "startup", startup } } },
            { "showSerial", showSerial }, { "editorSerial", editorSerial }, { "editorPending", editorPending },
            { "editorOpen", editorOpen }, { "editorAttached", editorAttached }, { "editorSize", editorSize },
            { "context", context }, { "plugin", plugin }, { "quitting", quitting }, { "error", "" }
        };
    }

    /// <summary>
    /// Reads the browser file: an origin approved before connects at once, another asks to pair.
    /// </summary>
    static void Browse()
    {
        string file = Environment.GetEnvironmentVariable("SODIUM_LINK_BROWSER");
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
        tab = Protocol.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        if (origins.Contains(Protocol.Text(tab, "origin"))) Connect();
        else requests.Add(new Dictionary<string, object> { { "nonce", Guid.NewGuid().ToString("N") },
            { "account", Protocol.Text(tab, "account") }, { "origin", Protocol.Text(tab, "origin") } });
    }

    static void Connect()
    {
        connected = true;
        connecting = false;
        account = Protocol.Text(tab, "account");
        requests.Clear();
    }

    /// <summary>
    /// The browser project's tracks: editable when no other member owns them, available when the
    /// catalog holds their plugin.
    /// </summary>
    static IEnumerable<Dictionary<string, object>> Tracks()
    {
        return Protocol.Array(Protocol.Object(tab, "project"), "tracks").OfType<Dictionary<string, object>>().Select(item => new Dictionary<string, object>
        {
            { "id", Protocol.Text(item, "id") }, { "name", Protocol.Text(item, "name") }, { "plugin", Protocol.Text(item, "plugin") },
            { "owner", Protocol.Text(item, "owner") }, { "editable", Protocol.Text(item, "owner").Length == 0 },
            { "available", catalog.OfType<Dictionary<string, object>>().Any(entry =>
                string.Equals(Protocol.Text(entry, "name"), Protocol.Text(item, "plugin"), StringComparison.OrdinalIgnoreCase)) }
        });
    }

    /// <summary>
    /// Walks the plugin folders for *.vst3 entries on a worker. A newer scan supersedes an older
    /// one, whose results are dropped. Called with Gate held.
    /// </summary>
    static void Scan()
    {
        int run = ++scanRun;
        var roots = folders.ToList();
        scanning = true;
        scanDone = scanTotal = 0;
        new Thread(delegate()
        {
            var found = new List<string>();
            var errors = new List<object>();
            foreach (string root in roots) Walk(root, found, errors);
            lock (Gate) if (run == scanRun) scanTotal = found.Count;
            var entries = new List<object>();
            foreach (string path in found)
            {
                entries.Add(new Dictionary<string, object> { { "name", Path.GetFileNameWithoutExtension(path) }, { "path", path } });
                lock (Gate) if (run == scanRun) scanDone++;
            }
            lock (Gate)
                if (run == scanRun) { catalog = entries; scanErrors = errors; scanning = false; }
        }) { IsBackground = true }.Start();
    }

    static void Walk(string folder, List<string> found, List<object> errors)
    {
        string[] entries;
        try { entries = Directory.GetFileSystemEntries(folder); }
        catch (Exception unreadable) when (unreadable is IOException || unreadable is UnauthorizedAccessException)
        {
            errors.Add(new Dictionary<string, object> { { "path", folder }, { "error", unreadable.Message } });
            return;
        }
        foreach (string entry in entries)
            if (entry.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase)) found.Add(entry);
            else if (Directory.Exists(entry)) Walk(entry, found, errors);
    }

    static void Save()
    {
        File.WriteAllText(Path.Combine(Protocol.DataPath, "settings.json"),
            Protocol.Json.Serialize(new Dictionary<string, object> { { "folders", folders }, { "origins", origins } }));
    }

    /// <summary>
    /// Writes a new random 32-character pairing code, protected for the current user.
    /// </summary>
    static string NewKey()
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        var random = new byte[32];
        using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
        string code = new string(random.Select(b => alphabet[b % alphabet.Length]).ToArray());
        File.WriteAllBytes(Path.Combine(Protocol.DataPath, "pairing.dpapi"),
            ProtectedData.Protect(Encoding.ASCII.GetBytes(code), null, DataProtectionScope.CurrentUser));
        return code;
    }

    static Dictionary<string, object> Error(string message)
    {
        return new Dictionary<string, object> { { "error", message } };
    }
}
