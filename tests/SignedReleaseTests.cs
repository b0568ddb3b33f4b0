using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LorbeMex;
using Lorvoro.Security;
using Xunit;

namespace LorbeMex.Tests
{
    // Starts stubs/ReleaseServer on a free loopback port over a folder whose setup is a small script.
    public sealed class ReleaseServerFixture : IDisposable
    {
        public const string Script = "#!/bin/sh\n[ \"$1\" = --silent ] && [ \"$2\" = --installto ] || exit 2\nmkdir -p \"$3/current\" && : > \"$3/current/LorvoroLauncher.exe\"\n";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "lorbemex-srv-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process _server;

        public ReleaseServerFixture()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, Setup.SetupFile), Script);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // tests/bin/<Configuration>/<tfm>/ -> stubs/ReleaseServer/bin/<Configuration>/net10.0/
            DirectoryInfo bin = new DirectoryInfo(AppContext.BaseDirectory);
            string dll = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "stubs", "ReleaseServer", "bin", bin.Parent.Name, "net10.0", "ReleaseServer.dll");
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(dll);
            psi.ArgumentList.Add(Folder);
            psi.ArgumentList.Add(port.ToString());
            _server = Process.Start(psi);
            // The server prints its first line once it listens.
            if (_server.StandardOutput.ReadLine() == null) throw new InvalidOperationException("ReleaseServer did not start: " + dll);
            Url = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    // The install screen's job: download through the signed manifest, verify, run the setup.
    public class SignedReleaseTests : IClassFixture<ReleaseServerFixture>, IDisposable
    {
        private readonly ReleaseServerFixture _srv;
        private readonly string _work = Path.Combine(Path.GetTempPath(), "lorbemex-" + Guid.NewGuid().ToString("N"));
        private readonly string _file;
        private readonly string _dir;

        public SignedReleaseTests(ReleaseServerFixture srv)
        {
            _srv = srv;
            Directory.CreateDirectory(_work);
            _file = Path.Combine(_work, Setup.SetupFile);
            _dir = Path.Combine(_work, "Lorvoro");
        }

        public void Dispose() { Directory.Delete(_work, true); }

        private async Task<SignedRelease> Download(Action<long, long> progress)
        {
            SignedRelease release = await Setup.DownloadSignedSetup(_srv.Url, _file, progress, CancellationToken.None);
            // Windows runs the .exe as it is; Linux needs the run bit for the script.
            File.SetUnixFileMode(_file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return release;
        }

        [Fact]
        public async Task DownloadsVerifiesAndRunsTheSetup()
        {
            long done = -1, total = -1;
            SignedRelease release = await Download((d, t) => { done = d; total = t; });
            Assert.Equal(ReleaseServerFixture.Script.Length, total);
            Assert.Equal(total, done);

            Assert.Equal(0, await Setup.RunSetup(_file, _dir, release, _ => { }));
            Assert.True(File.Exists(Setup.ExePath(_dir)));
        }

        [Fact]
        public async Task AChangedSetupIsNotRunAndAnExpiredReleaseIsRefused()
        {
            SignedRelease release = await Download((d, t) => { });
            File.AppendAllText(_file, "exit 0\n");
            await Assert.ThrowsAsync<InvalidDataException>(() => Setup.RunSetup(_file, _dir, release, _ => { }));
            Assert.False(Directory.Exists(_dir));

            release.ValidateTime(release.NotAfter);
            Assert.Throws<InvalidDataException>(() => release.ValidateTime(release.NotAfter.AddSeconds(1)));
        }

        [Fact]
        public async Task ServerSideChangesAreRefused()
        {
            // A manifest changed after it was signed: refused before anything is downloaded.
            string manifest = Path.Combine(_srv.Folder, "release.json");
            byte[] signed = File.ReadAllBytes(manifest);
            File.AppendAllText(manifest, " ");
            try { await Assert.ThrowsAsync<CryptographicException>(() => Download((d, t) => { })); }
            finally { File.WriteAllBytes(manifest, signed); }
            Assert.False(File.Exists(_file));

            // A setup that no longer has the manifest's size: an IOException the window shows as a
            // download failure.
            string setup = Path.Combine(_srv.Folder, Setup.SetupFile);
            File.AppendAllText(setup, "#");
            try
            {
                IOException ex = await Assert.ThrowsAsync<IOException>(() => Download((d, t) => { }));
                Assert.StartsWith("Download", ex.Message);
            }
            finally { File.WriteAllText(setup, ReleaseServerFixture.Script); }
        }

        [Fact]
        public void PlainHttpOnlyToLoopback()
        {
            SignedReleaseClient.ValidateBaseUrl(Setup.DefaultBaseUrl);
            SignedReleaseClient.ValidateBaseUrl(_srv.Url);
            Assert.Throws<ArgumentException>(() => SignedReleaseClient.ValidateBaseUrl("http://download.launcher.example"));
        }
    }
}
