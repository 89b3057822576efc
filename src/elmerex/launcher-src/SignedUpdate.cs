/*
 * Fetches and checks signed launcher releases. Check downloads an envelope of at most 32 KiB from
 * the trust origin. Verify checks its RS256 signature with the built-in public key and applies the
 * release policy to the decoded payload. When the release's sequence equals the running build's,
 * Check returns null. Otherwise it reuses a cached setup named by its hash if that file validates.
 * If not, it downloads the setup to a random ".part" file, validates its size, "MZ" header and
 * SHA-256, and moves it into place. Both downloads share a three-minute budget, and the envelope
 * fetch has its own 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Elmerex {
    /// <summary>
    /// Sequence and Version describe the running build; Verify requires Modulus to be at least 384
    /// bytes, that is 3072 bits.
    /// </summary>
    public sealed class UpdateTrust {
        public string Origin, KeyId, Channel, Version;
        public byte[] Modulus, Exponent;
        public long Sequence;
    }
    public sealed class UpdateManifest {
        public string Version, Url, Sha256;
        public long Sequence, Size;
    }
    /// <summary>
    /// The envelope is kept so that Finish can verify it again just before launching.
    /// </summary>
    public sealed class UpdateCandidate {
        public string Path;
        public byte[] Envelope;
        public UpdateManifest Manifest;
    }
    public static class SignedUpdate {
        /// <summary>
        /// This is the largest setup accepted, 32 MiB in bytes.
        /// </summary>
        public const long MaxSetup = 33554432;
        /// <summary>
        /// With throwOnInvalid set, bytes that are not valid UTF-8 raise an exception instead of
        /// being replaced.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Only lowercase is accepted, which matches the output of FileHash.
        /// </summary>
        static readonly Regex Hash = new Regex("\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches versions such as "1.2.3" or "1.2.3-beta.1".
        /// </summary>
        static readonly Regex Version = new Regex("\\A[0-9]+\\.[0-9]+\\.[0-9]+(?:-[A-Za-z0-9.-]+)?\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Runs before any member is first used, and sets TLS 1.2 for the whole process.
        /// </summary>
        static SignedUpdate() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        static Dictionary<string, object> Object(object value) {
            Dictionary<string, object> found = value as Dictionary<string, object>;
            if (found == null) throw new InvalidDataException("Expected JSON object");
            return found;
        }
        static object Field(Dictionary<string, object> value, string key) {
            object found;
            if (!value.TryGetValue(key, out found)) throw new InvalidDataException("Missing release field");
            return found;
        }
        static string Text(Dictionary<string, object> value, string key) {
            string found = Field(value, key) as string;
            if (found == null) throw new InvalidDataException("Invalid release string");
            return found;
        }
        static long Integer(Dictionary<string, object> value, string key) {
            object raw = Field(value, key);
            // Only int and long are accepted, so fractions, quoted numbers and booleans are
            // rejected.
            if (!(raw is int || raw is long)) throw new InvalidDataException("Invalid release integer");
            long found = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            // The range is 1 to 2^53−1, the largest integer JSON numbers carry exactly in
            // JavaScript.
            if (found < 1 || found > 9007199254740991L) throw new InvalidDataException("Invalid release range");
            return found;
        }
        static byte[] Base64(string value, int maximum) {
            // The length is checked before decoding. For maximum 16384 the limit is 5462×4 = 21848
            // characters.
            if (value.Length > ((maximum + 2) / 3) * 4) throw new InvalidDataException("Oversized base64");
            byte[] found = Convert.FromBase64String(value);
            // Re-encoding and comparing rejects noncanonical input, such as embedded whitespace or
            // stray padding bits.
            if (found.Length > maximum || Convert.ToBase64String(found) != value) throw new InvalidDataException("Noncanonical base64");
            return found;
        }
        public static Uri Https(string value) {
            Uri found;
            if (!Uri.TryCreate(value, UriKind.Absolute, out found) || found.Scheme != "https" || found.Host.Length == 0 || found.UserInfo.Length != 0 || found.Fragment.Length != 0) throw new InvalidDataException("Invalid update URL");
            return found;
        }
        public static UpdateManifest Verify(byte[] raw, UpdateTrust trust, long now) {
            // The raw envelope may be at most 32768 bytes, the key id must be non-empty, and the
            // modulus at least 384 bytes.
            if (raw == null || raw.Length > 32768 || String.IsNullOrEmpty(trust.KeyId) || trust.Modulus == null || trust.Modulus.Length < 384) throw new InvalidDataException("Invalid signed release");
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32768, RecursionLimit = 16 };
            Dictionary<string, object> envelope = Object(json.DeserializeObject(Utf8.GetString(raw)));
            if (Text(envelope, "algorithm") != "RS256" || Text(envelope, "keyId") != trust.KeyId) throw new InvalidDataException("Unexpected signing key");
            byte[] payload = Base64(Text(envelope, "payload"), 16384);
            byte[] signature = Base64(Text(envelope, "signature"), trust.Modulus.Length);
            // The signature must be exactly the modulus length, for example 384 bytes for a
            // 3072-bit key.
            if (signature.Length != trust.Modulus.Length) throw new InvalidDataException("Invalid signature size");
            // The key is imported into an ephemeral container that is never saved.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = trust.Modulus, Exponent = trust.Exponent });
                // VerifyData checks a PKCS#1 v1.5 signature over the SHA-256 of the raw payload
                // bytes.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Release signature mismatch");
            }
            // The payload is parsed only after its signature has passed.
            Dictionary<string, object> manifest = Object(json.DeserializeObject(Utf8.GetString(payload)));
            long sequence = Integer(manifest, "sequence"), expires = Integer(manifest, "expiresAt");
            string version = Text(manifest, "launcherVersion"), channel = Text(manifest, "channel");
            // An equal sequence must carry the running version, and a higher one must carry a
            // different version. For example, with trust at sequence 7 and version 1.4.0: 7/1.4.0
            // passes and Check later returns null; 8/1.4.0 and 6/anything are rejected. Expiry
            // must be strictly after now.
            if (Integer(manifest, "schema") != 1 || Text(manifest, "kind") != "launcher" || Text(manifest, "platform") != "windows-x64" || sequence < trust.Sequence || expires <= now || !Version.IsMatch(version) || channel != trust.Channel || (channel != "alpha" && channel != "beta" && channel != "release") || (sequence == trust.Sequence && version != trust.Version) || (sequence > trust.Sequence && version == trust.Version)) throw new InvalidDataException("Release policy rejected");
            Dictionary<string, object> setup = Object(Field(manifest, "setup"));
            string url = Text(setup, "url"), hash = Text(setup, "sha256");
            long size = Integer(setup, "size");
            Uri setupUrl = Https(url), baseUrl = Https(trust.Origin);
            // The origin must be bare, with path "/" and no query. The setup must share its host
            // and port, be 2 bytes to MaxSetup, and carry a 64-hex hash.
            if (baseUrl.AbsolutePath != "/" || baseUrl.Query.Length != 0 || setupUrl.Authority != baseUrl.Authority || size < 2 || size > MaxSetup || !Hash.IsMatch(hash)) throw new InvalidDataException("Invalid release artifact");
            return new UpdateManifest { Version = version, Sequence = sequence, Url = url, Sha256 = hash, Size = size };
        }
        public static string FileHash(string path) {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        public static void ValidateFile(UpdateCandidate candidate) {
            FileInfo info = new FileInfo(candidate.Path);
            // The cheap checks run first, so a wrong size or a reparse point fails before the full
            // file is hashed.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length != candidate.Manifest.Size) throw new InvalidDataException("Invalid setup file");
            // The first two bytes must be the DOS "MZ" header.
            using (FileStream header = File.OpenRead(candidate.Path)) if (header.ReadByte() != 77 || header.ReadByte() != 90) throw new InvalidDataException("Setup is not PE");
            if (FileHash(candidate.Path) != candidate.Manifest.Sha256) throw new InvalidDataException("Setup checksum mismatch");
        }
        static void SafeDirectory(string path) {
            Directory.CreateDirectory(path);
            // The walk climbs to the root, so a reparse point anywhere above the cache is also
            // rejected.
            for (DirectoryInfo walk = new DirectoryInfo(path); walk != null; walk = walk.Parent) if ((walk.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Update directory is a link");
        }
        static HttpWebResponse Open(string url, int timeout, CancellationToken cancel, out HttpWebRequest request, out CancellationTokenRegistration registration) {
            request = (HttpWebRequest)WebRequest.Create(Https(url));
            request.Method = "GET";
            // With redirects off, any 3xx reply becomes a non-200 status and is rejected.
            request.AllowAutoRedirect = false;
            request.Timeout = timeout;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "ELMEREX-Launcher-Updater/2";
            HttpWebRequest pending = request;
            // Cancellation aborts the request, which interrupts blocking reads as well. On success
            // the caller owns the registration and disposes it; on failure it is disposed here.
            registration = cancel.Register(delegate { pending.Abort(); });
            try {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new InvalidDataException("Update HTTP status"); }
                return response;
            } catch { registration.Dispose(); throw; }
        }
        public static UpdateCandidate Check(UpdateTrust trust, string cache, CancellationToken cancel) {
            using (CancellationTokenSource total = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                // This three-minute budget also ends if the caller's token is cancelled.
                total.CancelAfter(TimeSpan.FromMinutes(3));
                byte[] envelope;
                using (CancellationTokenSource manifestCts = CancellationTokenSource.CreateLinkedTokenSource(total.Token)) {
                    manifestCts.CancelAfter(TimeSpan.FromSeconds(15));
                    HttpWebRequest request; CancellationTokenRegistration registration;
                    using (HttpWebResponse response = Open(trust.Origin + "/v1/launcher-updates/current", 15000, manifestCts.Token, out request, out registration))
                    using (registration)
                    using (Stream stream = response.GetResponseStream())
                    using (MemoryStream buffer = new MemoryStream()) {
                        byte[] chunk = new byte[4096]; int n;
                        while ((n = stream.Read(chunk, 0, chunk.Length)) > 0) {
                            // The token is checked only between chunks; the abort registration
                            // covers reads that are blocked.
                            manifestCts.Token.ThrowIfCancellationRequested();
                            // This cap equals the raw limit in Verify.
                            if (buffer.Length + n > 32768) throw new InvalidDataException("Oversized release");
                            buffer.Write(chunk, 0, n);
                        }
                        envelope = buffer.ToArray();
                    }
                }
                UpdateManifest manifest = Verify(envelope, trust, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // Equal sequence means the running build is current, so there is no candidate.
                if (manifest.Sequence == trust.Sequence) return null;
                SafeDirectory(cache);
                // Naming the file by hash gives each release its own cache file.
                string path = Path.Combine(cache, "ELMEREX-Setup-" + manifest.Sha256 + ".exe");
                UpdateCandidate candidate = new UpdateCandidate { Path = path, Manifest = manifest, Envelope = envelope };
                if (File.Exists(path)) {
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Setup cache is a link");
                    // A cached file that fails validation is renamed aside, not deleted, and then
                    // downloaded again.
                    try { ValidateFile(candidate); return candidate; } catch (InvalidDataException) { File.Move(path, Path.Combine(cache, "invalid-" + Guid.NewGuid().ToString("N") + ".cache")); }
                }
                // FileMode.CreateNew below fails if this random name already exists.
                string partial = Path.Combine(cache, "setup-" + Guid.NewGuid().ToString("N") + ".part");
                try {
                    HttpWebRequest request; CancellationTokenRegistration registration;
                    using (HttpWebResponse response = Open(manifest.Url, 30000, total.Token, out request, out registration))
                    using (registration)
                    using (Stream source = response.GetResponseStream())
                    using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        // ContentLength is -1 when the server sends none, and then only the byte
                        // count below applies.
                        if (response.ContentLength >= 0 && response.ContentLength != manifest.Size) throw new InvalidDataException("Setup size mismatch");
                        long copied = 0; byte[] chunk = new byte[65536]; int n;
                        while ((n = source.Read(chunk, 0, chunk.Length)) > 0) {
                            total.Token.ThrowIfCancellationRequested();
                            // The count is checked before writing, so the file never holds more
                            // than Size bytes.
                            copied += n; if (copied > manifest.Size) throw new InvalidDataException("Oversized setup");
                            output.Write(chunk, 0, n);
                        }
                        if (copied != manifest.Size) throw new InvalidDataException("Incomplete setup");
                        // Flush(true) pushes the data to disk before it is validated and moved.
                        output.Flush(true);
                    }
                    ValidateFile(new UpdateCandidate { Path = partial, Manifest = manifest });
                    // File.Move throws if the target already exists; the finally block then
                    // removes the partial file.
                    File.Move(partial, path);
                    return candidate;
                } finally { if (File.Exists(partial)) File.Delete(partial); }
            }
        }
    }
}
