/*
 * Exercises the launcher's update path end to end, plus one run of the built launcher executable.
 * The launcher test starts ELMEREX.exe under mono with LOCALAPPDATA pointed at a temporary
 * profile, then reads the log it leaves there. The update tests share one RSA key: Trust publishes
 * its public half and Release signs with its private half, so every envelope built here verifies
 * against every trust built here unless a test alters it. Release output is either handed straight
 * to SignedUpdate.Verify or served by the loopback HTTPS Server to SignedUpdate.Check, which the
 * tests expect to fetch, verify and cache the setup file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Elmerex {
    public class LauncherTests {
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(3072);
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each call creates a fresh, empty
        /// folder under the temp path.
        /// </summary>
        static string Temporary() { string path = Path.Combine(Path.GetTempPath(), "elmerex-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
        /// <summary>
        /// Yields null instead of throwing when the file is absent or in use, so WaitFor can keep
        /// polling; FileNotFoundException and DirectoryNotFoundException both derive from
        /// IOException.
        /// </summary>
        static string Read(string path) { try { return File.ReadAllText(path); } catch (IOException) { return null; } }
        static bool WaitFor(Func<bool> condition, int seconds) {
            // Checks the condition every 100 ms until the deadline, so 30 seconds allows roughly
            // 300 checks; it returns true at the first success.
            for (DateTime deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; Thread.Sleep(100)) if (condition()) return true;
            return false;
        }
        static Process Start(string file, string arguments, string folder) { return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder }); }
        /// <summary>
        /// BitConverter gives "AB-CD-…"; removing hyphens and lowering case yields the 64-character
        /// lowercase hex used in the manifest and in cache file names.
        /// </summary>
        static string Sha256(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Seed 7 makes the 4096 bytes identical on every call, so the hash in a manifest matches
        /// the bytes the server serves.
        /// </summary>
        static byte[] Setup() { byte[] setup = new byte[4096]; new Random(7).NextBytes(setup); setup[0] = 77; setup[1] = 90; return setup; }
        static UpdateTrust Trust(string origin) {
            RSAParameters key = Key.ExportParameters(false);
            // The trust pins sequence 54 and version 0.5.0, while Release defaults to sequence 55
            // and version 0.6.0, one step ahead.
            return new UpdateTrust { Origin = origin, KeyId = "test-key", Channel = "alpha", Version = "0.5.0", Sequence = 54L, Modulus = key.Modulus, Exponent = key.Exponent };
        }
        /// <summary>
        /// Both callbacks may be null; when given, they let a test alter one field while every
        /// other field stays valid.
        /// </summary>
        static byte[] Release(string origin, byte[] setup, Action<Dictionary<string, object>> changeManifest, Action<Dictionary<string, object>> changeEnvelope) {
            Dictionary<string, object> manifest = new Dictionary<string, object> { { "schema", 1 }, { "kind", "launcher" }, { "platform", "windows-x64" }, { "channel", "alpha" }, { "launcherVersion", "0.6.0" }, { "sequence", 55L }, { "expiresAt", Now + 3600 },
                { "setup", new Dictionary<string, object> { { "url", origin + "/setup.exe" }, { "sha256", Sha256(setup) }, { "size", setup.Length } } } };
            // Manifest edits happen before signing, so the signature still matches and only the
            // release policy can reject the result.
            if (changeManifest != null) changeManifest(manifest);
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(manifest));
            Dictionary<string, object> envelope = new Dictionary<string, object> { { "algorithm", "RS256" }, { "keyId", "test-key" }, { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(Key.SignData(payload, "SHA256")) } };
            // Envelope edits happen after signing, so they test the envelope checks, such as the
            // signature, keyId and payload encoding.
            if (changeEnvelope != null) changeEnvelope(envelope);
            return Encoding.UTF8.GetBytes(Json.Serialize(envelope));
        }

        /// <summary>
        /// Minimal HTTPS file server that answers exactly one GET per connection from Files.
        /// </summary>
        sealed class Server : IDisposable {
            /// <summary>
            /// Port 0 lets the OS pick a free port; Origin reads the chosen port back from the
            /// bound endpoint.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly X509Certificate2 certificate;
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public int SetupRequests;
            /// <summary>
            /// The background thread does not keep the test process alive if Dispose is never
            /// reached.
            /// </summary>
            public Server(X509Certificate2 certificate) { this.certificate = certificate; listener.Start(); new Thread(Serve) { IsBackground = true }.Start(); }
            public string Origin { get { return "https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port; } }
            /// <summary>
            /// The outer catches end the loop: once Dispose stops the listener, AcceptTcpClient
            /// throws one of them.
            /// </summary>
            void Serve() {
                try {
                    while (true) {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (SslStream ssl = new SslStream(client.GetStream())) {
                            try {
                                // TLS 1.2 only, with no client certificate and no revocation
                                // check.
                                ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                                StreamReader reader = new StreamReader(ssl, Encoding.ASCII);
                                // In a request line such as "GET /setup.exe HTTP/1.1", the second
                                // token is the path used as the Files key.
                                string path = reader.ReadLine().Split(' ')[1];
                                // Skips headers up to the blank line; it also stops at end of
                                // stream, where ReadLine returns null.
                                while (!String.IsNullOrEmpty(reader.ReadLine())) { }
                                byte[] body;
                                // A request for /setup.exe is counted even when no file is
                                // registered.
                                lock (Files) { if (path == "/setup.exe") SetupRequests++; Files.TryGetValue(path, out body); }
                                // A missing path gets a 404 with an empty body, and Connection:
                                // close matches the one-request-per-connection loop.
                                byte[] head = Encoding.ASCII.GetBytes((body == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\nContent-Length: " + (body == null ? 0 : body.Length) + "\r\nConnection: close\r\n\r\n");
                                ssl.Write(head); if (body != null) ssl.Write(body); ssl.Flush();
                            } catch (IOException) { } catch (AuthenticationException) { }
                        }
                    }
                } catch (SocketException) { } catch (ObjectDisposedException) { }
            }
            /// <summary>
            /// Stopping the listener makes the pending accept throw, which ends Serve.
            /// </summary>
            public void Dispose() { listener.Stop(); }
        }

        [Fact]
        public void StartRefusesIncompleteDistributionAndLogsWhy() {
            // The profile is a temporary folder, so the log path read below lies only under it.
            string profile = Temporary(), folder = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "ELMEREX.exe") + "\"") { UseShellExecute = false, WorkingDirectory = folder };
            info.EnvironmentVariables["LOCALAPPDATA"] = profile; info.EnvironmentVariables["ELMEREX_UPDATE_HEALTH"] = "1";
            // The launcher must exit within 60 seconds with code 1.
            using (Process launcher = Process.Start(info)) { Assert.True(launcher.WaitForExit(60000)); Assert.Equal(1, launcher.ExitCode); }
            string log = File.ReadAllText(Path.Combine(profile, "ELMEREX-Industrial", "logs", "launcher-host.log")).TrimEnd();
            // Only the final log line is checked, and it must name the failed integrity file.
            Assert.EndsWith("InvalidDataException: Launcher integrity check failed: bootstrap/dist/BUILD.json", log);
        }

        [Fact]
        public void MonitorChecksAgainOnDemandAndRemovesItsSignal() {
            string home = Temporary(), signal;
            // Disposing the monitor is what must remove the signal folder, checked after the using
            // block.
            using (UpdateMonitor monitor = new UpdateMonitor(home)) {
                signal = monitor.Signal; string status = Path.Combine(signal, "checked");
                Assert.Equal(Path.Combine(home, "updates"), Path.GetDirectoryName(signal));
                Assert.True(WaitFor(() => Read(status) == "unavailable", 30));
                // Deleting the status first means the next "unavailable" can only come from a new
                // check triggered by the check-now file.
                File.Delete(status); File.WriteAllText(Path.Combine(signal, "check-now"), "");
                Assert.True(WaitFor(() => Read(status) == "unavailable", 30));
            }
            Assert.False(Directory.Exists(signal));
        }

        [Fact]
        public void CheckDownloadsVerifiedSetupIntoCacheOnce() {
            string folder = Temporary(), cache = Path.Combine(folder, "updates"), other = Path.Combine(folder, "other");
            // Creates a self-signed localhost certificate valid for one day, then packs it into a
            // password-protected PFX with legacy SHA1/3DES algorithms.
            using (Process tool = Start("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 1 -keyout key.pem -out cert.pem", folder)) { tool.WaitForExit(); Assert.Equal(0, tool.ExitCode); }
            using (Process tool = Start("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:test -inkey key.pem -in cert.pem -out cert.pfx", folder)) { tool.WaitForExit(); Assert.Equal(0, tool.ExitCode); }
            X509Certificate2 certificate = new X509Certificate2(Path.Combine(folder, "cert.pfx"), "test");
            RemoteCertificateValidationCallback previous = ServicePointManager.ServerCertificateValidationCallback;
            // The callback is process-wide, so it accepts only this exact certificate, compared by
            // hash, and the finally block puts the previous callback back.
            ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) => presented != null && presented.GetCertHashString() == certificate.GetCertHashString();
            try {
                using (Server server = new Server(certificate)) {
                    UpdateTrust trust = Trust(server.Origin); byte[] setup = Setup();
                    server.Files["/v1/launcher-updates/current"] = Release(server.Origin, setup, null, null); server.Files["/setup.exe"] = setup;
                    UpdateCandidate candidate = SignedUpdate.Check(trust, cache, CancellationToken.None);
                    // The cached file is named after the setup's SHA-256.
                    Assert.Equal(Path.Combine(cache, "ELMEREX-Setup-" + Sha256(setup) + ".exe"), candidate.Path);
                    SignedUpdate.Verify(candidate.Envelope, trust, Now); SignedUpdate.ValidateFile(candidate);
                    Assert.Equal(candidate.Path, SignedUpdate.Check(trust, cache, CancellationToken.None).Path);
                    // The second Check returned the same path without fetching setup.exe again, so
                    // the count is still 1.
                    Assert.Equal(1, server.SetupRequests);
                    server.Files["/v1/launcher-updates/current"] = Release(server.Origin, setup, m => { m["sequence"] = 54L; m["launcherVersion"] = "0.5.0"; }, null);
                    // A manifest at the trust's own sequence and version is not an update, so
                    // Check returns null.
                    Assert.Null(SignedUpdate.Check(trust, cache, CancellationToken.None));
                    // One flipped bit at byte 100 no longer matches the hash the signed manifest
                    // still carries.
                    byte[] tampered = (byte[])setup.Clone(); tampered[100] ^= 1;
                    server.Files["/v1/launcher-updates/current"] = Release(server.Origin, setup, null, null); server.Files["/setup.exe"] = tampered;
                    Assert.Throws<InvalidDataException>(() => SignedUpdate.Check(trust, other, CancellationToken.None));
                    // The failed download into a fresh folder must leave no file behind.
                    Assert.Empty(Directory.GetFiles(other));
                }
            } finally { ServicePointManager.ServerCertificateValidationCallback = previous; }
        }

        [Fact]
        public void VerifyAppliesTheReleasePolicy() {
            // No server is started here; the origin only has to match between trust and manifest.
            const string origin = "https://localhost:8443";
            UpdateTrust trust = Trust(origin); byte[] setup = Setup();
            UpdateManifest passed = SignedUpdate.Verify(Release(origin, setup, null, null), trust, Now);
            Assert.Equal("0.6.0", passed.Version); Assert.Equal(55L, passed.Sequence); Assert.Equal(origin + "/setup.exe", passed.Url); Assert.Equal(setup.Length, passed.Size);
            Dictionary<string, byte[]> rejected = new Dictionary<string, byte[]> {
                { "changed signature byte", Release(origin, setup, null, e => { byte[] signature = Convert.FromBase64String((string)e["signature"]); signature[17] ^= 1; e["signature"] = Convert.ToBase64String(signature); }) },
                { "another keyId", Release(origin, setup, null, e => e["keyId"] = "other-key") },
                { "sequence below the trust's", Release(origin, setup, m => m["sequence"] = 53L, null) },
                { "trust's sequence with another version", Release(origin, setup, m => m["sequence"] = 54L, null) },
                { "another channel", Release(origin, setup, m => m["channel"] = "beta", null) },
                { "expiresAt not after now", Release(origin, setup, m => m["expiresAt"] = Now, null) },
                { "setup URL on another host", Release(origin, setup, m => ((Dictionary<string, object>)m["setup"])["url"] = "https://elsewhere.example/setup.exe", null) },
                { "noncanonical payload base64", Release(origin, setup, null, e => e["payload"] = " " + e["payload"]) }
            };
            // Record.Exception returns null when nothing is thrown, and null fails the "is" test,
            // so a missing exception fails too; the dictionary key serves as the failure message.
            foreach (KeyValuePair<string, byte[]> release in rejected) Assert.True(Record.Exception(() => SignedUpdate.Verify(release.Value, trust, Now)) is InvalidDataException, release.Key);
        }
    }
}
