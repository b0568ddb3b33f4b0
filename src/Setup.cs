/*
 * Prepares and runs a silent install of the launcher, kept apart from the window. CheckDir grades
 * a chosen folder as Ok, Warn or Block from its path, disk space and a write test, and TargetDir
 * then picks the actual folder. DownloadSignedSetup fetches the manifest and the setup file, and
 * RunSetup verifies that file and runs it with the folder. Other helpers find an existing install
 * through the registry, remove shortcuts, and detect or start the launcher. The shared FakeFree
 * field and the append-only temp log are the only mutable state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Lorvoro.Security;

namespace LorbeMex
{
    public enum PathLevel { Ok, Warn, Block }

    // Pasta, espaço, atalhos e execução do instalador, separados da janela.
    public static class Setup
    {
        public const string DefaultBaseUrl = "https://download.launcher.example";
        public const string SetupFile = "LorvoroLauncher-win-Setup.exe";
        public const string ExeName = "LorvoroLauncher.exe";

        /// <summary>
        /// 300L &lt;&lt; 20 is 300 MiB, below which CheckDir blocks; 5L &lt;&lt; 30 is 5 GiB, below
        /// which it only warns.
        /// </summary>
        public const long MinFree = 300L << 20;
        public const long WarnFree = 5L << 30;     // pouco para o jogo + modpack (~4 GB)

        // Nomes dos atalhos do launcher.
        public static readonly string[] ShortcutNames = { "Lorvoro RP - Launcher.lnk", "Lorvoro Launcher.lnk" };

        /// <summary>
        /// Log writes here and ignores any failure, so logging can never break a step.
        /// </summary>
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "Lorvoro-Instalador.log");

        // Teste: finge espaço livre no disco (bytes). Null = consulta de verdade.
        public static long? FakeFree;

        public static string BaseUrl
        {
            get
            {
                // An environment variable overrides the default; trailing slashes are cut, so a
                // value ending in "/" yields the same base as one without.
                string b = Environment.GetEnvironmentVariable("LORVORO_UPDATE_URL");
                return (string.IsNullOrWhiteSpace(b) ? DefaultBaseUrl : b.Trim()).TrimEnd('/');
            }
        }

        public static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvoro"); }
        }

        public static void Log(string msg)
        {
            try { File.AppendAllText(LogFile, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, msg, Environment.NewLine)); } catch { }
        }

        // Instalação existente, ou null: o registro é o do desinstalador do Lorvoro.
        public static string InstalledDir()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorvoroLauncher"))
                {
                    // A missing key or a non-string value both give null, and an install only
                    // counts when its exe exists under "current".
                    string loc = key != null ? key.GetValue("InstallLocation") as string : null;
                    return !string.IsNullOrEmpty(loc) && File.Exists(ExePath(loc)) ? loc : null;
                }
            }
            catch { return null; }
        }

        public static string ExePath(string dir) { return Path.Combine(dir, "current", ExeName); }

        public static long? FreeBytes(string full)
        {
            // FakeFree, when set, replaces the real query; null means unknown, and CheckDir then
            // shows "?" and skips both space limits.
            if (FakeFree != null) return FakeFree;
            try { return new DriveInfo(Path.GetPathRoot(full)).AvailableFreeSpace; }
            catch { return null; }
        }

        public static (PathLevel Level, string Hint, string FreeText) CheckDir(string path)
        {
            string full;
            // Environment variables are expanded before normalizing, so "%LOCALAPPDATA%\Lorvoro"
            // is checked as its real path; any exception here means an invalid path.
            try { full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim())); }
            catch { return (PathLevel.Block, "Esse caminho não é válido.", ""); }

            // Paths starting with two backslashes are network shares and are refused.
            if (!Path.IsPathRooted(full) || full.StartsWith(@"\\")) return (PathLevel.Block, "Escolha uma pasta em um disco local.", "");

            long? free = FreeBytes(full);
            string freeText = "Livre neste disco: " + (free == null ? "?" : Fmt.Size(free.Value));

            // Pastas do sistema precisam de administrador.
            Environment.SpecialFolder[] specials =
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.Windows
            };
            foreach (Environment.SpecialFolder sp in specials)
            {
                string sysDir = Environment.GetFolderPath(sp).TrimEnd('\\');
                if (sysDir.Length == 0) continue;
                // Matching the folder itself or folder plus "\" keeps a sibling like
                // "C:\WindowsApps" from counting as inside "C:\Windows".
                if (full.Equals(sysDir, StringComparison.OrdinalIgnoreCase) || full.StartsWith(sysDir + @"\", StringComparison.OrdinalIgnoreCase))
                    return (PathLevel.Block, "Essa pasta precisa de administrador. Escolha uma pasta sua, como a sugerida.", freeText);
            }
            // After normalizing, a drive root such as "C:\" is exactly 3 characters.
            if (full.Length <= 3) return (PathLevel.Block, "Escolha uma subpasta, não a raiz do disco.", freeText);

            // Sobe até achar um diretório existente.
            string existing = full;
            // For "D:\Jogos\Lorvoro" where only "D:\Jogos" exists, the loop stops at "D:\Jogos",
            // which is the folder the write test runs in.
            while (!Directory.Exists(existing))
            {
                string parent = Path.GetDirectoryName(existing);
                if (string.IsNullOrEmpty(parent)) return (PathLevel.Block, "Esse caminho não é válido.", freeText);
                existing = parent;
            }

            // Teste de escrita num arquivo temporário (some ao fechar).
            if (!CanWrite(existing)) return (PathLevel.Block, "Essa pasta precisa de administrador. Escolha uma pasta sua, como a sugerida.", freeText);

            // Block is checked before Warn; with 1 GiB free the first test fails and the second
            // returns Warn.
            if (free != null && free.Value < MinFree) return (PathLevel.Block, "Sem espaço suficiente nesse disco. Escolha outro.", freeText);
            if (free != null && free.Value < WarnFree) return (PathLevel.Warn, "Pouco espaço livre: o jogo e o modpack vão precisar de ~4 GB depois.", freeText);
            return (PathLevel.Ok, "", freeText);
        }

        // Cria um arquivo temporário no diretório (apaga ao fechar).
        private static bool CanWrite(string dir)
        {
            try
            {
                // A unique name avoids clashing with existing files, and DeleteOnClose removes the
                // probe when the using block ends.
                using (File.Create(Path.Combine(dir, ".lorvoro-" + Guid.NewGuid().ToString("N")), 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch { return false; }
        }

        // Pasta não vazia e sem instalação ganha a subpasta: nada se mistura com o que já está lá.
        public static string TargetDir(string chosen)
        {
            // Exceptions from an invalid path are not caught here, unlike in CheckDir.
            string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(chosen.Trim()));
            // A missing or empty folder, or one already holding Update.exe, is used as is; any
            // other non-empty folder gets a "Lorvoro" subfolder.
            if (Directory.Exists(full) && !File.Exists(Path.Combine(full, "Update.exe")) && Directory.EnumerateFileSystemEntries(full).Any())
                return Path.Combine(full, "Lorvoro");
            return full;
        }

        // Baixa o instalador do launcher pelo manifesto assinado.
        public static async Task<SignedRelease> DownloadSignedSetup(string baseUrl, string file, Action<long, long> progress, CancellationToken ct)
        {
            // The base URL is validated before any client is built, and the manifest must be
            // fetched before its Setup entry can be downloaded.
            SignedReleaseClient.ValidateBaseUrl(baseUrl);
            string publicKey = SigningTrust.EmbeddedPublicKey();
            using (SignedReleaseClient client = new SignedReleaseClient(baseUrl, publicKey, null, null))
            {
                SignedRelease release = await client.Fetch(ct);
                await client.Download(release, release.Setup, file, progress, ct);
                return release;
            }
        }

        // Verifica o arquivo baixado e executa o instalador em silêncio, mantendo-o aberto até o fim.
        public static async Task<int> RunSetup(string setupExe, string dir, SignedRelease release, Action<Process> started)
        {
            // The release time check uses the current UTC time and runs before the file is opened.
            release.ValidateTime(DateTimeOffset.UtcNow);
            // The stream stays open with read-only sharing through verification and the whole
            // install, so no other writer can open the file between the check and its execution.
            using (FileStream guard = new FileStream(setupExe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                release.Setup.VerifyStream(guard);
                // Trailing backslashes are doubled so the closing quote is not escaped under the
                // Windows argument rules: "C:\Jogos\" becomes "C:\Jogos\\" before the quote.
                string quotedDir = dir + new string('\\', dir.Length - dir.TrimEnd('\\').Length);
                ProcessStartInfo psi = new ProcessStartInfo(setupExe, "--silent --installto \"" + quotedDir + "\"") { UseShellExecute = false };
                using (Process p = Process.Start(psi))
                {
                    // The caller gets the process before the wait starts.
                    started(p);
                    // WaitForExit blocks, so it runs on the thread pool and the caller awaits
                    // instead.
                    await Task.Run(delegate { p.WaitForExit(); });
                    return p.ExitCode;
                }
            }
        }

        // Só os atalhos do Lorvoro: nunca varre a pasta.
        public static void RemoveShortcuts(bool desktop, bool startMenu)
        {
            // One try covers all folders, so an exception on one folder skips those after it; it
            // is logged, not rethrown.
            try
            {
                if (desktop)
                {
                    foreach (string d in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) })
                        DeleteLnk(d);
                }
                if (startMenu)
                {
                    DeleteLnk(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"));
                    DeleteLnk(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"));
                }
            }
            catch (Exception ex) { Log("atalhos: " + ex.Message); }
        }

        private static void DeleteLnk(string folder)
        {
            foreach (string name in ShortcutNames)
            {
                string p = Path.Combine(folder, name);
                // Only the listed shortcut names are touched in each folder.
                if (File.Exists(p)) { File.Delete(p); Log("atalho removido: " + p); }
            }
        }

        // Processos do launcher rodando a partir desta instalação. Quem não tem acesso ao
        // caminho (elevado) some da lista.
        public static Process[] RunningLauncher(string dir)
        {
            string want = ExePath(dir);
            List<Process> found = new List<Process>();
            // Matching by process name alone is not enough, so each process's main module path is
            // compared with this install's exe.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
            {
                try
                {
                    ProcessModule m = p.MainModule;
                    // Matching processes are returned undisposed; the caller owns them and must
                    // dispose each.
                    if (m != null && string.Equals(m.FileName, want, StringComparison.OrdinalIgnoreCase)) { found.Add(p); continue; }
                }
                catch { }
                // Non-matching processes and ones whose module can't be read (an access error) are
                // disposed here and left out.
                p.Dispose();
            }
            return found.ToArray();
        }

        // Sobe o launcher, se ainda não estiver rodando.
        public static void Launch(string dir)
        {
            Process[] running = RunningLauncher(dir);
            // Only the count matters here, so the handles are released right away.
            foreach (Process p in running) p.Dispose();
            if (running.Length > 0) return;
            string exe = ExePath(dir);
            // The working directory is the "current" folder, and the started process handle is
            // disposed at once without waiting.
            using (Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.Combine(dir, "current") })) { }
        }
    }
}
