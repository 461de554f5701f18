/*
 * One test a job of the launcher, through its own Run and window, against the update-service
 * stand-in served in-process on a free loopback port with a key of its own. Mono puts
 * LocalApplicationData under XDG_DATA_HOME, which each test points at a folder of its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Publishes the game stand-in as 1.0.0, 1.1.0 and 1.2.0 once per run, keeping each envelope, and
/// serves the folder with 1.2.0 as the latest release.
/// </summary>
public sealed class Updates : IDisposable
{
    /// <summary>
    /// The tests call an index into this array a release: 0 is 1.0.0 and 2 is 1.2.0. The last entry
    /// is the one that portable.json names once the constructor is done.
    /// </summary>
    public static readonly string[] Versions = { "1.0.0", "1.1.0", "1.2.0" };
    /// <summary>
    /// Each fixture instance gets a random temp folder that holds the published files and the
    /// signing key that Publish creates on first use.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Envelopes[i] is the signed portable.json for Versions[i]. Tests write these back to restore
    /// the manifest or to seed the cache markers.
    /// </summary>
    public readonly string[] Envelopes = new string[Versions.Length];
    public readonly string Origin;
    private readonly HttpListener server;

    public Updates()
    {
        string game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.exe");
        // Each Publish overwrites the same portable.json, so it is read straight after its own
        // Publish. After the loop the file on disk is the 1.2.0 envelope.
        for (int i = 0; i < Versions.Length; i++)
        {
            UpdateServer.Publish(Folder, game, Versions[i]);
            Envelopes[i] = File.ReadAllText(Path.Combine(Folder, "__rrs-updates", "portable.json"));
        }
        // Binding port 0 lets the system pick a free loopback port. The probe is stopped so that
        // Serve can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = UpdateServer.Serve(Folder, port);
        Origin = "http://127.0.0.1:" + port + "/";
        // These process-wide variables point the launcher at this server. Modulus reads the key
        // that Publish stored in Folder, so it matches every envelope.
        Environment.SetEnvironmentVariable("PORTABLE_UPDATE_ORIGIN", Origin);
        Environment.SetEnvironmentVariable("PORTABLE_UPDATE_SIGNING_MODULUS", UpdateServer.Modulus(Folder));
    }

    public void Dispose()
    {
        // Stopping the listener ends Serve's accept loop, which returns when GetContext throws.
        // Only then is the folder deleted.
        server.Stop();
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own data folder. The Updates
/// fixture is built once and shared by the whole class.
/// </summary>
public sealed class LauncherTests : IClassFixture<Updates>, IDisposable
{
    /// <summary>
    /// Run, the status field and the window's constructor are nonpublic, so every test reaches them
    /// through this Type by reflection.
    /// </summary>
    private static readonly Type Launcher = Assembly.Load("PortableUpdateLauncher").GetType("PortableUpdateLauncher");
    private readonly Updates updates;
    private readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string cache;

    public LauncherTests(Updates updates)
    {
        this.updates = updates;
        // This is set per test and is process-wide. It relies on xUnit running the tests of one
        // class one after another.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        cache = Path.Combine(data, "RoadbookTrainer", "portable-updates");
        Directory.CreateDirectory(cache);
    }

    public void Dispose()
    {
        Directory.Delete(data, true);
    }

    private static string FileName(int release)
    {
        return "RoadbookTrainer-Portable-" + Updates.Versions[release] + "-Windows-x64.exe";
    }

    private string Published(int release)
    {
        return Path.Combine(updates.Folder, "__rrs-updates", Updates.Versions[release], FileName(release));
    }

    private string[] GameLog()
    {
        return File.ReadAllLines(Path.Combine(cache, "game.log"));
    }

    /// <summary>
    /// Puts a published release into the cache with its envelope as the given marker.
    /// </summary>
    private void Cache(int release, string marker)
    {
        // File.Copy without overwrite throws if the file exists. The fresh data folder means it
        // never does.
        File.Copy(Published(release), Path.Combine(cache, FileName(release)));
        File.WriteAllText(Path.Combine(cache, marker), updates.Envelopes[release]);
    }

    /// <summary>
    /// Inverts every bit of the byte at offset 1000, so 0x00 becomes 0xFF. Published files are at
    /// least 100,000,000 bytes, so the offset is always inside. A second call restores the file.
    /// </summary>
    private static void Flip(string path)
    {
        using (var file = new FileStream(path, FileMode.Open))
        {
            file.Position = 1000;
            int value = file.ReadByte();
            file.Position = 1000;
            file.WriteByte((byte)(value ^ 0xFF));
        }
    }

    private sealed class Reports : IProgress<string>
    {
        public readonly List<string> List = new List<string>();
        /// <summary>
        /// The lock keeps the list consistent if Report is called from more than one thread.
        /// </summary>
        public void Report(string message) { lock (List) { List.Add(message); } }
    }

    /// <summary>
    /// Calls the launcher's Run with a progress that records each report in order.
    /// </summary>
    private static List<string> Run()
    {
        var reports = new Reports();
        try
        {
            // The TargetInvocationException from Invoke is unwrapped and rethrown with its stack
            // intact. This lets Assert.Throws<IOException> see the launcher's own exception and
            // message.
            Launcher.GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { reports, CancellationToken.None });
        }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
        return reports.List;
    }

    /// <summary>
    /// One UI thread for every window of the run: Mono's Windows Forms posts progress and
    /// continuations through the first UI thread it saw, so a window on a later thread never hears them.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        // Queued actions run one at a time. Application.Run blocks, so the next window's work
        // waits until the previous window closes.
        var ui = new Thread(delegate () { foreach (Action next in work.GetConsumingEnumerable()) { next(); } });
        // Windows Forms needs a single-threaded apartment. The thread is a background thread so it
        // never keeps the test process alive.
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        return work;
    }

    /// <summary>
    /// Creates and runs the window as Main does, on the UI thread, and returns the texts its
    /// status showed. onText runs on the window's thread after each one. A window that stays open,
    /// as it would behind an error box, fails the test after a minute.
    /// </summary>
    private List<string> Show(Action<Form, string> onText, out bool visibleAtClose)
    {
        var texts = new List<string>();
        bool visible = true;
        var closed = new ManualResetEventSlim();
        UiWork.Add(delegate ()
        {
            // The second argument lets Activator call the nonpublic parameterless constructor.
            var form = (Form)Activator.CreateInstance(Launcher, true);
            var status = (Label)Launcher.GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            status.TextChanged += delegate { texts.Add(status.Text); onText(form, status.Text); };
            // Records Visible as closing starts. The first test expects false because the window
            // hides while the game runs.
            form.FormClosing += delegate { visible = form.Visible; };
            Application.Run(form);
            closed.Set();
        });
        // closed.Set happens after Application.Run returns, so texts and visible are complete once
        // Wait succeeds.
        Assert.True(closed.Wait(TimeSpan.FromMinutes(1)), "The window stayed open.");
        visibleAtClose = visible;
        return texts;
    }

    private void AssertNothingInstalled()
    {
        Assert.Empty(Directory.GetFiles(cache, "*.exe"));
        Assert.Empty(Directory.GetFiles(cache, "*.partial"));
        Assert.False(File.Exists(Path.Combine(cache, "current.json")));
    }

    [Fact]
    public void WindowShowsProgressHidesWhileTheGameRunsAndClosesWhenItExits()
    {
        bool visibleAtClose;
        var texts = Show(delegate { }, out visibleAtClose);
        // The ellipsis here is the single character "…", not three dots.
        Assert.Contains(texts, text => text.StartsWith("Downloading game… ") && text.EndsWith("%"));
        Assert.False(visibleAtClose);
        Assert.Equal(new[] { FileName(2) }, GameLog());
    }

    [Fact]
    public void FirstRunDownloadsVerifiesInstallsAndStartsTheLatestRelease()
    {
        var reports = Run();
        Assert.Equal("Checking for the latest portable release…", reports[0]);
        // With reports such as [checking, 5%, 80%, verifying, null], Count is 5. Skip(1).Take(2)
        // checks only the two percent reports.
        Assert.All(reports.Skip(1).Take(reports.Count - 3), report => Assert.Matches(@"\ADownloading game… \d+%\z", report));
        // The launcher's last report is expected to be null.
        Assert.Equal(new[] { "Verifying game files…", null }, reports.Skip(reports.Count - 2));
        Assert.True(File.Exists(Path.Combine(cache, FileName(2))));
        Assert.Equal(updates.Envelopes[2], File.ReadAllText(Path.Combine(cache, "current.json")));
        Assert.Equal(new[] { FileName(2) }, GameLog());
    }

    [Fact]
    public void CachedReleaseStartsAtOnceAndTheBackgroundCheckInstallsTheNewerOne()
    {
        Cache(0, "previous.json");
        Cache(1, "current.json");
        // A single null report means no progress was shown before the game started. The newer
        // release was fetched afterwards.
        Assert.Equal(new string[] { null }, Run());
        Assert.Equal(new[] { FileName(1) }, GameLog());
        Assert.Equal(updates.Envelopes[2], File.ReadAllText(Path.Combine(cache, "current.json")));
        // The background install moves 1.1.0's envelope to previous.json and deletes the 1.0.0
        // executable.
        Assert.Equal(updates.Envelopes[1], File.ReadAllText(Path.Combine(cache, "previous.json")));
        Assert.True(File.Exists(Path.Combine(cache, FileName(2))));
        Assert.False(File.Exists(Path.Combine(cache, FileName(0))));
    }

    [Fact]
    public void PreviousReleaseStartsWhenTheCurrentOneFailsVerification()
    {
        Cache(0, "previous.json");
        Cache(1, "current.json");
        // This corrupts only the current executable, so 1.0.0 from previous.json is expected to
        // start.
        Flip(Path.Combine(cache, FileName(1)));
        Assert.Equal(new string[] { null }, Run());
        Assert.Equal(new[] { FileName(0) }, GameLog());
    }

    private void Refused(string message, Action breakIt, Action mendIt)
    {
        breakIt();
        try { Assert.Equal(message, Assert.Throws<IOException>(() => Run()).Message); }
        finally { mendIt(); }
        AssertNothingInstalled();
    }

    [Fact]
    public void BadUpdatesAreRefusedAndNothingIsInstalled()
    {
        string portable = Path.Combine(updates.Folder, "__rrs-updates", "portable.json");
        string latest = updates.Envelopes[2];
        Action mend = delegate { File.WriteAllText(portable, latest); };
        // This is the index of the first character of the signature's base64 value.
        int signature = latest.IndexOf("\"signature\":\"") + "\"signature\":\"".Length;
        // Swapping one base64 character always gives a different signature: an A becomes B, and
        // anything else becomes A.
        string tampered = latest.Substring(0, signature) + (latest[signature] == 'A' ? 'B' : 'A') + latest.Substring(signature + 1);
        Refused("The update signature is invalid.", delegate { File.WriteAllText(portable, tampered); }, mend);
        // This manifest is signed with the real key, so its signature passes. Only its two-part
        // version and zero hash are wrong.
        string twoPartVersion = "{\"version\":\"1.2\",\"sha256\":\"" + new string('0', 64) + "\",\"length\":100000000}";
        Refused("The update information is invalid.",
            delegate { File.WriteAllText(portable, UpdateServer.Sign(updates.Folder, twoPartVersion)); }, mend);
        // Breaking and mending are the same Flip, since flipping twice restores the published
        // file.
        Refused("The downloaded game failed verification.", delegate { Flip(Published(2)); }, delegate { Flip(Published(2)); });
        // A listener on a longer prefix of the same port answers the manifest request with a redirect.
        var redirect = new HttpListener();
        redirect.Prefixes.Add(updates.Origin + "__rrs-updates/");
        Refused("The portable update service returned an unexpected response.", delegate
        {
            redirect.Start();
            redirect.GetContextAsync().ContinueWith(delegate (Task<HttpListenerContext> request)
            {
                // The Location header points the manifest request back to the server root.
                request.Result.Response.Redirect(updates.Origin);
                request.Result.Response.Close();
            });
        }, redirect.Stop);
    }

    [Fact]
    public void SecondLauncherIsRefusedWhileTheLockIsHeld()
    {
        // Holding update.lock with FileShare.None stands in for a launcher that is already
        // running.
        using (new FileStream(Path.Combine(cache, "update.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
        {
            Assert.Equal("Roadbook Trainer is already open or updating.", Assert.Throws<IOException>(() => Run()).Message);
        }
    }

    [Fact]
    public void ClosingTheWindowDuringTheDownloadCancelsIt()
    {
        // The closed flag makes sure Close is queued once, on the first download report.
        bool closed = false, visibleAtClose;
        var texts = Show(delegate (Form form, string text)
        {
            if (closed || !text.StartsWith("Downloading game…")) { return; }
            closed = true;
            // BeginInvoke defers Close until the TextChanged handler returns, instead of closing
            // the form inside it.
            form.BeginInvoke(new Action(form.Close));
        }, out visibleAtClose);
        // Cancelling must not leave a partial download, an executable or current.json behind.
        Assert.Contains("Cancelling…", texts);
        AssertNothingInstalled();
    }
}
