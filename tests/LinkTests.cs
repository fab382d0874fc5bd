using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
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
        string folder = Path.Combine(Path.GetTempPath(), "link-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    sealed class Seen { public string Key, Method, Body; }

    /// <summary>
    /// Answers one request on the controller's address and reports what it received.
    /// </summary>
    static Task<Seen> Answer(HttpListener listener, int status, string reply)
    {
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
        listener.Prefixes.Add("http://127.0.0.1:19173/");
        listener.Start();
        return listener;
    }

    [Fact]
    public void VerifyStatesPassesOnARenderOnlyWindow()
    {
        using (var window = new LinkWindow(true)) window.VerifyStates();
    }

    [Fact]
    public void PreviewSavesThePictureAtTheAskedSize()
    {
        string output = Path.Combine(Folder(), "settings.png");
        using (var window = new LinkWindow(true)) window.Preview(output, "settings", 640, 420);
        using (var image = Image.FromFile(output)) Assert.Equal(new Size(640, 420), image.Size);
    }

    [Fact]
    public void TheWindowStartsTheControllerConnectsOnceAndPairs()
    {
        string browser = Path.Combine(Folder(), "browser.json");
        File.WriteAllText(browser, "{\"account\":\"@tester\",\"origin\":\"https://studio.test\",\"project\":{\"id\":\"p\",\"name\":\"Take\",\"tracks\":[]}}");
        Environment.SetEnvironmentVariable("SODIUM_LINK_BROWSER", browser);
        LinkWindow window = null;
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            window = new LinkWindow(false, true);
            window.Shown += delegate { shown.Set(); };
            Application.Run(window);
        });
        thread.Start();
        try
        {
            Assert.True(shown.Wait(20000));
            Func<object, Dictionary<string, object>> local = command => Protocol.Request("/local", Protocol.ReadKey(), command);
            Dictionary<string, object> status = null;
            // The window finds no controller, starts it, and its one automatic connect brings the
            // browser's request to pair.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(250))
            {
                try { status = local(null); } catch (Exception) { continue; }
                if (Protocol.Array(status, "requests").Length > 0) break;
            }
            var request = (Dictionary<string, object>)Protocol.Array(status, "requests").Single();
            Assert.Equal("https://studio.test", Protocol.Text(request, "origin"));
            local(new { type = "approve", nonce = Protocol.Text(request, "nonce") });
            status = local(null);
            Assert.True(Protocol.Flag(status, "connected"));
            Assert.Equal("@tester", Protocol.Text(status, "account"));
            Assert.True(Protocol.Flag(local(new { type = "quit" }), "quitReady"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SODIUM_LINK_BROWSER", null);
            if (window != null) window.BeginInvoke(new Action(Application.ExitThread));
            thread.Join(10000);
        }
    }

    [Fact]
    public void ABackgroundStartWaitsUntilASecondLaunchBringsItForward()
    {
        string browser = Path.Combine(Folder(), "browser.json");
        File.WriteAllText(browser, "{\"account\":\"@tester\",\"origin\":\"https://studio.test\"}");
        Func<string, Process> start = argument =>
        {
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComputerLink.exe"), argument) { UseShellExecute = false };
            info.EnvironmentVariables["SODIUM_LINK_BROWSER"] = browser;
            return Process.Start(info);
        };
        Func<object, Dictionary<string, object>> local = command => Protocol.Request("/local", Protocol.ReadKey(), command);
        using (var background = start("--background"))
            try
            {
                Dictionary<string, object> status = null;
                for (var deadline = DateTime.UtcNow.AddSeconds(30); status == null && DateTime.UtcNow < deadline; Thread.Sleep(250))
                    try { status = local(null); } catch (Exception) { }
                // Given time for a few polls, the background window has still not connected.
                Thread.Sleep(3000);
                status = local(null);
                Assert.False(Protocol.Flag(status, "connecting"));
                using (var second = start("--reconnect"))
                {
                    Assert.True(second.WaitForExit(30000));
                    Assert.Equal(0, second.ExitCode);
                }
                status = local(null);
                Assert.Equal("1", Protocol.Text(status, "showSerial"));
                Assert.Single(Protocol.Array(status, "requests"));
                Assert.False(background.HasExited);
            }
            finally
            {
                try { local(new { type = "quit" }); } catch (Exception) { }
                if (!background.HasExited) background.Kill();
            }
    }

    [Fact]
    public void ReportErrorShowsTheErrorInTheFooter()
    {
        using (var window = new LinkWindow(true))
        {
            window.ReportError(new InvalidOperationException("Synthetic failure."));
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
            sent.Add(command == null ? "status" : Protocol.Json.Serialize(command));
            return new Dictionary<string, object> { { "connected", connected } };
        };
        Protocol.ShowExisting(request);
        Assert.Equal(new[] { "status", "{\"type\":\"connect\"}", "{\"type\":\"show\"}" }, sent);
        sent.Clear();
        connected = true;
        Protocol.ShowExisting(request);
        Assert.Equal(new[] { "status", "{\"type\":\"show\"}" }, sent);
    }

    [Fact]
    public async Task RequestSendsTheKeyAndTheCommandAsJson()
    {
        var listener = Listen();
        try
        {
            var answered = Answer(listener, 200, "{\"computerLink\":true}");
            Assert.True(Protocol.Flag(Protocol.Request("/local", "saved-key", new { type = "connect" }), "computerLink"));
            Seen seen = await answered;
            Assert.Equal("saved-key", seen.Key);
            Assert.Equal("POST", seen.Method);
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
            Answer(listener, 409, "{\"error\":\"Finish the take first.\"}");
            Assert.Equal("Finish the take first.", Assert.Throws<InvalidOperationException>(() => Protocol.Request("/local", "saved-key")).Message);
        }
        finally { listener.Close(); }
    }

    [Fact]
    public void ARefusedConnectionStaysAWebExceptionThatMayClose()
    {
        var refused = Assert.Throws<WebException>(() => Protocol.Request("/local", "saved-key"));
        Assert.Equal(WebExceptionStatus.ConnectFailure, refused.Status);
        Assert.True(Protocol.CanCloseUnavailable(refused, () => throw new InvalidOperationException("probed")));
    }

    [Fact]
    public void CanCloseUnavailableProbesOnlyForKeyFailures()
    {
        Assert.False(Protocol.CanCloseUnavailable(new WebException("slow", WebExceptionStatus.Timeout), () => true));
        Assert.True(Protocol.CanCloseUnavailable(new IOException(), () => true));
        Assert.True(Protocol.CanCloseUnavailable(new CryptographicException(), () => true));
        Assert.False(Protocol.CanCloseUnavailable(new InvalidDataException(), () => false));
        Assert.False(Protocol.CanCloseUnavailable(new InvalidOperationException(), () => true));
    }

    [Fact]
    public void ReadStatusRetriesADenialOnceAfterAKeyRefresh()
    {
        int calls = 0, refreshed = 0, started = 0;
        bool attempted = false;
        var status = Protocol.ReadStatus(() => calls++ == 0 ? throw new InvalidOperationException("denied") : new Dictionary<string, object>(),
            () => refreshed++, () => started++, ref attempted, false, false);
        Assert.NotNull(status);
        Assert.Equal(new[] { 2, 1, 0 }, new[] { calls, refreshed, started });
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
        Assert.Equal(1, started);
        Assert.Throws<WebException>(() => Protocol.ReadStatus(refused, () => { }, () => started++, ref seenAttempted, true, false));
        Assert.Equal(1, started);
    }

    [Fact]
    public void ReadKeyAcceptsASavedCodeAndRefusesATwentyCharacterOne()
    {
        Directory.CreateDirectory(Protocol.DataPath);
        Action<string> save = code => File.WriteAllBytes(Path.Combine(Protocol.DataPath, "pairing.dpapi"),
            ProtectedData.Protect(Encoding.ASCII.GetBytes(code), null, DataProtectionScope.CurrentUser));
        save(new string('a', 20));
        Assert.Throws<InvalidDataException>(() => Protocol.ReadKey());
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
        var existing = Enumerable.Range(0, 29).Select(index => "/plugins/" + index).ToList();
        existing.Add(chosen[0].ToUpperInvariant());
        var merged = Protocol.MergeFolders(existing, chosen.Take(3));
        Assert.Equal(32, merged.Count);
        Assert.Equal(existing, merged.Take(30));
        Assert.Throws<InvalidOperationException>(() => Protocol.MergeFolders(existing, chosen));
    }

    [Fact]
    public void DisplayStripsControlCharactersAndShortensLongText()
    {
        Assert.Equal("ab", Protocol.Display(" a\r\nb\t"));
        Assert.Equal(new string('x', 100) + "…", Protocol.Display(new string('x', 150)));
    }
}
