/*
 * Downloads and stages an application update, waits for a readiness reply from the web side, and
 * handles the diagnostics toggle. FetchToFileAsync streams the package into a locked, uniquely
 * named workspace, verifies it and launches a copied executable from it. Any failure before launch
 * removes that workspace. PrepareAsync pairs a version number with a shared TaskCompletionSource
 * to detect stale or timed-out waits.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Localization;

namespace App {
	internal sealed partial class MainForm : Form {
		private async Task FetchToFileAsync(UpdateManifest manifest, string content, Action<int, string, long> progress) {
			string installDir = null;
			FileStream lockStream = null;
			bool launched = false;

			try {
				try {
					string baseDir = AppDomain.CurrentDomain.BaseDirectory;
					// Creating and deleting a throwaway file proves the install folder is writable
					// before any download starts; an exception here aborts the update.
					string probePath = Path.Combine(baseDir, StringTable.CachedString637() + Guid.NewGuid().ToString(StringTable.CachedString193()));
					using (FileStream probe = File.Create(probePath)) { }
					File.Delete(probePath);
					installDir = Path.Combine(dataDirectory, StringTable.CachedString194(), Guid.NewGuid().ToString(StringTable.CachedString193()));
					UpdateInstaller.EnsureNoReparsePoints(installDir);
					Directory.CreateDirectory(installDir);
					// The lock stays open for the whole staging and is disposed in finally before
					// the workspace is deleted.
					lockStream = UpdateWorkspace.OpenLock(installDir);
					string packagePath = Path.Combine(installDir, StringTable.CachedString638());
					progress(0, StringTable.CachedString639(), 0L);
					HttpClientHandler handler = new HttpClientHandler();
					handler.AllowAutoRedirect = true;

					using (HttpClient client = new HttpClient(handler))
					using (CancellationTokenSource cancelSource = new CancellationTokenSource(TimeSpan.FromMinutes(15)))
					using (HttpResponseMessage response = await client.GetAsync(manifest.packageUrl, HttpCompletionOption.ResponseHeadersRead, cancelSource.Token)) {
						response.EnsureSuccessStatusCode();
						// Checked against the final URI after redirects, since AllowAutoRedirect
						// may end at a different address than manifest.packageUrl.
						UpdateInstaller.ValidatePackageUrl(response.RequestMessage.RequestUri.ToString());
						long? contentLength = response.Content.Headers.ContentLength;
						// A declared length that disagrees with manifest.size is rejected up
						// front; a missing header falls through to the running count below.
						if (contentLength.HasValue && contentLength.Value != manifest.size) {
							throw new InvalidDataException(StringTable.CachedString291());
						}

						using (Stream responseStream = await response.Content.ReadAsStreamAsync())
						using (FileStream fileStream = File.Create(packagePath)) {
							byte[] buffer = new byte[81920];
							long totalRead = 0;
							int chunkLength;
							while ((chunkLength = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancelSource.Token)) > 0) {
								totalRead += chunkLength;
								// Aborts as soon as the stream exceeds manifest.size, which also
								// keeps the percent below from dividing by zero when size is 0.
								// Example: size 200000, after 163840 bytes percent is 81.
								if (totalRead > manifest.size) {
									throw new InvalidDataException(StringTable.CachedString640());
								}
								await fileStream.WriteAsync(buffer, 0, chunkLength, cancelSource.Token);
								if (isFormClosing) {
									throw new OperationCanceledException();
								}
								int percent = (int) ((100L * totalRead) / manifest.size);
								progress(percent, StringTable.CachedString639(), totalRead);
							}
						}
					}

					progress(100, StringTable.CachedString641(), manifest.size);
					// Verification runs on a thread-pool thread; a failure throws and the
					// workspace is deleted in finally.
					await Task.Run(() => UpdateInstaller.VerifyPackage(packagePath, manifest));
					if (isFormClosing) {
						throw new OperationCanceledException();
					}
					File.WriteAllText(Path.Combine(installDir, StringTable.CachedString642()), content);
					string exePath = Path.Combine(installDir, StringTable.CachedString312());
					File.Copy(Path.Combine(baseDir, StringTable.CachedString312()), exePath);
					progress(100, StringTable.CachedString643(), manifest.size);
					// Command line: current process ID, a table string, the quoted base folder,
					// the same table string, the quoted workspace.
					object[] value = new object[5] {
						Process.GetCurrentProcess().Id,
						StringTable.CachedString50(),
						QuotePath(baseDir),
						StringTable.CachedString50(),
						QuotePath(installDir)
					};
					ProcessStartInfo startInfo = new ProcessStartInfo(exePath, string.Concat(value));
					startInfo.UseShellExecute = false;
					startInfo.WorkingDirectory = installDir;
					startInfo.CreateNoWindow = true;
					Process.Start(startInfo);
					// Once set, finally keeps the workspace because the launched copy runs from
					// it.
					launched = true;
				} catch (Exception exception) {
					LogMessage(StringTable.CachedString644() + exception.GetType().Name);
					throw;
				}
			} finally {
				if (lockStream != null) {
					lockStream.Dispose();
				}
				if (!launched && installDir != null) {
					UpdateWorkspace.TryDelete(installDir, false);
				}
			}
		}

		/// <summary>
		/// Buffers a whole response in memory and throws once the total would pass maxLength.
		/// Example: maxLength 10000, reads of 8192 then 8192 reach 16384 and throw before the
		/// second write.
		/// </summary>
		private static async Task<byte[]> DownloadBytesAsync(HttpClient client, string url, int maxLength, CancellationToken token) {
			using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token)) {
				response.EnsureSuccessStatusCode();
				UpdateInstaller.ValidatePackageUrl(response.RequestMessage.RequestUri.ToString());
				using (Stream stream = await response.Content.ReadAsStreamAsync())
				using (MemoryStream memory = new MemoryStream()) {
					byte[] buffer = new byte[8192];
					int bytesRead;
					while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0) {
						if (memory.Length + bytesRead > maxLength) {
							throw new InvalidDataException(StringTable.CachedString283());
						}
						memory.Write(buffer, 0, bytesRead);
					}
					return memory.ToArray();
				}
			}
		}

		/// <summary>
		/// Releases the player, posts a request tagged with currentIndex and waits up to 3 seconds
		/// for readyCompletion to be completed elsewhere. Returns false if currentIndex changed or
		/// closing began, throws on timeout, else returns the completion's value.
		/// </summary>
		private async Task<bool> PrepareAsync() {
			CancelPendingWait();
			int version = currentIndex;
			isFileActive = false;
			isFileLoaded = false;
			isPlaybackRestarted = false;
			if (player != null) {
				InvokeSafely(ReleasePlayer);
			}
			overlayPanel.Visible = false;
			TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>();
			readyCompletion = completionSource;
			PinChrome(true);
			PostMessageToWeb(new {
				text = StringTable.CachedString645(),
				code = version
			});
			Task finished = await Task.WhenAny(completionSource.Task, Task.Delay(3000));
			if (version != currentIndex || isFormClosing) {
				return false;
			}
			// Cleared only when this call is still current; the early return above leaves the
			// field untouched.
			readyCompletion = null;
			if (finished != completionSource.Task) {
				throw new TimeoutException(StringTable.CachedString646());
			}
			return await completionSource.Task;
		}

		/// <summary>
		/// Declared as an IUnknown-based COM interface, so method order fixes the native vtable
		/// slots; reordering or inserting methods would call the wrong entries.
		/// </summary>
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[Guid("602D4995-B13A-429B-A66E-1935E44F4317")]
		private interface INativeWindowHost {
			void Release();
			void Attach(IntPtr p0);
			void Detach(IntPtr p0);
			void Bind(IntPtr p0);
			void Unbind(IntPtr p0);
			void SetEnabled(IntPtr p0, [MarshalAs(UnmanagedType.Bool)] bool p1);
		}

		private sealed class MenuToggleHandler {
			public ToolStripMenuItem menuItem;
			public MainForm owner;

			/// <summary>
			/// Persists the flag before changing in-memory state, so a write failure leaves
			/// isDiagnosticsEnabled unchanged and the checkbox is reset to it before the error is
			/// logged and shown.
			/// </summary>
			public void OnToggleClicked(object sender, EventArgs args) {
				try {
					DiagnosticsFlag.Write(Path.Combine(owner.dataDirectory, StringTable.CachedString161()), menuItem.Checked);
					owner.isDiagnosticsEnabled = menuItem.Checked;
					owner.ApplyDiagnostics();
				} catch (Exception ex) {
					menuItem.Checked = owner.isDiagnosticsEnabled;
					owner.LogMessage(StringTable.CachedString647() + ex.GetType().Name);
					MessageBox.Show(owner, StringTable.CachedString648(), StringTable.CachedString649());
				}
			}
		}

		private sealed class ToggleInvoker {
			public MainForm owner;
			public bool enabled;

			/// <summary>
			/// Forwards the captured enabled value to the player; owner.player must be non-null
			/// when called.
			/// </summary>
			public void Invoke() {
				owner.player.RequestLogMessages(enabled);
			}
		}
	}
}
