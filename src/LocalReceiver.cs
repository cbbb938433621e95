/*
 * Runs a small TLS receiver on a fixed port that accepts connections only from private IPv4
 * addresses, pairs phones through a short-lived QR payload and then stores the files they send in
 * an inbox folder. OpenQr starts the listener and creates a session id and a one-time value that
 * expire after three minutes. Accept hands each connection to Serve on the thread pool; Serve
 * parses one POST request by hand and routes it to pairing, unlinking or upload. Paired devices
 * are kept only as SHA-256 digests of their bearer tokens, both in memory and in a devices file,
 * and the gate lock guards that set together with the QR state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// One-way private receiver. This computer creates a single-use secret before
// showing a QR code. A phone must reproduce that secret to pair, and every
// later request is protected by this computer's TLS certificate and paired key.
namespace Galvebex {
	internal sealed class LocalReceiver : IDisposable {
		public const int Port = 42683;
		/// <summary>
		/// Largest body accepted for design uploads, 48 × 1024 × 1024 = 50,331,648 bytes; every
		/// other route is capped at 4096 bytes in Serve.
		/// </summary>
		public const int Limit = 48 * 1024 * 1024;
		private readonly object gate = new object();
		/// <summary>
		/// Counts connections in progress; Accept takes a slot without waiting, and the worker
		/// releases it when Serve ends.
		/// </summary>
		private readonly SemaphoreSlim workers = new SemaphoreSlim(3);
		private readonly string root;
		private readonly Action<string> received;
		/// <summary>
		/// Holds lowercase hex SHA-256 digests of bearer tokens, never the tokens themselves; the
		/// devices file is rewritten on every change.
		/// </summary>
		private readonly HashSet<string> devices = new HashSet<string>();
		private readonly JavaScriptSerializer json = new JavaScriptSerializer();
		private X509Certificate2 certificate;
		private TcpListener listener;
		/// <summary>
		/// Current QR session; a null sid makes /v1/pair answer 403.
		/// </summary>
		private string sid, once;
		private DateTime expiry;

		/// <summary>
		/// Reloads paired digests, skipping any line that is not exactly 64 lowercase hex
		/// characters, so blank lines add nothing.
		/// </summary>
		public LocalReceiver(string directory, Action<string> onReceived) {
			root = directory; received = onReceived;
			var deviceFile = Path.Combine(root, "devices");
			if(File.Exists(deviceFile))
				foreach(var line in File.ReadAllLines(deviceFile))
					if(Regex.IsMatch(line, "^[a-f0-9]{64}$")) devices.Add(line);
		}
		public bool HasDevices { get { lock(gate) return devices.Count > 0; } }
		public string Inbox { get { return Path.Combine(root, "Recibidos"); } }

		/// <summary>
		/// BitConverter gives "0A-FF" for {0x0A, 0xFF}; removing dashes and lowering case yields
		/// "0aff".
		/// </summary>
		private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
		private static string Digest(byte[] data) { using(var sha = SHA256.Create()) return Hex(sha.ComputeHash(data)); }
		/// <summary>
		/// The argument is a byte count, so RandomHex(32) yields 64 hex characters, the shape the
		/// bearer-token regex expects.
		/// </summary>
		private static string RandomHex(int length) {
			var bytes = new byte[length]; using(var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return Hex(bytes);
		}
		public static bool IsLocal(IPAddress a) {
			if(a.AddressFamily != AddressFamily.InterNetwork) return false;
			var p = a.GetAddressBytes();
			return p[0] == 10 || (p[0] == 172 && p[1] >= 16 && p[1] <= 31) || (p[0] == 192 && p[1] == 168) || (p[0] == 169 && p[1] == 254);
		}
		/// <summary>
		/// Wi-Fi interfaces come first because OrderBy sorts key 0 ahead of 1; OpenQr only accepts
		/// a host from this list.
		/// </summary>
		public static IPAddress[] Addresses() {
			return NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 0 : 1)
				.SelectMany(n => n.GetIPProperties().UnicastAddresses)
				.Select(u => u.Address).Where(IsLocal).Distinct().ToArray();
		}
		/// <summary>
		/// Writes and flushes a uniquely named temporary file beside the target before swapping it
		/// in, so the target is only touched once the new bytes are complete; the finally removes
		/// the temporary file if any step threw.
		/// </summary>
		private static void Atomic(string target, byte[] bytes) {
			var tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				using(var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
				if(File.Exists(target)) File.Replace(tmp, target, null); else File.Move(tmp, target);
			} finally { if(File.Exists(tmp)) File.Delete(tmp); }
		}
		/// <summary>
		/// The first call creates a 2048-bit RSA self-signed certificate valid from one day ago for
		/// five years and stores its PFX encrypted with DPAPI for the current user; later runs load
		/// that same file, so the certificate pin stays the same across restarts.
		/// </summary>
		private void LoadCertificate() {
			if(certificate != null) return;
			Directory.CreateDirectory(root); Directory.CreateDirectory(Inbox);
			var id = Path.Combine(root, "identity.dpapi");
			if(!File.Exists(id)) {
				using(var rsa = RSA.Create()) {
					rsa.KeySize = 2048;
					var request = new CertificateRequest("CN=Galvebex Local", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
					using(var self = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
						Atomic(id, ProtectedData.Protect(self.Export(X509ContentType.Pfx), null, DataProtectionScope.CurrentUser));
				}
			}
			certificate = new X509Certificate2(ProtectedData.Unprotect(File.ReadAllBytes(id), null, DataProtectionScope.CurrentUser), (string)null, X509KeyStorageFlags.UserKeySet);
		}
		/// <summary>
		/// Returns early if a listener already exists; otherwise binds all interfaces on Port with
		/// a backlog of 8 and runs the accept loop in the background.
		/// </summary>
		public void Start() {
			lock(gate) {
				if(listener != null) return;
				LoadCertificate(); var server = new TcpListener(IPAddress.Any, Port);
				// Only one app may use the port. This prevents a second copy from
				// replacing the TLS identity promised by an existing QR code.
				server.Server.ExclusiveAddressUse = true;
				server.Start(8); listener = server; Task.Run(() => Accept(server));
			}
		}
		/// <summary>
		/// Each call replaces sid and once, so any QR shown earlier stops pairing; pin is the
		/// SHA-256 of the certificate's raw bytes, and expires is given in Unix seconds.
		/// </summary>
		public string OpenQr(IPAddress host) {
			if(!Addresses().Contains(host)) throw new IOException("Seleccione la dirección local de la computadora.");
			Start();
			lock(gate) {
				sid = RandomHex(16); once = RandomHex(32); expiry = DateTime.UtcNow.AddMinutes(3);
				return json.Serialize(new { kind = "galvebex-link", v = 1, host = host.ToString(), port = Port, sid = sid, once = once, pin = Digest(certificate.RawData), expires = (new DateTimeOffset(expiry)).ToUnixTimeSeconds() });
			}
		}
		/// <summary>
		/// Clearing sid is enough to block pairing, since /v1/pair checks it for null first.
		/// </summary>
		public void CloseQr() { lock(gate) { sid = null; once = null; } }
		/// <summary>
		/// Empties the file before the in-memory set, so every existing token then gets 401.
		/// </summary>
		public void ForgetAll() { lock(gate) { Atomic(Path.Combine(root, "devices"), new byte[0]); devices.Clear(); CloseQr(); } }
		public void Dispose() { lock(gate) { CloseQr(); if(listener != null) listener.Stop(); listener = null; } }

		/// <summary>
		/// Ends once the listener is stopped and accepting throws; a client from a non-private
		/// address, or one arriving while all worker slots are taken, is closed at once rather than
		/// queued.
		/// </summary>
		private async Task Accept(TcpListener server) {
			while(true) {
				TcpClient client;
				try { client = await server.AcceptTcpClientAsync().ConfigureAwait(false); }
				catch(SocketException) { return; } catch(ObjectDisposedException) { return; }
				if(!IsLocal(((IPEndPoint)client.Client.RemoteEndPoint).Address) || !workers.Wait(0)) { client.Close(); continue; }
				// Keep a strict three-connection ceiling.
				ThreadPool.QueueUserWorkItem(_ => { using(client) try { Serve(client); } catch(IOException) {} catch(Exception) {} finally { workers.Release(); } });
			}
		}
		/// <summary>
		/// Reads one CRLF-terminated line of printable ASCII, charging each byte against the shared
		/// budget; a bare CR, a control or non-ASCII byte, end of stream or an empty budget throws
		/// InvalidDataException.
		/// </summary>
		private static string Line(Stream s, ref int budget) {
			var bytes = new List<byte>();
			while((--budget) > 0) {
				int x = s.ReadByte(); if(x < 0) break;
				if(x == 13) {
					if(s.ReadByte() == 10) return Encoding.ASCII.GetString(bytes.ToArray());
					break;
				}
				if(x < 32 || x > 126) break;
				bytes.Add((byte)x);
			}
			throw new InvalidDataException();
		}
		/// <summary>
		/// Loops because Read may return fewer bytes than asked for; a zero read means the peer
		/// closed before sending length bytes.
		/// </summary>
		private static byte[] Body(Stream s, int length) {
			var data = new byte[length]; int got = 0;
			while(got < length) { int read = s.Read(data, got, length - got); if(read == 0) throw new EndOfStreamException(); got += read; }
			return data;
		}
		/// <summary>
		/// Sends Connection: close because Serve handles exactly one request per connection.
		/// </summary>
		private static void Reply(Stream s, int status, object result) {
			var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(result));
			var h = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Result\r\nContent-Type: application/json\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
			s.Write(h, 0, h.Length); s.Write(body, 0, body.Length); s.Flush();
		}
		/// <summary>
		/// The guard timer closes the socket two minutes after Serve starts, on top of the 20 s
		/// receive and 12 s send timeouts that bound each single operation.
		/// </summary>
		private void Serve(TcpClient client) {
			client.ReceiveTimeout = 20000; client.SendTimeout = 12000;
			var guard = new Timer(_ => client.Close(), null, TimeSpan.FromMinutes(2), Timeout.InfiniteTimeSpan);
			try {
				using(var secure = new SslStream(client.GetStream(), false)) {
					secure.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
					// The 8192-byte budget is shared by the request line and all headers, limiting
					// the whole request head.
					int budget = 8192; var parts = Line(secure, ref budget).Split(' ');
					if(parts.Length != 3 || parts[0] != "POST" || parts[2] != "HTTP/1.1") { Reply(secure, 400, new { error = "request" }); return; }
					var headers = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
					// Header names match case-insensitively; a repeated header makes Add throw,
					// which drops the connection without a reply.
					while(true) { var line = Line(secure, ref budget); if(line == "") break; int at = line.IndexOf(':'); if(at <= 0) throw new InvalidDataException(); headers.Add(line.Substring(0, at), line.Substring(at + 1).Trim()); }
					string path = parts[1], lengthText;
					int length;
					// Body only reads a fixed count, so Content-Length is required and
					// Transfer-Encoding is refused; e.g. a 5000-byte pairing body gets 413.
					if(!headers.TryGetValue("Content-Length", out lengthText) || !int.TryParse(lengthText, out length) || length < 0 ||
						headers.ContainsKey("Transfer-Encoding") || length > (path == "/v1/design" ? Limit : 4096)) { Reply(secure, 413, new { error = "size" }); return; }
					if(path == "/v1/pair") {
						var request = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(Body(secure, length)));
						lock(gate) {
							if(sid == null || DateTime.UtcNow >= expiry || !request.ContainsKey("sid") || !request.ContainsKey("once") || request["sid"] != sid || request["once"] != once) { Reply(secure, 403, new { error = "expired" }); return; }
							// Only the digest is stored, and the token is returned just once; the
							// file is written before the set changes, so a failed write leaves
							// memory and disk in agreement.
							var token = RandomHex(32); string added = Digest(Encoding.ASCII.GetBytes(token));
							Atomic(Path.Combine(root, "devices"), Encoding.ASCII.GetBytes(string.Join("\n", devices.Concat(new[] { added }))));
							devices.Add(added); CloseQr();
							Reply(secure, 200, new { v = 1, name = Environment.MachineName, token = token });
						}
						return;
					}
					string auth;
					// Substring(7) below drops the "Bearer " prefix before hashing.
					if(!headers.TryGetValue("Authorization", out auth) || !Regex.IsMatch(auth, "^Bearer [a-f0-9]{64}$")) { Reply(secure, 401, new { error = "unpaired" }); return; }
					string device = Digest(Encoding.ASCII.GetBytes(auth.Substring(7)));
					lock(gate) { if(!devices.Contains(device)) { Reply(secure, 401, new { error = "unpaired" }); return; } }
					if(path == "/v1/unlink") {
						lock(gate) { devices.Remove(device); Atomic(Path.Combine(root, "devices"), Encoding.ASCII.GetBytes(string.Join("\n", devices))); }
						Reply(secure, 200, new { unlinked = true }); return;
					}
					if(path != "/v1/printer" && path != "/v1/design") { Reply(secure, 404, new { error = "route" }); return; }
					string idHeader;
					// The id must equal the SHA-256 of the body and also names the stored file, so
					// the same device resending the same content gets 200 without a second write.
					if(!headers.TryGetValue("X-Transfer-Id", out idHeader) || !Regex.IsMatch(idHeader, "^[a-f0-9]{64}$")) { Reply(secure, 400, new { error = "id" }); return; }
					byte[] data = Body(secure, length);
					if(Digest(data) != idHeader) { Reply(secure, 400, new { error = "integrity" }); return; }
					bool design = path == "/v1/design";
					string target = Path.Combine(Inbox, device.Substring(0, 16) + "-" + idHeader + (design ? ".dtprint" : ".printer"));
					bool save = false;
					lock(gate) {
						// Checked again because an unlink or ForgetAll may have run while the body
						// was being read.
						if(!devices.Contains(device)) { Reply(secure, 401, new { error = "unpaired" }); return; }
						if(!File.Exists(target)) {
							// Content is validated in a .partial file and moved to its final name
							// only if it passes; the finally removes any leftover.
							string temporal = Path.Combine(Inbox, Guid.NewGuid().ToString("N") + ".partial");
							try {
								using(var f = new FileStream(temporal, FileMode.CreateNew, FileAccess.Write)) { f.Write(data, 0, data.Length); f.Flush(true); }
								// Any exception while reading the design, as while parsing a
								// printer, is answered with 422.
								if(design) { Dictionary<string, Art> ignored; MobilePackage.Read(temporal, out ignored); }
								else {
									var share = new JavaScriptSerializer().Deserialize<PrinterShare>(Encoding.UTF8.GetString(data));
									IPAddress address;
									// The address must be private IPv4 and written exactly as
									// IPAddress prints it.
									if(share == null || !IPAddress.TryParse(share.address, out address) || !IsLocal(address) || address.ToString() != share.address) throw new InvalidDataException();
								}
								File.Move(temporal, target); save = true;
							} catch(Exception) { Reply(secure, 422, new { error = design ? "unsupportedDesign" : "invalidPrinter" }); return; }
							finally { if(File.Exists(temporal)) File.Delete(temporal); }
						}
					}
					// Runs outside the lock and only for newly stored files.
					if(save) received(target);
					Reply(secure, 200, new { v = 1, id = idHeader, received = true });
				}
			} finally { guard.Dispose(); }
		}
		/// <summary>
		/// Only address is checked; the file is stored exactly as received.
		/// </summary>
		public class PrinterShare { public string address { get; set; } public string displayName { get; set; } public string makeAndModel { get; set; } public string printerUuid { get; set; } public bool verified { get; set; } }
	}
}
