using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvoro.Security
{
    // Chave pública que assina as releases.
    public static class SigningTrust
    {
        /// <summary>
        /// Development P-256 key: a real release embeds its own release-signing public key here.
        /// </summary>
        private const string PublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEh4SAxIbKota1C+FBWAMJNbqG2rcA\n" +
            "76obCu8jD1hq+8zVZZbvFaDHQ9YiB+BorkRaB+/jyRtfjRsgKYRIwBs9TA==\n" +
            "-----END PUBLIC KEY-----";

        public static string EmbeddedPublicKey() { return PublicKeyPem; }
    }

    // Um arquivo da release: nome, tamanho e SHA-256 que o manifesto assinado promete.
    public sealed class SignedAsset
    {
        public readonly string File;
        public readonly long Size;
        public readonly string Sha256;

        public SignedAsset(string file, long size, string sha256)
        {
            File = file;
            Size = size;
            Sha256 = sha256;
        }

        // Lê o arquivo inteiro e confere tamanho e hash com o manifesto.
        public void VerifyStream(Stream stream)
        {
            byte[] hash = SHA256.HashData(stream);
            if (stream.Length != Size || !Convert.ToHexString(hash).Equals(Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O instalador baixado não confere com a release assinada.");
        }
    }

    // Manifesto da release, já com a assinatura verificada.
    public sealed class SignedRelease
    {
        public readonly DateTimeOffset NotBefore;
        public readonly DateTimeOffset NotAfter;
        public readonly SignedAsset Setup;

        private SignedRelease(DateTimeOffset notBefore, DateTimeOffset notAfter, SignedAsset setup)
        {
            NotBefore = notBefore;
            NotAfter = notAfter;
            Setup = setup;
        }

        internal static SignedRelease Parse(byte[] json)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement setup = root.GetProperty("setup");
                    return new SignedRelease(root.GetProperty("notBefore").GetDateTimeOffset(), root.GetProperty("notAfter").GetDateTimeOffset(),
                        new SignedAsset(setup.GetProperty("file").GetString(), setup.GetProperty("size").GetInt64(), setup.GetProperty("sha256").GetString()));
                }
            }
            catch (Exception ex) { throw new InvalidDataException("O manifesto da release não é válido.", ex); }
        }

        // Fora da janela notBefore..notAfter a release não vale (ou o relógio do PC está errado).
        public void ValidateTime(DateTimeOffset now)
        {
            if (now < NotBefore || now > NotAfter)
                throw new InvalidDataException("A release está fora da validade. Confira a data e a hora do computador.");
        }
    }

    // Baixa o manifesto assinado ({base}/release.json e .sig) e os arquivos que ele lista.
    public sealed class SignedReleaseClient : IDisposable
    {
        private readonly string _baseUrl;
        private readonly ECDsa _key;
        private readonly HttpClient _http;
        private readonly bool _ownsHttp;
        private readonly string _manifest;

        // http: null cria um HttpClient próprio; manifest: null usa "release.json".
        public SignedReleaseClient(string baseUrl, string publicKeyPem, HttpClient http, string manifest)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _key = ECDsa.Create();
            _key.ImportFromPem(publicKeyPem);
            _ownsHttp = http == null;
            _http = http ?? new HttpClient();
            _manifest = manifest ?? "release.json";
        }

        // Só https; http apenas para loopback (servidor de teste).
        public static void ValidateBaseUrl(string baseUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out uri)
                || !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
                throw new ArgumentException("O endereço de atualização precisa ser https: " + baseUrl);
        }

        /// <summary>
        /// The signature is ECDSA P-256 / SHA-256 (r||s, base64) over the exact bytes of the
        /// manifest, checked before anything in it is parsed.
        /// </summary>
        public async Task<SignedRelease> Fetch(CancellationToken ct)
        {
            byte[] json = await _http.GetByteArrayAsync(_baseUrl + "/" + _manifest, ct);
            string sig = await _http.GetStringAsync(_baseUrl + "/" + _manifest + ".sig", ct);
            byte[] signature;
            try { signature = Convert.FromBase64String(sig.Trim()); }
            catch (FormatException) { signature = Array.Empty<byte>(); }
            if (!_key.VerifyData(json, signature, HashAlgorithmName.SHA256))
                throw new CryptographicException("A assinatura da release não confere.");
            return SignedRelease.Parse(json);
        }

        // Baixa o arquivo para 'file', com progresso (feito, total); o total é o do manifesto.
        public async Task Download(SignedRelease release, SignedAsset asset, string file, Action<long, long> progress, CancellationToken ct)
        {
            long done = 0;
            using (HttpResponseMessage resp = await _http.GetAsync(_baseUrl + "/" + Uri.EscapeDataString(asset.File), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                using (Stream src = await resp.Content.ReadAsStreamAsync(ct))
                using (FileStream dst = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[81920];
                    progress(0, asset.Size);
                    while (true)
                    {
                        int n;
                        // A broken connection surfaces as an IOException; its message must start
                        // with "Download" for the window to show it as a network failure.
                        try { n = await src.ReadAsync(buf, 0, buf.Length, ct); }
                        catch (IOException ex) { throw new IOException("Download interrompido: " + ex.Message, ex); }
                        if (n == 0) break;
                        done += n;
                        if (done > asset.Size) break;
                        await dst.WriteAsync(buf, 0, n, ct);
                        progress(done, asset.Size);
                    }
                }
            }
            if (done != asset.Size)
                throw new IOException($"Download com tamanho diferente do esperado ({asset.Size} bytes).");
        }

        public void Dispose()
        {
            _key.Dispose();
            if (_ownsHttp) _http.Dispose();
        }
    }
}
