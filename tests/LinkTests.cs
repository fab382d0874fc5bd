using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SodiumComputerLink;
using Xunit;

// The controller port, the registry and the install folders are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LinkTests
{
    internal static string Folder()
    {
        // A GUID in the name gives every call a new empty folder, so no two tests share files.
        string folder = Path.Combine(Path.GetTempPath(), "link-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// What Answer captured from the one request it served: the pairing header, the HTTP method and
    /// the body text.
    /// </summary>
    sealed class Seen { public string Key, Method, Body; }

    /// <summary>
    /// Answers one request on the controller's address and reports what it received.
    /// </summary>
    static Task<Seen> Answer(HttpListener listener, int status, string reply)
    {
        // GetContext blocks until a request arrives, so the wait runs on a pool thread while the
        // test sends its request.
        return Task.Run(() =>
        {
            var context = listener.GetContext();
            var seen = new Seen { Key = context.Request.Headers["X-Sodium-Key"], Method = context.Request.HttpMethod,
                Body = new StreamReader(context.Request.InputStream).ReadToEnd() };
            byte[] body = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            return seen;
        });
    }

    static HttpListener Listen()
    {
        var listener = new HttpListener();
        // The controller's own address, so Protocol.Request reaches this listener.
        listener.Prefixes.Add("http://127.0.0.1:19173/");
        listener.Start();
        return listener;
    }

    [Fact]
    public void VerifyStatesPassesOnARenderOnlyWindow()
    {
        // A window built with true and never run; VerifyStates must complete without throwing.
        using (var window = new LinkWindow(true)) window.VerifyStates();
    }

    [Fact]
    public void PreviewSavesThePictureAtTheAskedSize()
    {
        string output = Path.Combine(Folder(), "settings.png");
        using (var window = new LinkWindow(true)) window.Preview(output, "settings", 640, 420);
        // The saved picture must be exactly the 640 x 420 that was asked for.
        using (var image = Image.FromFile(output)) Assert.Equal(new Size(640, 420), image.Size);
    }

    /// <summary>
    /// The browser file's opening with its object left open: each test appends a project and the
    /// closing brace, or only "}".
    /// </summary>
    const string Tab = "{\"account\":\"@tester\",\"origin\":\"https://studio.test\"";

    /// <summary>
    /// The controller's saved settings: these plugin folders, and the test browser already approved.
    /// </summary>
    static string Saved(params string[] folders)
    {
        return Protocol.Json.Serialize(new { folders, origins = new[] { "https://studio.test" } });
    }

    /// <summary>
    /// Runs a LinkWindow as Program does, on its own thread, with the controller stand-in that it
    /// starts, the browser tab and the controller settings given; the test gets the window once it
    /// has applied its first status (the footer shows the version) and no command runs.
    /// </summary>
    static void WithWindow(string browser, string settings, Action<LinkWindow> test)
    {
        string tab = Path.Combine(Folder(), "browser.json");
        File.WriteAllText(tab, browser);
        Directory.CreateDirectory(Protocol.DataPath);
        File.WriteAllText(Path.Combine(Protocol.DataPath, "settings.json"), settings);
        // Set in this process's environment before the window starts the controller, which
        // inherits it and reads the file whenever a connect is waiting.
        Environment.SetEnvironmentVariable("SODIUM_LINK_BROWSER", tab);
        LinkWindow window = null;
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            window = new LinkWindow(false, true);
            // Lets the test thread know the form is on screen before it starts polling it.
            window.Shown += delegate { shown.Set(); };
            Application.Run(window);
        });
        thread.Start();
        try
        {
            Assert.True(shown.Wait(20000));
            // Ready once a label starting with "v" (the version footer) exists and the Settings
            // button is enabled.
            Until(() => On(window, () => All(window).OfType<Label>().Any(label => label.Text.StartsWith("v")) && Find(window, "Settings").Enabled));
            test(window);
        }
        finally
        {
            // Cleared so that a later test in this process does not see this browser file.
            Environment.SetEnvironmentVariable("SODIUM_LINK_BROWSER", null);
            Quit();
            // ExitThread goes through BeginInvoke because the message loop runs on another thread;
            // the try covers a window the quit has already closed.
            try { window.BeginInvoke(new Action(Application.ExitThread)); } catch (Exception) { }
            thread.Join(10000);
        }
    }

    /// <summary>
    /// Sends a command, or reads the status, with the saved pairing code as the window does.
    /// </summary>
    static Dictionary<string, object> Local(object command = null)
    {
        // Reads pairing.dpapi on every call, because a disconnect replaces the code.
        return Protocol.Request("/local", Protocol.ReadKey(), command);
    }

    /// <summary>
    /// Quits the controller as StopSafely does and waits for its port to close, so that the next
    /// test's window starts a controller of its own.
    /// </summary>
    static void Quit()
    {
        // A failed quit is ignored; the wait for the closed port below is what decides.
        try { Local(new { type = "quit" }); } catch (Exception) { }
        Until(Protocol.ControllerUnavailable);
    }

    static void Until(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            // A condition that throws counts as not reached yet, so a controller that is still
            // starting or stopping does not fail the wait.
            try { if (condition()) return; } catch (Exception) { }
            // Checked after each miss, so the test fails once 30 s have passed without the
            // condition holding.
            Assert.True(DateTime.UtcNow < deadline, "Not reached in 30 s.");
        }
    }

    static T On<T>(LinkWindow window, Func<T> read)
    {
        // Invoke runs read on the window's thread and blocks until it returns; the cast undoes the
        // boxing to object.
        return (T)window.Invoke(read);
    }

    static IEnumerable<Control> All(Control parent)
    {
        // Depth-first: each child is followed by all of its descendants.
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }

    /// <summary>
    /// The window's button with this track id, Tag or text. Call on the window's thread.
    /// </summary>
    static LinkButton Find(LinkWindow window, string name)
    {
        // Matches on Name, on the text of Tag, or on the visible text; the first match in tree
        // order wins.
        return All(window).OfType<LinkButton>().FirstOrDefault(button => button.Name == name || Convert.ToString(button.Tag) == name || button.Text == name);
    }

    /// <summary>
    /// Clicks the button on the window's thread as soon as it is there and enabled.
    /// </summary>
    static void Press(LinkWindow window, string name)
    {
        // Finding and clicking happen in one Invoke, so the button cannot change between the check
        // and the click.
        Until(() => On(window, () =>
        {
            var button = Find(window, name);
            if (button == null || !button.Enabled) return false;
            button.PerformClick();
            return true;
        }));
    }

    /// <summary>
    /// Raises the form's KeyDown, as KeyPreview delivers a key from any of its controls.
    /// </summary>
    static void Key(LinkWindow window, Keys key)
    {
        // OnKeyDown is protected, so it is called through reflection; this skips real key routing
        // and tests only the form's own handling.
        window.Invoke(new Action(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { new KeyEventArgs(key) })));
    }

    [Fact]
    public void TheWindowStartsTheControllerConnectsOncePairsAndClosesOnAnOutsideQuit()
    {
        // Settings of "{}" approve no origin, so the browser has to ask to pair.
        WithWindow(Tab + ",\"project\":{\"id\":\"p\",\"name\":\"Take\",\"tracks\":[]}}", "{}", window =>
        {
            // The window found no controller and started it; its one automatic connect brings the
            // browser's request to pair, which the approval page allows.
            Press(window, "pair-allow");
            Until(() => Protocol.Flag(Local(), "connected"));
            Assert.Equal("@tester", Protocol.Text(Local(), "account"));
            // A quit from another caller, as StopSafely sends it, closes the window.
            Assert.True(Protocol.Flag(Local(new { type = "quit" }), "quitReady"));
            Until(() => window.IsDisposed);
        });
    }

    [Fact]
    public void OpenShowsTheEditorOfAnEditableTrackAtItsSizeAndBackClosesIt()
    {
        string plugins = Folder();
        // An empty Synth.vst3 folder is enough, because the scan collects entries by their .vst3
        // name, which makes tracks whose plugin is Synth available.
        Directory.CreateDirectory(Path.Combine(plugins, "Synth.vst3"));
        // t1 has no owner and an editor size; t2 is owned by a collaborator, so its button stays
        // disabled.
        WithWindow(Tab + ",\"project\":{\"id\":\"p\",\"name\":\"Take\",\"tracks\":[{\"id\":\"t1\",\"name\":\"Piano\",\"plugin\":\"Synth\","
            + "\"editorSize\":{\"width\":640,\"height\":360}},{\"id\":\"t2\",\"name\":\"Pad\",\"plugin\":\"Synth\",\"owner\":\"collaborator\"}]}}", Saved(plugins), window =>
        {
            // t1 becomes enabled only once the scan has put Synth in the catalog.
            Until(() => On(window, () => Find(window, "t1").Enabled));
            Assert.False(On(window, () => Find(window, "t2").Enabled));
            Press(window, "t1");
            // The window grows to the editor's 640 x 360 plus 2 x 28 across and 104 + 74 + 52 down.
            Until(() => Protocol.Flag(Local(), "editorOpen") && On(window, () => window.ClientSize) == new Size(696, 590));
            Assert.Equal("t1", Protocol.Text(Protocol.Object(Local(), "context"), "trackId"));
            Press(window, "Back");
            // Home again once t1's button exists once more.
            Until(() => !Protocol.Flag(Local(), "editorOpen") && On(window, () => Find(window, "t1") != null));
        });
    }

    [Fact]
    public void SettingsToggleStartupRemoveAFolderAndDisconnectBrowsers()
    {
        string plugins = Folder(), first = Directory.CreateDirectory(Path.Combine(plugins, "a")).FullName, second = Directory.CreateDirectory(Path.Combine(plugins, "b")).FullName;
        WithWindow(Tab + "}", Saved(first, second), window =>
        {
            Func<Dictionary<string, object>> saved = () => Protocol.Object(Local(), "settings");
            Until(() => Protocol.Flag(Local(), "connected"));
            // Kept so that the test can show the disconnect replaces the pairing code.
            string code = Protocol.ReadKey();
            Press(window, "Settings");
            // Each press flips the startup value under the Run key, first on, then off again.
            Press(window, "startup");
            Until(() => Protocol.Flag(saved(), "startup"));
            Press(window, "startup");
            Until(() => !Protocol.Flag(saved(), "startup"));
            // Each folder's remove button is named after its full path.
            Press(window, "Remove " + first);
            Until(() => Protocol.Array(saved(), "folders").SequenceEqual(new object[] { second }));
            Press(window, "disconnect");
            Press(window, "confirm");
            // Disconnecting clears the connection and writes a new pairing code.
            Until(() => !Protocol.Flag(Local(), "connected") && Protocol.ReadKey() != code);
        });
    }

    [Fact]
    public void QuitComputerLinkEndsTheControllerAndClosesTheWindow()
    {
        // Saved() with no arguments approves the test origin and lists no plugin folders.
        WithWindow(Tab + "}", Saved(), window =>
        {
            Press(window, "Settings");
            Press(window, "quit");
            Until(() => window.IsDisposed && Protocol.ControllerUnavailable());
        });
    }

    [Fact]
    public void PageDownScrollsTheSettingsAndEscapeGoesHome()
    {
        WithWindow(Tab + "}", Saved(), window =>
        {
            Press(window, "Settings");
            // Keys.Next is Page Down.
            Key(window, Keys.Next);
            // AutoScrollPosition.Y turns negative once the sheet has scrolled down.
            Assert.True(On(window, () => All(window).OfType<ScrollSheet>().Single().AutoScrollPosition.Y) < 0);
            Key(window, Keys.Escape);
            // Home means the quit button is gone and a Connect button is present.
            Assert.True(On(window, () => Find(window, "quit") == null && All(window).OfType<LinkButton>().Any(button => button.Text.StartsWith("Connect"))));
        });
    }

    [Fact]
    public void ABackgroundStartWaitsUntilASecondLaunchBringsItForward()
    {
        string browser = Path.Combine(Folder(), "browser.json");
        File.WriteAllText(browser, Tab + "}");
        Func<string, Process> start = argument =>
        {
            // Runs the built ComputerLink.exe from the test output folder with its environment set
            // directly, since this process's own variable is not set here.
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComputerLink.exe"), argument) { UseShellExecute = false };
            info.EnvironmentVariables["SODIUM_LINK_BROWSER"] = browser;
            return Process.Start(info);
        };
        using (var background = start("--background"))
            try
            {
                // Waits until a controller answers the status request.
                Until(() => Local() != null);
                // Given time for a few polls, the background window has still not connected.
                Thread.Sleep(3000);
                var status = Local();
                // After a few polls, a background start still has sent no connect.
                Assert.False(Protocol.Flag(status, "connecting"));
                using (var second = start("--reconnect"))
                {
                    // The --reconnect launch must exit 0 within 30 s while the first process keeps
                    // running.
                    Assert.True(second.WaitForExit(30000));
                    Assert.Equal(0, second.ExitCode);
                }
                status = Local();
                // showSerial counts show commands, so exactly one reached the controller.
                Assert.Equal("1", Protocol.Text(status, "showSerial"));
                // The connect sent by the second launch left one pairing request waiting.
                Assert.Single(Protocol.Array(status, "requests"));
                Assert.False(background.HasExited);
            }
            finally
            {
                Quit();
                // Kill only if the quit did not end the background process.
                if (!background.HasExited) background.Kill();
            }
    }

    [Fact]
    public void ReportErrorShowsTheErrorInTheFooter()
    {
        using (var window = new LinkWindow(true))
        {
            window.ReportError(new InvalidOperationException("Synthetic failure."));
            // The error text appears in a footer label after a fixed lead-in sentence.
            Assert.Contains(window.Controls.OfType<Panel>().SelectMany(panel => panel.Controls.OfType<Label>()),
                label => label.Text == "Computer Link could not complete this action. Synthetic failure.");
        }
    }

    [Fact]
    public void ShowExistingConnectsOnlyWhenNotConnectedThenShows()
    {
        var sent = new List<string>();
        bool connected = false;
        Func<object, Dictionary<string, object>> request = command =>
        {
            // Records each call, "status" for a read and the JSON of each command, in order.
            sent.Add(command == null ? "status" : Protocol.Json.Serialize(command));
            return new Dictionary<string, object> { { "connected", connected } };
        };
        Protocol.ShowExisting(request);
        // Not connected: a status read, then a connect, then a show.
        Assert.Equal(new[] { "status", "{\"type\":\"connect\"}", "{\"type\":\"show\"}" }, sent);
        sent.Clear();
        connected = true;
        Protocol.ShowExisting(request);
        // Already connected: a status read and a show, with no connect.
        Assert.Equal(new[] { "status", "{\"type\":\"show\"}" }, sent);
    }

    [Fact]
    public async Task RequestSendsTheKeyAndTheCommandAsJson()
    {
        var listener = Listen();
        try
        {
            // Started before the request, since Request blocks until it is answered.
            var answered = Answer(listener, 200, "{\"computerLink\":true}");
            Assert.True(Protocol.Flag(Protocol.Request("/local", "saved-key", new { type = "connect" }), "computerLink"));
            Seen seen = await answered;
            Assert.Equal("saved-key", seen.Key);
            Assert.Equal("POST", seen.Method);
            // The command reaches the controller as compact JSON in a POST, with the key in
            // X-Sodium-Key.
            Assert.Equal("{\"type\":\"connect\"}", seen.Body);
        }
        finally { listener.Close(); }
    }

    [Fact]
    public void RequestTurnsAnErrorReplyIntoItsText()
    {
        var listener = Listen();
        try
        {
            // A 409 reply with an error body; Request must throw that text.
            Answer(listener, 409, "{\"error\":\"Finish the take first.\"}");
            Assert.Equal("Finish the take first.", Assert.Throws<InvalidOperationException>(() => Protocol.Request("/local", "saved-key")).Message);
        }
        finally { listener.Close(); }
    }

    [Fact]
    public void ARefusedConnectionStaysAWebExceptionThatMayClose()
    {
        // Nothing listens on the port here, so the connect fails.
        var refused = Assert.Throws<WebException>(() => Protocol.Request("/local", "saved-key"));
        Assert.Equal(WebExceptionStatus.ConnectFailure, refused.Status);
        // A refused connection may close; the probe passed here throws if it is called.
        Assert.True(Protocol.CanCloseUnavailable(refused, () => throw new InvalidOperationException("probed")));
    }

    [Fact]
    public void CanCloseUnavailableProbesOnlyForKeyFailures()
    {
        // A timeout must not close, whatever the probe says.
        Assert.False(Protocol.CanCloseUnavailable(new WebException("slow", WebExceptionStatus.Timeout), () => true));
        // IOException and CryptographicException may close when the probe returns true.
        Assert.True(Protocol.CanCloseUnavailable(new IOException(), () => true));
        Assert.True(Protocol.CanCloseUnavailable(new CryptographicException(), () => true));
        // An InvalidDataException must not close when the probe returns false.
        Assert.False(Protocol.CanCloseUnavailable(new InvalidDataException(), () => false));
        // An InvalidOperationException must not close, even though the probe would return true.
        Assert.False(Protocol.CanCloseUnavailable(new InvalidOperationException(), () => true));
    }

    [Fact]
    public void ReadStatusRetriesADenialOnceAfterAKeyRefresh()
    {
        int calls = 0, refreshed = 0, started = 0;
        bool attempted = false;
        // The first read throws a denial, and the read after the key refresh succeeds.
        var status = Protocol.ReadStatus(() => calls++ == 0 ? throw new InvalidOperationException("denied") : new Dictionary<string, object>(),
            () => refreshed++, () => started++, ref attempted, false, false);
        Assert.NotNull(status);
        // Two reads, one refresh and no controller start.
        Assert.Equal(new[] { 2, 1, 0 }, new[] { calls, refreshed, started });
        // A second denial is retried after one more refresh and then thrown, so refreshed reaches
        // 2.
        Assert.Throws<InvalidOperationException>(() => Protocol.ReadStatus(() => throw new InvalidOperationException("denied"),
            () => refreshed++, () => started++, ref attempted, false, false));
        Assert.Equal(2, refreshed);
        // During a quit a denial is not retried.
        Assert.Throws<InvalidOperationException>(() => Protocol.ReadStatus(() => throw new InvalidOperationException("denied"),
            () => refreshed++, () => started++, ref attempted, false, true));
        Assert.Equal(2, refreshed);
    }

    [Fact]
    public void ReadStatusStartsTheControllerOnceAndOnlyIfNeverSeen()
    {
        int started = 0;
        bool attempted = false, seenAttempted = false;
        Func<Dictionary<string, object>> refused = () => throw new WebException("refused", WebExceptionStatus.ConnectFailure);
        Assert.Throws<WebException>(() => Protocol.ReadStatus(refused, () => { }, () => started++, ref attempted, false, false));
        Assert.Throws<WebException>(() => Protocol.ReadStatus(refused, () => { }, () => started++, ref attempted, false, false));
        // The two refused reads share attempted, so the controller is started only once.
        Assert.Equal(1, started);
        // With the fifth argument true no start is made at all, and seenAttempted stays as it was.
        Assert.Throws<WebException>(() => Protocol.ReadStatus(refused, () => { }, () => started++, ref seenAttempted, true, false));
        Assert.Equal(1, started);
    }

    [Fact]
    public void ReadKeyAcceptsASavedCodeAndRefusesATwentyCharacterOne()
    {
        Directory.CreateDirectory(Protocol.DataPath);
        Action<string> save = code => File.WriteAllBytes(Path.Combine(Protocol.DataPath, "pairing.dpapi"),
            ProtectedData.Protect(Encoding.ASCII.GetBytes(code), null, DataProtectionScope.CurrentUser));
        // A 20-character code is refused.
        save(new string('a', 20));
        Assert.Throws<InvalidDataException>(() => Protocol.ReadKey());
        // This 27-character code uses only the generated alphabet's characters and is accepted.
        save("Saved-code_0123456789abcdef");
        Assert.Equal("Saved-code_0123456789abcdef", Protocol.ReadKey());
    }

    [Fact]
    public void FolderRefusesRelativeAndMissingFolders()
    {
        Assert.Equal("Enter a full plugin folder path.", Assert.Throws<InvalidOperationException>(() => Protocol.Folder("plugins")).Message);
        Assert.Throws<InvalidOperationException>(() => Protocol.Folder(Path.Combine(Folder(), "missing")));
    }

    [Fact]
    public void MergeFoldersDropsDuplicatesIgnoringCaseBeforeCountingTheLimit()
    {
        string root = Folder();
        string[] chosen = new[] { "a", "b", "c", "d" }.Select(name => Directory.CreateDirectory(Path.Combine(root, name)).FullName).ToArray();
        // 29 folders plus chosen[0] in upper case make 30 existing entries.
        var existing = Enumerable.Range(0, 29).Select(index => "/plugins/" + index).ToList();
        existing.Add(chosen[0].ToUpperInvariant());
        // chosen[0] matches the upper-case entry when case is ignored, so only b and c join,
        // giving 32.
        var merged = Protocol.MergeFolders(existing, chosen.Take(3));
        Assert.Equal(32, merged.Count);
        Assert.Equal(existing, merged.Take(30));
        // Adding d as well would make 33, over the limit of 32.
        Assert.Throws<InvalidOperationException>(() => Protocol.MergeFolders(existing, chosen));
    }

    [Fact]
    public void DisplayStripsControlCharactersAndShortensLongText()
    {
        // Control characters are removed rather than turned into spaces, and the ends are trimmed.
        Assert.Equal("ab", Protocol.Display(" a\r\nb\t"));
        // 150 characters become the first 100 followed by an ellipsis.
        Assert.Equal(new string('x', 100) + "…", Protocol.Display(new string('x', 150)));
    }
}
