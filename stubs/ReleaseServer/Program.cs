// Stand-in for the launcher's release server, which can't be had here. It signs a manifest for the
// setup in <folder> with the development key and serves the folder on 127.0.0.1:<port>.
// Start: dotnet run --project stubs/ReleaseServer -- <folder> <port>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ReleaseServer
{
    public static class Program
    {
        // Private half of the development pair whose public half is in SigningTrust.
        private const string DevPrivateKeyPem =
            "-----BEGIN PRIVATE KEY-----\n" +
            "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgywVUyukbbuIZFTdV\n" +
            "PqmkL1YTIhTn2IrBNj2jsWrlZ22hRANCAASHhIDEhsqi1rUL4UFYAwk1uobatwDv\n" +
            "qhsK7yMPWGr7zNVllu8VoMdD1iIH4GiuRFoH7+PJG1+NGyAphEjAGz1M\n" +
            "-----END PRIVATE KEY-----";

        private const string SetupFile = "LorvoroLauncher-win-Setup.exe";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("uso: ReleaseServer <pasta> <porta>");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            WriteManifest(folder);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[1])}/");
            listener.Start();
            Console.WriteLine($"Servindo {folder} em http://127.0.0.1:{args[1]}");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                Task.Run(() => Serve(folder, ctx));
            }
        }

        // release.json for the folder's setup, valid from a little before now for some days,
        // and release.json.sig: base64 ECDSA P-256 / SHA-256 over its exact bytes.
        private static void WriteManifest(string folder)
        {
            string setup = Path.Combine(folder, SetupFile);
            byte[] hash;
            long size;
            using (FileStream fs = File.OpenRead(setup))
            {
                hash = SHA256.HashData(fs);
                size = fs.Length;
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(new
            {
                notBefore = now.AddMinutes(-10),
                notAfter = now.AddDays(7),
                setup = new { file = SetupFile, size = size, sha256 = Convert.ToHexString(hash).ToLowerInvariant() }
            });
            using (ECDsa key = ECDsa.Create())
            {
                key.ImportFromPem(DevPrivateKeyPem);
                File.WriteAllBytes(Path.Combine(folder, "release.json"), json);
                File.WriteAllText(Path.Combine(folder, "release.json.sig"), Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256)), Encoding.ASCII);
            }
        }

        // Files of the folder itself only, with their length; anything else is 404.
        private static void Serve(string folder, HttpListenerContext ctx)
        {
            try
            {
                string path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath)));
                if (!File.Exists(path))
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                using (FileStream fs = File.OpenRead(path))
                {
                    ctx.Response.ContentLength64 = fs.Length;
                    fs.CopyTo(ctx.Response.OutputStream);
                }
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            finally { ctx.Response.Close(); }
        }
    }
}
