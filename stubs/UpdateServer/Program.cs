/*
 * Stand-in for the portable update service. It works in the folder named on its command line:
 *   modulus <folder>                    prints the base64 modulus of the folder's signing key
 *   publish <folder> <exe> <version>    publishes a game executable and a signed portable.json
 *   serve <folder> <port>               serves the folder over HTTP on 127.0.0.1
 * The RSA 3072-bit signing key (exponent 65537) is kept in the folder and made on first use.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public static class UpdateServer
{
    private static void Main(string[] args)
    {
        if (args[0] == "modulus") { Console.WriteLine(Modulus(args[1])); }
        else if (args[0] == "publish") { Publish(args[1], args[2], args[3]); }
        else if (args[0] == "serve")
        {
            Serve(args[1], int.Parse(args[2]));
            Thread.Sleep(Timeout.Infinite);
        }
        else { throw new ArgumentException("Unknown command: " + args[0]); }
    }

    private static RSACryptoServiceProvider Key(string folder)
    {
        string path = Path.Combine(folder, "signing-key.xml");
        var rsa = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false };
        if (File.Exists(path)) { rsa.FromXmlString(File.ReadAllText(path)); }
        else
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, rsa.ToXmlString(true));
        }
        return rsa;
    }

    /// <summary>
    /// The base64 modulus of the folder's signing key: the launcher's PORTABLE_UPDATE_SIGNING_MODULUS.
    /// </summary>
    public static string Modulus(string folder)
    {
        using (var rsa = Key(folder)) { return Convert.ToBase64String(rsa.ExportParameters(false).Modulus); }
    }

    /// <summary>
    /// Copies the executable under the file name that the launcher asks for, pads it with zero bytes
    /// to the manifest's lower bound of 100,000,000 bytes and signs a manifest of its hash and length.
    /// </summary>
    public static void Publish(string folder, string executable, string version)
    {
        string target = Path.Combine(folder, "__rrs-updates", version, "RoadbookTrainer-Portable-" + version + "-Windows-x64.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(executable, target, true);
        using (var file = new FileStream(target, FileMode.Open))
        using (var hash = SHA256.Create())
        {
            file.SetLength(Math.Max(file.Length, 100000000L));
            string sha256 = BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(Path.Combine(folder, "__rrs-updates", "portable.json"), Sign(folder,
                "{\"version\":\"" + version + "\",\"sha256\":\"" + sha256 + "\",\"length\":" + file.Length + "}"));
        }
    }

    /// <summary>
    /// Returns the envelope that the launcher reads: the manifest as base64 and a PKCS#1 v1.5
    /// SHA-256 signature over its bytes.
    /// </summary>
    public static string Sign(string folder, string manifest)
    {
        byte[] payload = Encoding.UTF8.GetBytes(manifest);
        using (var rsa = Key(folder))
        {
            return "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" +
                Convert.ToBase64String(rsa.SignData(payload, "SHA256")) + "\"}";
        }
    }

    /// <summary>
    /// Answers each GET of a file under the folder with 200 and its bytes, anything else with 404,
    /// until the returned listener is stopped.
    /// </summary>
    public static HttpListener Serve(string folder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(delegate ()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(folder, context); });
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Answer(string folder, HttpListenerContext context)
    {
        string path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
        try
        {
            if (context.Request.HttpMethod != "GET" || !File.Exists(path)) { context.Response.StatusCode = 404; }
            else
            {
                using (var file = File.OpenRead(path))
                {
                    context.Response.ContentLength64 = file.Length;
                    file.CopyTo(context.Response.OutputStream);
                }
            }
            context.Response.Close();
        }
        // A client that stops reading, such as a cancelled download, ends only its own answer.
        catch (Exception) { context.Response.Abort(); }
    }
}
