/*
 * Gates the application on a server-checked license tied to this computer. Authorize hashes a
 * registry value and the volume serial number into a machine id, tries the key cached in a file
 * under the roaming application data folder, and falls back to ActivationForm. An accepted key is
 * saved and handed to a single background Heartbeat thread that keeps re-checking it.
 * ValidateLicense and FetchSignedToken both post the key, machine id and a fresh nonce, and accept
 * a reply only when it echoes the nonce, carries a recent timestamp and verifies against the
 * embedded ECDSA public key. LicenseKey and MachineId are set only by Authorize, so
 * FetchSignedToken must run after it.
 */
namespace App.Preferences {
	public static class LicenseManager {
		private static string licenseKey;
		private static string machineId;
		/// <summary>
		/// ANSI volume query used only for the serial number; both name buffers are passed as null
		/// with size 0.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationA", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
		private static extern bool GetVolumeInformation(string rootPath, System.Text.StringBuilder volumeName, int volumeNameSize, out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags, System.Text.StringBuilder fileSystemName, int fileSystemNameSize);
		/// <summary>
		/// Holds the key as the server returned it after a successful check, not as typed; null
		/// until Authorize succeeds.
		/// </summary>
		public static string LicenseKey {
			get {
				return LicenseManager.licenseKey;
			}
			private set {
				LicenseManager.licenseKey = value;
			}
		}
		/// <summary>
		/// Set at the start of Authorize, before any network call.
		/// </summary>
		public static string MachineId {
			get {
				return LicenseManager.machineId;
			}
			private set {
				LicenseManager.machineId = value;
			}
		}
		/// <summary>
		/// Builds a fresh per-request value from 16 cryptographically random bytes, each appended
		/// in the table's byte format; replies must echo it exactly, which ties each signed reply
		/// to one request.
		/// </summary>
		private static string CreateNonce() {
			byte[] bytes = new byte[16];
			System.Text.StringBuilder builder;
			using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) {
				rng.GetBytes(bytes);
			}
			builder = new System.Text.StringBuilder(32);
			for (int i = 0; i < bytes.Length; i++) {
				builder.Append(bytes[i].ToString(Strings.StringTable.Text121()));
			}
			return builder.ToString();
		}
		/// <summary>
		/// Decodes two characters per byte, e.g. "0aFF" gives {0x0A, 0xFF}; null, empty or
		/// odd-length input such as "abc", or any pair that fails to parse, yields null instead of
		/// an exception.
		/// </summary>
		private static byte[] HexToBytes(string hex) {
			if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0) {
				return null;
			}
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++) {
				if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i])) {
					return null;
				}
			}
			return bytes;
		}
		/// <summary>
		/// Checks an ECDSA signature with SHA-256 over the UTF-8 bytes of the message; the
		/// signature must decode to exactly 64 bytes, the r and s halves of a P-256 signature.
		/// </summary>
		private static bool VerifySignature(string message, string signatureHex) {
			try {
				byte[] signature = LicenseManager.HexToBytes(signatureHex);
				if (signature == null || signature.Length != 64) {
					return false;
				}
				byte[] data = System.Text.Encoding.UTF8.GetBytes(message);
				using (System.Security.Cryptography.CngKey key = System.Security.Cryptography.CngKey.Import(LicenseManager.PublicKeyBlob, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob)) {
					using (System.Security.Cryptography.ECDsaCng ecdsa = new System.Security.Cryptography.ECDsaCng(key)) {
						ecdsa.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
						return ecdsa.VerifyData(data, signature);
					}
				}
			}
			catch {
				// A malformed key blob or any CNG error counts as a failed check, so callers only
				// ever see true or false.
				return false;
			}
		}
		private static long UnixNow() {
			return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}
		/// <summary>
		/// Concatenates whatever identifying parts can be read and hashes them with 64-bit FNV-1a;
		/// each read is wrapped separately, so a missing registry value or a failed volume call
		/// just drops that part.
		/// </summary>
		public static string GetMachineId() {
			string source = Strings.StringTable.Text122();
			try {
				// Forces the 64-bit registry view so a 32-bit process reads the same value as a
				// 64-bit one.
				using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)) {
					using (Microsoft.Win32.RegistryKey subKey = baseKey.OpenSubKey(Strings.StringTable.Text123())) {
						string value = ((subKey != null) ? (subKey.GetValue(Strings.StringTable.Text124()) as string) : null);
						if (!string.IsNullOrEmpty(value)) {
							source += value;
						}
					}
				}
			}
			catch {
			}
			try {
				uint serialNumber;
				uint maxComponentLength;
				uint fileSystemFlags;
				// Only the serial number is used; it is appended after the table's separator text.
				if (LicenseManager.GetVolumeInformation(Strings.StringTable.Text125(), null, 0, out serialNumber, out maxComponentLength, out fileSystemFlags, null, 0)) {
					source = source + Strings.StringTable.Text126() + serialNumber.ToString();
				}
			}
			catch {
			}
			// If nothing was gathered, a fixed fallback text is hashed instead.
			if (string.IsNullOrEmpty(source)) {
				source = Strings.StringTable.Text127();
			}
			// FNV-1a: XOR in each byte, then multiply by the 64-bit prime; the product wraps
			// modulo 2^64 in the default unchecked context. ASCII encoding turns non-ASCII
			// characters into '?' before hashing.
			ulong hash = 14695981039346656037uL;
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(source);
			for (int i = 0; i < bytes.Length; i++) {
				hash ^= bytes[i];
				hash *= 1099511628211uL;
			}
			return Strings.StringTable.Text128() + hash.ToString(Strings.StringTable.Text129());
		}
		/// <summary>
		/// Creates the folder on every call, so callers can read or write without checking that it
		/// exists.
		/// </summary>
		private static string GetLicenseFilePath() {
			string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Strings.StringTable.Text30());
			System.IO.Directory.CreateDirectory(folder);
			return System.IO.Path.Combine(folder, Strings.StringTable.Text130());
		}
		/// <summary>
		/// Returns the trimmed file text, or the table's default text when the file is missing or
		/// unreadable; Authorize treats an empty result as no cached key.
		/// </summary>
		private static string ReadCachedLicense() {
			try {
				string path = LicenseManager.GetLicenseFilePath();
				if (!System.IO.File.Exists(path)) {
					return Strings.StringTable.Text122();
				}
				return System.IO.File.ReadAllText(path).Trim();
			}
			catch {
				return Strings.StringTable.Text122();
			}
		}
		/// <summary>
		/// Write failures are swallowed: activation still succeeds, but the key will be asked for
		/// again at the next start.
		/// </summary>
		private static void SaveCachedLicense(string key) {
			try {
				System.IO.File.WriteAllText(LicenseManager.GetLicenseFilePath(), (key ?? Strings.StringTable.Text122()).Trim());
			}
			catch {
			}
		}
		/// <summary>
		/// Called on a permanent failure so a rejected key is not tried again at the next start.
		/// </summary>
		public static void DeleteCachedLicense() {
			try {
				string path = LicenseManager.GetLicenseFilePath();
				if (System.IO.File.Exists(path)) {
					System.IO.File.Delete(path);
				}
			}
			catch {
			}
		}
		/// <summary>
		/// Escapes text for the hand-built request bodies; null or empty gives the default text.
		/// The first replacement runs before the second, so text produced by the second is not
		/// replaced again.
		/// </summary>
		private static string EscapeJson(string value) {
			if (string.IsNullOrEmpty(value)) {
				return Strings.StringTable.Text122();
			}
			return value.Replace(Strings.StringTable.Text131(), Strings.StringTable.Text132()).Replace(Strings.StringTable.Text133(), Strings.StringTable.Text134());
		}
		/// <summary>
		/// Finds the first occurrence of the quoted name followed by the marker tail and returns
		/// the raw text up to the next double quote, without unescaping; a missing name or an
		/// unterminated value gives the default text.
		/// </summary>
		private static string ReadJsonString(string json, string name) {
			string marker = Strings.StringTable.Text133() + name + Strings.StringTable.Text135();
			int index = json.IndexOf(marker, System.StringComparison.Ordinal);
			if (index < 0) {
				return Strings.StringTable.Text122();
			}
			int start = index + marker.Length;
			int end = json.IndexOf('"', start);
			if (end < 0) {
				return Strings.StringTable.Text122();
			}
			return json.Substring(start, end - start);
		}
		/// <summary>
		/// Reads the run of digits and minus signs after the marker, e.g. 42 gives 42. A missing
		/// name, an empty run, or a run TryParse rejects, such as "12-3" or a value beyond long
		/// range, gives 0.
		/// </summary>
		private static long ReadJsonLong(string json, string name) {
			string marker = Strings.StringTable.Text133() + name + Strings.StringTable.Text136();
			int index = json.IndexOf(marker, System.StringComparison.Ordinal);
			if (index < 0) {
				return 0L;
			}
			int start = index + marker.Length;
			int end = start;
			while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) {
				end++;
			}
			if (end <= start) {
				return 0L;
			}
			long result;
			if (!long.TryParse(json.Substring(start, end - start), out result)) {
				return 0L;
			}
			return result;
		}
		/// <summary>
		/// True only when the name is followed by the exact literal text from the table; any other
		/// spacing or value reads as false.
		/// </summary>
		private static bool ReadJsonTrue(string json, string name) {
			return json.IndexOf(Strings.StringTable.Text133() + name + Strings.StringTable.Text137(), System.StringComparison.Ordinal) >= 0;
		}
		/// <summary>
		/// Lists the five error codes that end a license instead of counting as a transient
		/// failure; one of them is also the tooltip ValidateLicense sets on a bad signature, so an
		/// unverifiable reply is handled as permanent.
		/// </summary>
		private static bool IsPermanentFailure(string error) {
			if (string.IsNullOrEmpty(error)) {
				return false;
			}
			return error == Strings.StringTable.Text138() || error == Strings.StringTable.Text139() || error == Strings.StringTable.Text140() || error == Strings.StringTable.Text141() || error == Strings.StringTable.Text142();
		}
		/// <summary>
		/// IsEnabled becomes true only after a verified reply; on every other path Tooltip carries
		/// the reason and Title keeps the normalized key. The call blocks its thread for up to the
		/// client timeout.
		/// </summary>
		public static ShortcutEntry ValidateLicense(string key, string machineId) {
			ShortcutEntry entry = new ShortcutEntry();
			// Trims and upper-cases the key, e.g. " ab-12 " becomes "AB-12", matching the
			// upper-case text box in ActivationForm.
			entry.Title = (key ?? Strings.StringTable.Text122()).Trim().ToUpperInvariant();
			ShortcutEntry result = entry;
			// An empty key skips the request entirely.
			if (string.IsNullOrEmpty(result.Title)) {
				result.Tooltip = Strings.StringTable.Text143();
				return result;
			}
			try {
				string nonce = LicenseManager.CreateNonce();
				using (System.Net.Http.HttpResponseMessage response = LicenseManager.Client.PostAsync(LicenseManager.ValidateEndpoint, new System.Net.Http.StringContent(Strings.StringTable.Text144() + LicenseManager.EscapeJson(result.Title) + Strings.StringTable.Text145() + LicenseManager.EscapeJson(machineId) + Strings.StringTable.Text146() + nonce + Strings.StringTable.Text147(), System.Text.Encoding.UTF8, Strings.StringTable.Text148()))
					.GetAwaiter().GetResult()) {
					int statusCode = (int)response.StatusCode;
					string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					// Server errors and rate limiting get the same generic tooltip used when a
					// refusal carries no error text.
					if (statusCode >= 500 || statusCode == 429) {
						result.Tooltip = Strings.StringTable.Text149();
					}
					else if (!LicenseManager.ReadJsonTrue(body, Strings.StringTable.Text150())) {
						result.Tooltip = LicenseManager.ReadJsonString(body, Strings.StringTable.Text151());
						if (string.IsNullOrEmpty(result.Tooltip)) {
							result.Tooltip = Strings.StringTable.Text149();
						}
					}
					else {
						string licensedKey = LicenseManager.ReadJsonString(body, Strings.StringTable.Text152());
						string icon = LicenseManager.ReadJsonString(body, Strings.StringTable.Text153());
						string subtitle = LicenseManager.ReadJsonString(body, Strings.StringTable.Text154());
						string label = LicenseManager.ReadJsonString(body, Strings.StringTable.Text155());
						string echoedNonce = LicenseManager.ReadJsonString(body, Strings.StringTable.Text156());
						long timestamp = LicenseManager.ReadJsonLong(body, Strings.StringTable.Text157());
						string signature = LicenseManager.ReadJsonString(body, Strings.StringTable.Text158());
						// The nonce must match this request and the server timestamp must be
						// within an hour of the local clock either way, e.g. a reply 3601 seconds
						// off is rejected.
						if (!string.Equals(echoedNonce, nonce, System.StringComparison.Ordinal) || System.Math.Abs(LicenseManager.UnixNow() - timestamp) > 3600L) {
							result.Tooltip = Strings.StringTable.Text159();
						}
						else if (!LicenseManager.VerifySignature(Strings.StringTable.Text160() + licensedKey + Strings.StringTable.Text161() + icon + Strings.StringTable.Text161() + subtitle + Strings.StringTable.Text161() + echoedNonce + Strings.StringTable.Text161() + timestamp.ToString() + Strings.StringTable.Text161() + label, signature)) {
							result.Tooltip = Strings.StringTable.Text142();
						}
						else {
							result.IsEnabled = true;
							// Title becomes the server's form of the key, which Authorize stores
							// and caches.
							result.Title = licensedKey;
							result.IsHidden = LicenseManager.ReadJsonTrue(body, Strings.StringTable.Text162());
							result.Subtitle = subtitle;
							result.Path = LicenseManager.ReadJsonString(body, Strings.StringTable.Text163());
							result.Icon = icon;
							result.Label = label;
						}
					}
				}
			}
			catch {
				// Network errors, timeouts and any exception while reading the reply end here with
				// their own tooltip.
				result.Tooltip = Strings.StringTable.Text164();
			}
			return result;
		}
		/// <summary>
		/// Requires Authorize to have set LicenseKey and MachineId; throws on any refusal, stale
		/// reply or bad signature instead of returning a status.
		/// </summary>
		public static string FetchSignedToken() {
			if (string.IsNullOrEmpty(LicenseManager.LicenseKey) || string.IsNullOrEmpty(LicenseManager.MachineId)) {
				throw new System.Exception(Strings.StringTable.Text165());
			}
			string nonce = LicenseManager.CreateNonce();
			using (System.Net.Http.HttpResponseMessage response = LicenseManager.Client.PostAsync(LicenseManager.TokenEndpoint, new System.Net.Http.StringContent(Strings.StringTable.Text144() + LicenseManager.EscapeJson(LicenseManager.LicenseKey) + Strings.StringTable.Text145() + LicenseManager.EscapeJson(LicenseManager.MachineId) + Strings.StringTable.Text146() + nonce + Strings.StringTable.Text147(), System.Text.Encoding.UTF8, Strings.StringTable.Text148()))
					.GetAwaiter().GetResult()) {
				string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				if (!response.IsSuccessStatusCode || !LicenseManager.ReadJsonTrue(body, Strings.StringTable.Text166())) {
					string error = LicenseManager.ReadJsonString(body, Strings.StringTable.Text151());
					// The exception text uses the server's error code when present, otherwise the
					// HTTP status.
					throw new System.Exception(Strings.StringTable.Text167() + (string.IsNullOrEmpty(error) ? response.StatusCode.ToString() : error));
				}
				string token = LicenseManager.ReadJsonString(body, Strings.StringTable.Text168());
				string echoedNonce = LicenseManager.ReadJsonString(body, Strings.StringTable.Text156());
				long timestamp = LicenseManager.ReadJsonLong(body, Strings.StringTable.Text157());
				string signature = LicenseManager.ReadJsonString(body, Strings.StringTable.Text158());
				// A tighter five-minute window than ValidateLicense's hour, e.g. a reply 301
				// seconds off throws.
				if (!string.Equals(echoedNonce, nonce, System.StringComparison.Ordinal) || System.Math.Abs(LicenseManager.UnixNow() - timestamp) > 300L) {
					throw new System.Exception(Strings.StringTable.Text169());
				}
				// Signed message: a prefix, then nonce, timestamp and token joined by the same
				// separator as in ValidateLicense.
				if (!LicenseManager.VerifySignature(Strings.StringTable.Text170() + echoedNonce + Strings.StringTable.Text161() + timestamp.ToString() + Strings.StringTable.Text161() + token, signature)) {
					throw new System.Exception(Strings.StringTable.Text171());
				}
				return token;
			}
		}
		/// <summary>
		/// Ends each process whose name starts with one table text or equals another, ignoring
		/// case; a failure on one process, such as access denied, is skipped so the loop continues.
		/// </summary>
		private static void KillRelatedProcesses() {
			try {
				System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
				for (int i = 0; i < processes.Length; i++) {
					try {
						if (processes[i].ProcessName.StartsWith(Strings.StringTable.Text172(), System.StringComparison.OrdinalIgnoreCase) || processes[i].ProcessName.Equals(Strings.StringTable.Text173(), System.StringComparison.OrdinalIgnoreCase)) {
							processes[i].Kill();
						}
					}
					catch {
					}
				}
			}
			catch {
			}
		}
		/// <summary>
		/// Starts at most one checking thread per process: the first call sets the flag atomically
		/// and later calls return, even with a different key. Intervals below 15 seconds are raised
		/// to 15, and the background thread does not keep the process alive.
		/// </summary>
		private static void StartHeartbeat(string key, string machineId, int intervalSeconds) {
			LicenseManager.Heartbeat heartbeat = new LicenseManager.Heartbeat();
			heartbeat.IntervalSeconds = intervalSeconds;
			heartbeat.Key = key;
			heartbeat.MachineId = machineId;
			if (System.Threading.Interlocked.Exchange(ref LicenseManager.heartbeatStarted, 1) == 1) {
				return;
			}
			if (heartbeat.IntervalSeconds < 15) {
				heartbeat.IntervalSeconds = 15;
			}
			new System.Threading.Thread(heartbeat.Run) { IsBackground = true }.Start();
		}
		/// <summary>
		/// Returns only with a valid license: a cached key is tried first, otherwise the activation
		/// dialog runs and the process exits with code 1 if it is cancelled or ends without an
		/// enabled result.
		/// </summary>
		public static ShortcutEntry Authorize(int intervalSeconds = 30) {
			string machine = LicenseManager.GetMachineId();
			LicenseManager.MachineId = machine;
			string cachedKey = LicenseManager.ReadCachedLicense();
			if (!string.IsNullOrEmpty(cachedKey)) {
				ShortcutEntry entry = LicenseManager.ValidateLicense(cachedKey, machine);
				if (entry.IsEnabled) {
					LicenseManager.LicenseKey = entry.Title;
					LicenseManager.StartHeartbeat(entry.Title, machine, intervalSeconds);
					return entry;
				}
				// Only permanent failures clear the cache; a transient failure keeps the file for
				// the next start but still falls through to the dialog.
				if (LicenseManager.IsPermanentFailure(entry.Tooltip)) {
					LicenseManager.DeleteCachedLicense();
				}
			}
			using (ActivationForm form = new ActivationForm(machine)) {
				if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK || form.Result == null || !form.Result.IsEnabled) {
					System.Environment.Exit(1);
				}
				LicenseManager.LicenseKey = form.Result.Title;
				// Caches the server's form of the key, which is what the next start validates.
				LicenseManager.SaveCachedLicense(form.Result.Title);
				LicenseManager.StartHeartbeat(form.Result.Title, machine, intervalSeconds);
				return form.Result;
			}
		}
		private static readonly string ValidateEndpoint = Strings.StringTable.Text174();
		private static readonly string TokenEndpoint = Strings.StringTable.Text175();
		/// <summary>
		/// Shared by every request; each call waits at most 12 seconds before throwing, which
		/// ValidateLicense turns into a failure tooltip.
		/// </summary>
		private static readonly System.Net.Http.HttpClient Client = new System.Net.Http.HttpClient {
			Timeout = System.TimeSpan.FromSeconds(12.0)
		};
		/// <summary>
		/// 0 until the first StartHeartbeat, then 1 for the life of the process; changed only
		/// through Interlocked.
		/// </summary>
		private static int heartbeatStarted = 0;
		// Placeholder for the ECDSA P-256 public key blob (EccPublicBlob format).
		private static readonly byte[] PublicKeyBlob = new byte[72];
		/// <summary>
		/// Carries the key, machine id and interval into the thread started by StartHeartbeat.
		/// </summary>
		private sealed class Heartbeat {
			public int IntervalSeconds;

			public string Key;

			public string MachineId;

			public Heartbeat() {
			}

			/// <summary>
			/// Loops until the process exits. A success resets the count of consecutive transient
			/// failures; the eighth such failure, about four minutes at the default 30-second
			/// interval, shuts the app down. A permanent failure is rechecked once after two
			/// seconds, and only a second permanent result deletes the cached key and shuts down.
			/// </summary>
			internal void Run() {
				int failures = 0;
				while (true) {
					System.Threading.Thread.Sleep(this.IntervalSeconds * 1000);
					ShortcutEntry entry = LicenseManager.ValidateLicense(this.Key, this.MachineId);
					if (entry.IsEnabled) {
						failures = 0;
					}
					else if (!LicenseManager.IsPermanentFailure(entry.Tooltip)) {
						failures++;
						if (failures >= 8) {
							LicenseManager.KillRelatedProcesses();
							try {
								{
									System.Collections.IEnumerator enumerator = System.Windows.Forms.Application.OpenForms.GetEnumerator();
									while (enumerator.MoveNext()) {
										LicenseManager.FormHiderOne hider = new LicenseManager.FormHiderOne();
										hider.Form = (System.Windows.Forms.Form)enumerator.Current;
										try {
											// Hide is posted to each form's own UI thread with
											// BeginInvoke because this loop runs on a background
											// thread; a form that cannot accept the call throws
											// and is skipped.
											hider.Form.BeginInvoke(new System.Action(hider.Hide));
										}
										catch {
										}
									}
								}
							}
							catch {
							}
							// The message box blocks this thread until dismissed, then the process
							// exits with code 1.
							System.Windows.Forms.MessageBox.Show(Strings.StringTable.Text466() + entry.Tooltip + Strings.StringTable.Text467(), Strings.StringTable.Text468(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
							System.Environment.Exit(1);
						}
					}
					else {
						System.Threading.Thread.Sleep(2000);
						entry = LicenseManager.ValidateLicense(this.Key, this.MachineId);
						if (entry.IsEnabled) {
							failures = 0;
						}
						else if (!LicenseManager.IsPermanentFailure(entry.Tooltip)) {
							// Counts toward the same limit, which is tested only when the first
							// branch next counts a failure.
							failures++;
						}
						else {
							// Deleting the cache first means the next start asks for a new key.
							LicenseManager.DeleteCachedLicense();
							LicenseManager.KillRelatedProcesses();
							try {
								{
									System.Collections.IEnumerator enumerator = System.Windows.Forms.Application.OpenForms.GetEnumerator();
									while (enumerator.MoveNext()) {
										LicenseManager.FormHiderTwo hider = new LicenseManager.FormHiderTwo();
										hider.Form = (System.Windows.Forms.Form)enumerator.Current;
										try {
											hider.Form.BeginInvoke(new System.Action(hider.Hide));
										}
										catch {
										}
									}
								}
							}
							catch {
							}
							System.Windows.Forms.MessageBox.Show(Strings.StringTable.Text469() + entry.Tooltip + Strings.StringTable.Text470(), Strings.StringTable.Text471(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
							System.Environment.Exit(1);
						}
					}
				}
			}
		}

		/// <summary>
		/// Holds a single form so each posted Hide targets the form from its own loop iteration.
		/// </summary>
		private sealed class FormHiderOne {
			public System.Windows.Forms.Form Form;

			public FormHiderOne() {
			}

			internal void Hide() {
				this.Form.Hide();
			}
		}

		private sealed class FormHiderTwo {
			public System.Windows.Forms.Form Form;

			public FormHiderTwo() {
			}

			internal void Hide() {
				this.Form.Hide();
			}
		}
	}
}
