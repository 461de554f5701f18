/*
 * Starts a locally cached game executable only after checking it against an RSA-signed manifest,
 * and downloads a newer verified build first when the cache holds no usable one. OnShown hands Run
 * to a worker thread. Run takes an exclusive lock file, then looks for a release through
 * current.json, then previous.json, then a download through Update, and launches it through
 * StartGame. While the game runs, Run keeps polling, and Update swaps newer builds into the cache
 * and rotates the two marker files. Release turns signed envelope bytes into a checked version,
 * hash and length, and Copy caps every stream read.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Holds the server base address that every update URL is built on. It also holds the base64 RSA
/// modulus that Release.Read pairs with a fixed public exponent to check manifest signatures. Each is
/// read once from its environment variable, PORTABLE_UPDATE_ORIGIN or PORTABLE_UPDATE_SIGNING_MODULUS,
/// when that is set.
/// </summary>
internal static class UpdateSettings
{
    internal static readonly string Origin = Environment.GetEnvironmentVariable("PORTABLE_UPDATE_ORIGIN") ?? "https://roadbook-updates.example/";
    internal static readonly string SigningModulus = Environment.GetEnvironmentVariable("PORTABLE_UPDATE_SIGNING_MODULUS") ??
        "w7eS1N58A0KCRmSyru/HF22bH4UlmskPgzFlZPc263x7aTNGrb+AEFBSJB17z2FilgvKWBDceXEBHMGKrdPtUAeY3T77L6GxyildDkwN3UdZwmXxrG2P5qSYKLF21RqjOzqYnRVMhDSYu5hpZMbjDFGUaiduQqVkhmVMCjtDnLxXbMOTXfD1MweAlyFB5KxVF8mMaX0vVX8FT+PHmIWzJEVdMXHHMNwnr9t0m29DD/vZOqg4UQHzVx2t8S7S/XroXF6yZNDbSLWP/pmc5oxXlIscK9FRvByvliQu2mYUFgy3U3uL5FxPi52ZgK39RBOuuXkXyCggkNQuJ5o7zEPSrfECSyQ5WWmGcrUDXFUOqdy3HbIMJdojM6o3jtLVrqNpz24eQd3HVH9oX9unoVH/wm+cRCXrfvYHzXeses/bQWhK0hjGl2oAg338iwvfK5r69Cgufv3zzk1eNvJXlPQw9uaIDJX13IQzpS2p++Aa0PylcIxafDAxuI/bXYGrH1C7";
}

internal sealed class PortableUpdateLauncher : Form
{
    [STAThread]
    private static void Main()
    {
        // Every HttpWebRequest this process makes is made over TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new PortableUpdateLauncher());
    }

    /// <summary>
    /// Shared by the UI thread and the worker. A user close cancels it, and OnShown disposes it
    /// only after Run has returned.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
    /// <summary>
    /// Set once Run has ended, so OnFormClosing lets the final Close through instead of turning it
    /// into another cancel request.
    /// </summary>
    private bool finished;

    private PortableUpdateLauncher()
    {
        Text = "Roadbook Trainer Portable";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new Size(400, 76);
        Padding = new Padding(16);
        status.Text = "Checking for Roadbook Trainer…";
        Controls.Add(status);
    }

    protected override async void OnShown(EventArgs args)
    {
        base.OnShown(args);
        // Created on the UI thread, so each Report from the worker runs here on the UI thread. A
        // null message is Run's signal that the game has started and the window should hide.
        var progress = new Progress<string>(delegate (string message)
        {
            if (message == null) { Hide(); }
            else { status.Text = message; }
        });
        try
        {
            await Task.Run(delegate () { Run(progress, cancellation.Token); });
        }
        catch (Exception error)
        {
            // A cancelled run also ends in an exception, so no error box is shown when the user
            // asked to stop.
            if (!cancellation.IsCancellationRequested)
            {
                MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // This must be set before Close, or OnFormClosing would treat the close as a user
            // cancel and keep the window open.
            finished = true;
            Close();
            cancellation.Dispose();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        base.OnFormClosing(args);
        // Only a user-initiated close during work is intercepted. It becomes a cancellation, and
        // the window stays until Run unwinds and the finally block above closes it.
        if (finished || args.CloseReason != CloseReason.UserClosing) { return; }
        args.Cancel = true;
        cancellation.Cancel();
        status.Text = "Cancelling…";
    }

    /// <summary>
    /// Spacing between background update checks while the game is running.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A release whose signature and manifest fields have passed Read's checks; its file name and
    /// verification come from these three values.
    /// </summary>
    private class Release
    {
        internal Version Version;
        internal string Sha256;
        internal long Length;

        internal string FileName
        {
            // Read rejects a fourth version component, so this always embeds exactly three parts,
            // e.g. 2.4.1.
            get { return "RoadbookTrainer-Portable-" + Version + "-Windows-x64.exe"; }
        }

        private static T Deserialize<T>(byte[] bytes)
        {
            var serializer = new DataContractJsonSerializer(typeof(T),
                new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 16 });
            using (var stream = new MemoryStream(bytes, false))
            {
                return (T)serializer.ReadObject(stream);
            }
        }

        internal static Release Read(byte[] envelope)
        {
            try
            {
                var signed = Deserialize<SignedEnvelope>(envelope);
                var payload = Convert.FromBase64String(signed.Payload);
                var signature = Convert.FromBase64String(signed.Signature);
                // PersistKeyInCsp false keeps the imported public key from being stored in a key
                // container after disposal.
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(UpdateSettings.SigningModulus),
                        Exponent = new byte[] { 1, 0, 1 }
                    });
                    // The signature covers the raw payload bytes, which are checked before any of
                    // them are parsed as a manifest.
                    if (!rsa.VerifyData(payload, "SHA256", signature))
                    {
                        throw new IOException("The update signature is invalid.");
                    }
                }
                var manifest = Deserialize<Manifest>(payload);
                Version version;
                if (!Version.TryParse(manifest.Version, out version) || version.Major < 1 ||
                    version.Build < 0 || version.Revision >= 0 || version.ToString(3) != manifest.Version ||
                    manifest.Length < 100000000L || manifest.Length > 2000000000L ||
                    !Regex.IsMatch(manifest.Sha256 ?? "", @"\A[a-f0-9]{64}\z"))
                {
                    throw new IOException("The update information is invalid.");
                }
                return new Release { Version = version, Sha256 = manifest.Sha256, Length = manifest.Length };
            }
            catch (Exception error)
            {
                // Parsing and crypto failures are wrapped as IOException, so callers such as
                // ReadMarker only need to catch one type. Other exception types pass through
                // unchanged.
                if (error is IOException) { throw; }
                if (!(error is ArgumentException || error is FormatException || error is NullReferenceException ||
                      error is CryptographicException || error is SerializationException ||
                      error is InvalidOperationException)) { throw; }
                throw new IOException("The signed update information is invalid.", error);
            }
        }

        internal bool Matches(FileStream file, CancellationToken token)
        {
            // A wrong length or a missing MZ header rejects the file before hashing any of it.
            if (file.Length != Length || file.ReadByte() != 'M' || file.ReadByte() != 'Z') { return false; }
            // Rewinds past the two header bytes just read, so the hash covers the whole file.
            file.Position = 0;
            using (var hash = SHA256.Create())
            using (var sink = new CryptoStream(Stream.Null, hash, CryptoStreamMode.Write))
            {
                // Copy throws if the file yields more than Length bytes while it is being hashed.
                Copy(file, sink, Length, null, token);
                sink.FlushFinalBlock();
                return BitConverter.ToString(hash.Hash).Replace("-", "")
                    .Equals(Sha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        [DataContract]
        private sealed class SignedEnvelope
        {
            [DataMember(Name = "payload", IsRequired = true)] public string Payload { get; set; }
            [DataMember(Name = "signature", IsRequired = true)] public string Signature { get; set; }
        }

        [DataContract]
        private sealed class Manifest
        {
            [DataMember(Name = "version", IsRequired = true)] public string Version { get; set; }
            [DataMember(Name = "sha256", IsRequired = true)] public string Sha256 { get; set; }
            [DataMember(Name = "length", IsRequired = true)] public long Length { get; set; }
        }
    }

    /// <summary>
    /// Runs on the worker thread from start to game exit. Holding the lock file open for the whole
    /// time makes a second launcher fail here while this one is updating or the game is running.
    /// </summary>
    private static void Run(IProgress<string> progress, CancellationToken token)
    {
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RoadbookTrainer", "portable-updates");
        Directory.CreateDirectory(cache);
        FileStream singleInstance;
        try
        {
            singleInstance = new FileStream(Path.Combine(cache, "update.lock"), FileMode.OpenOrCreate,
                FileAccess.Write, FileShare.None);
        }
        catch (IOException error)
        {
            // Only an HResult whose low 16 bits equal 32 becomes the already-open message. Any
            // other open failure propagates unchanged.
            if ((error.HResult & 0xFFFF) != 32) { throw; }
            throw new IOException("Roadbook Trainer is already open or updating.", error);
        }
        using (singleInstance)
        {
            Release release = VerifyCached(cache, "current.json", token);
            // True whenever current.json did not verify, even if previous.json then supplies the
            // release.
            bool downloaded = release == null;
            if (downloaded)
            {
                // A first-ever download has no current release, so Update installs whatever the
                // server offers.
                release = VerifyCached(cache, "previous.json", token) ?? Update(cache, null, progress, token);
            }
            token.ThrowIfCancellationRequested();
            using (var game = StartGame(cache, release, token))
            {
                // Hides the window once the game process exists.
                progress.Report(null);
                // If a download was just needed, the first background check waits 15 minutes. A
                // release verified from current.json gets checked at once on the first loop pass.
                DateTime nextUpdateCheck = DateTime.UtcNow + (downloaded ? PollInterval : TimeSpan.Zero);
                // Waking every 500 ms lets a cancel or a due check be noticed without waiting for
                // the game to exit.
                while (!game.WaitForExit(500) && !token.IsCancellationRequested)
                {
                    if (DateTime.UtcNow >= nextUpdateCheck)
                    {
                        // Never interrupt a running game for a background update.
                        try { release = Update(cache, release, null, token); }
                        catch (IOException) { }
                        catch (WebException) { }
                        catch (InvalidOperationException) { }
                        // Rescheduled after a success or a swallowed failure, so a failing server
                        // is retried every 15 minutes rather than every loop pass.
                        nextUpdateCheck = DateTime.UtcNow + PollInterval;
                    }
                }
            }
        }
    }

    private static Process StartGame(string cache, Release release, CancellationToken token)
    {
        // The signed executable remains open from its verified bytes until the
        // game process exists, closing the verification-to-launch window.
        string executable = Path.Combine(cache, release.FileName);
        using (var file = File.OpenRead(executable))
        {
            if (!release.Matches(file, token)) { throw new IOException("Game files failed verification."); }
            return Process.Start(new ProcessStartInfo(executable)
            {
                WorkingDirectory = cache,
                UseShellExecute = false
            });
        }
    }

    /// <summary>
    /// Fetches and verifies the signed manifest. It returns current unchanged unless the server's
    /// version is strictly newer; with no current release it always installs. On install it
    /// downloads into a .partial file, verifies it, moves it into place, then writes the envelope
    /// as the new current.json.
    /// </summary>
    private static Release Update(string cache, Release current, IProgress<string> progress, CancellationToken token)
    {
        if (progress != null)
        {
            progress.Report("Checking for the latest portable release…");
        }
        byte[] envelope = null;
        Read(UpdateSettings.Origin + "__rrs-updates/portable.json", token, delegate (HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream()) { Copy(stream, memory, 16384, null, token); envelope = memory.ToArray(); }
        });
        Release latest = Release.Read(envelope);
        if (current != null && latest.Version.CompareTo(current.Version) <= 0) { return current; }

        string final = Path.Combine(cache, latest.FileName);
        string partial = final + ".partial";
        string marker = Path.Combine(cache, "current.json");
        string markerPartial = marker + ".partial";
        string archived = Path.Combine(cache, "previous.json");
        try
        {
            // The partial file is opened with CreateNew below, so a stale one from an interrupted
            // run must go first.
            File.Delete(partial);
            // A matching file already in the cache skips the download, and only the markers are
            // rewritten.
            if (!VerifyFile(final, latest, token))
            {
                string assetUrl = UpdateSettings.Origin + "__rrs-updates/" + latest.Version + "/" + latest.FileName;
                Read(assetUrl, token, delegate (HttpWebResponse response)
                {
                    using (var stream = response.GetResponseStream())
                    using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // A ContentLength of -1 means unknown and is allowed. Copy still stops the
                        // stream at latest.Length bytes.
                        if (response.ContentLength >= 0 && response.ContentLength != latest.Length)
                        {
                            throw new IOException("The update server returned an unexpected game size.");
                        }
                        Copy(stream, file, latest.Length, progress, token);
                        // Flushing to disk before verifying means the bytes that are checked and
                        // then renamed are the bytes actually stored.
                        file.Flush(true);
                    }
                });
                if (!VerifyFile(partial, latest, token))
                {
                    throw new IOException("The downloaded game failed verification.");
                }
                if (File.Exists(final))
                {
                    File.Replace(partial, final, null);
                }
                else
                {
                    File.Move(partial, final);
                }
            }
            token.ThrowIfCancellationRequested();

            // Read before the rotation below overwrites previous.json, because its executable may
            // need deleting afterwards.
            Release oldMarker = ReadMarker(archived);

            using (var file = new FileStream(markerPartial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                file.Write(envelope, 0, envelope.Length);
                file.Flush(true);
            }
            if (File.Exists(marker))
            {
                // Rotates the markers: the old current.json becomes previous.json and the verified
                // envelope becomes current.json.
                File.Replace(markerPartial, marker, archived);
            }
            else
            {
                File.Move(markerPartial, marker);
            }
            // After the rotation, neither marker points at the old previous release, so its
            // executable is deleted on a best-effort basis when it is older than current.
            if (oldMarker != null && current != null && oldMarker.Version < current.Version)
            {
                try { File.Delete(Path.Combine(cache, oldMarker.FileName)); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return latest;
        }
        finally
        {
            // Removes leftovers whether Update succeeded, failed or was cancelled.
            File.Delete(partial);
            File.Delete(markerPartial);
        }
    }

    /// <summary>
    /// Performs one GET and hands only a 200 response to receive. The connection gets 8 seconds to
    /// respond, and each read or write gets 25 seconds.
    /// </summary>
    private static void Read(string url, CancellationToken token, Action<HttpWebResponse> receive)
    {
        token.ThrowIfCancellationRequested();
        var request = (HttpWebRequest)WebRequest.Create(url);
        // With redirects off, any 3xx reply reaches the status check below and is rejected.
        request.AllowAutoRedirect = false;
        request.Timeout = 8000;
        request.ReadWriteTimeout = 25000;
        // Cancelling the token aborts the request, so a blocked connect or read ends instead of
        // waiting for its timeout.
        using (token.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse())
        {
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new IOException("The portable update service returned an unexpected response.");
            }
            receive(response);
        }
    }

    /// <summary>
    /// Copies until the input ends, throwing if more than limit bytes arrive. The limit is also the
    /// denominator for the progress percentage.
    /// </summary>
    private static void Copy(Stream input, Stream destination, long limit, IProgress<string> progress, CancellationToken token)
    {
        var buffer = new byte[131072];
        long total = 0;
        int lastPercent = -1;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int read = input.Read(buffer, 0, buffer.Length);
            if (read == 0) { break; }
            total += read;
            if (total > limit) { throw new IOException("The update response exceeded its expected size."); }
            destination.Write(buffer, 0, read);
            // For example, 50,000,000 bytes of a 200,000,000-byte limit gives 25. Progress is
            // reported only when this whole number changes.
            int percent = (int)(total * 100L / limit);
            if (progress != null && lastPercent != percent)
            {
                lastPercent = percent;
                progress.Report(percent == 100 ? "Verifying game files…" : "Downloading game… " + percent + "%");
            }
        }
    }

    /// <summary>
    /// Returns null when the marker is missing, unreadable or fails Release.Read, since each of
    /// those surfaces as IOException.
    /// </summary>
    private static Release ReadMarker(string path)
    {
        try
        {
            using (var markerFile = File.OpenRead(path))
            using (var memory = new MemoryStream())
            {
                // A marker holds one signed envelope, so more than 16384 bytes is treated as
                // invalid.
                Copy(markerFile, memory, 16384, null, CancellationToken.None);
                return Release.Read(memory.ToArray());
            }
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Yields a release only when its marker verifies and the executable it names matches by
    /// length, header and SHA-256.
    /// </summary>
    private static Release VerifyCached(string cache, string marker, CancellationToken token)
    {
        Release release = ReadMarker(Path.Combine(cache, marker));
        if (release == null || !VerifyFile(Path.Combine(cache, release.FileName), release, token)) { return null; }
        return release;
    }

    /// <summary>
    /// Opens the file for reading only for the duration of the check.
    /// </summary>
    private static bool VerifyFile(string path, Release release, CancellationToken token)
    {
        if (!File.Exists(path)) { return false; }
        using (var file = File.OpenRead(path)) { return release.Matches(file, token); }
    }
}
