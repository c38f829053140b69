/*
 * Runs the borderless main window. A web view shows the page, and a tool strip with menu, pause,
 * seek bar, title, track and quality menus sits on top. A black overlay panel hosts native video
 * from an mpv player, and a retry panel covers failed page loads. The constructor prepares the
 * data folder, reads the diagnostics flag and builds and wires the controls; OnShown then starts
 * the web view, loads the start page and runs the update check named in the settings file. Page
 * messages come in through InvokeSafely, and replies go back as JSON through PostMessageToWeb.
 * While suppressed playback shows, the strip slides over the video for 200 ms steps of
 * animationTimer and hides after hideTimer's pause, and a nested StatusUpdater runs speech
 * recognition for a voice dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Localization;

namespace App {
	internal sealed partial class MainForm : Form {
		/// <summary>
		/// Also used by StatusUpdater, which serializes recognized text through the owner's
		/// instance before running it as script.
		/// </summary>
		private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
		private readonly WebView2 webView = new WebView2 { Dock = DockStyle.Fill };
		private readonly ToolStrip topToolStrip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
		private readonly ToolStripDropDownButton menuButton = new ToolStripDropDownButton(StringTable.CachedString10());
		private readonly ToolStripDropDownButton trackMenu = new ToolStripDropDownButton("Tracks");
		private readonly ToolStripDropDownButton qualityMenu = new ToolStripDropDownButton("Quality");
		private readonly ToolStripLabel titleLabel = new ToolStripLabel();
		private readonly ToolStripButton pauseButton = new ToolStripButton(StringTable.CachedString15());
		private readonly ToolStripButton fullscreenButton = new ToolStripButton { Alignment = ToolStripItemAlignment.Right };
		/// <summary>
		/// The 0..1000 range is a per-mille share of the duration; the mouse-up handler turns it
		/// into seconds.
		/// </summary>
		private readonly TrackBar seekBar = new TrackBar { Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None, AutoSize = false, BackColor = Color.FromArgb(50, 50, 50), Width = 300, Height = 24 };
		private readonly Panel backdropPanel = new Panel { BackColor = Color.FromArgb(50, 50, 50) };
		private readonly Panel overlayPanel = new Panel { BackColor = Color.Black, Visible = false };
		private readonly Panel videoPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
		private readonly Panel retryPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(50, 50, 50), Visible = false };
		/// <summary>
		/// Polls the player's events every 100 ms while started; ReleasePlayer stops it.
		/// </summary>
		private readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer { Interval = 100 };
		/// <summary>
		/// Steps the strip slide; OnAnimationTick stops it once the fraction reaches its target.
		/// </summary>
		private readonly System.Windows.Forms.Timer animationTimer = new System.Windows.Forms.Timer { Interval = 15 };
		/// <summary>
		/// Read by OnHideTimerTick, which hides the strip 2.5 s after the last restart.
		/// </summary>
		private readonly System.Windows.Forms.Timer hideTimer = new System.Windows.Forms.Timer { Interval = 2500 };
		private readonly PlaybackDiagnostics diagnostics;
		private readonly string dataDirectory;
		private readonly string[] commandLine;
		/// <summary>
		/// Serializes appends to app.log so lines from concurrent callers do not collide on the
		/// file.
		/// </summary>
		private readonly object logLock = new object();
		private MpvPlayer player;
		private PlaybackRequest playbackRequest;
		private TaskCompletionSource<bool> readyCompletion;
		private Form voiceDialog;
		private Func<Task> retryAction;

		/// <summary>
		/// isSuppressed lets the video fill the whole client area (see PositionOverlay) and arms
		/// the strip's auto-hide; isSeeking is true while the seek bar is held down.
		/// </summary>
		private bool isFileActive, isFileLoaded, isPlaybackRestarted, isFormClosing, isResizing, isCommandLoad, isPaused, isSuppressed, isTopmost, isControlsVisible;
		private bool isNavigationEnabled, isFullscreen, isDiagnosticsEnabled, isSeeking;
		// The tool strip starts shown: isStripShown is the visibility it moves to, stripFraction the
		// shown fraction (0 hidden, 1 shown) and stripStartFraction the fraction the animation started from.
		private bool isStripShown = true;
		private double stripFraction = 1, stripStartFraction = 1;
		private DateTime stripAnimationStart, lastActivity;
		/// <summary>
		/// stripHeight is the overlay's top offset whenever playback is not suppressed.
		/// </summary>
		private int currentIndex, mediaWidth, mediaHeight, selectedZoomIndex = -1, stripHeight;
		private double volume = 100, playbackRate = 1, currentDuration, seekPosition, mediaDuration, mediaOffset;
		private string lastPlaylistJson, scaleMode, preferredLanguage;
		private Rectangle normalBounds;
		private FormWindowState previousWindowState;

		[DllImport("user32.dll")]
		private static extern bool ReleaseCapture();

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

		internal MainForm(string[] args) {
			commandLine = args;
			string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			// The folder returned here holds app.log, diagnostics.log and the flag file read
			// below.
			dataDirectory = AppPaths.EnsureDirectory(baseDirectory, AppPaths.DataRoot);
			// Runs at start, before any update check can write under the data folder.
			UpdateWorkspace.CleanupStale(Path.Combine(dataDirectory, StringTable.CachedString194()));
			string flagFile = Path.Combine(dataDirectory, StringTable.CachedString161());
			// Diagnostics start on only when the flag file holds exactly "1" after trimming. So
			// "1" followed by a newline counts, but a missing file, "0" or "true" does not.
			isDiagnosticsEnabled = File.Exists(flagFile) && File.ReadAllText(flagFile).Trim() == "1";
			diagnostics = new PlaybackDiagnostics(Path.Combine(dataDirectory, "diagnostics.log")) { Enabled = isDiagnosticsEnabled };

			Text = StringTable.CachedString3();
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(1100, 650);
			BackColor = Color.FromArgb(30, 30, 30);
			ForeColor = Color.White;

			ToolStripMenuItem openItem = new ToolStripMenuItem("Open URL…");
			openItem.Click += OnOpenUrlClick;
			ToolStripMenuItem diagnosticsItem = new ToolStripMenuItem("Diagnostics") { CheckOnClick = true, Checked = isDiagnosticsEnabled };
			diagnosticsItem.Click += new MenuToggleHandler { menuItem = diagnosticsItem, owner = this }.OnToggleClicked;
			menuButton.DropDownItems.AddRange(new ToolStripItem[] { openItem, diagnosticsItem });
			// This is the left-to-right order on the strip; only the fullscreen button is
			// right-aligned.
			topToolStrip.Items.AddRange(new ToolStripItem[] { menuButton, pauseButton, new ToolStripControlHost(seekBar), titleLabel, trackMenu, qualityMenu, fullscreenButton });

			Button retryButton = new Button { Text = "Retry", Width = 160, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.Black };
			// Does nothing until a failed load has set retryAction.
			retryButton.Click += async (sender, e) => { if (retryAction != null) await retryAction(); };
			retryPanel.Controls.Add(retryButton);
			// Recentres the button on every resize. For example, a 1100x626 panel puts the 160x40
			// button at (470, 293).
			retryPanel.Resize += (sender, e) => retryButton.Location = new Point((retryPanel.Width - retryButton.Width) / 2, (retryPanel.Height - retryButton.Height) / 2);
			overlayPanel.Controls.Add(videoPanel);
			Controls.Add(webView);
			Controls.Add(overlayPanel);
			Controls.Add(retryPanel);
			InitializeLayout();
			ApplyWindowLayout();

			uiTimer.Tick += (sender, e) => ProcessMpvEvents();
			seekBar.MouseDown += (sender, e) => isSeeking = true;
			seekBar.MouseUp += (sender, e) => {
				isSeeking = false;
				// Seeks only with an active file, a player and a positive duration. Value 250 on a
				// 200 s file gives "50", formatted invariant so the decimal mark is always a
				// point.
				if (isFileActive && player != null && currentDuration > 0)
					player.Command(StringTable.CachedString94(), (seekBar.Value / 1000.0 * currentDuration).ToString(CultureInfo.InvariantCulture), StringTable.CachedString605());
			};
			pauseButton.Click += (sender, e) => {
				// Reads the property and writes the other of two values. Any read value other than
				// the first one writes the first.
				if (isFileActive && player != null)
					player.SetProperty(StringTable.CachedString75(), player.GetProperty(StringTable.CachedString75()) == StringTable.CachedString65() ? StringTable.CachedString70() : StringTable.CachedString65());
			};
			fullscreenButton.Click += (sender, e) => ToggleFullscreen();
			foreach (Control control in new Control[] { topToolStrip, backdropPanel }) {
				control.MouseDown += BeginWindowDrag;
				control.MouseDoubleClick += OnTitleBarClick;
			}
			// Any mouse move over these shows the strip and, during suppressed playback, restarts
			// the hide countdown.
			foreach (Control control in new Control[] { topToolStrip, backdropPanel, overlayPanel, videoPanel, webView })
				control.MouseMove += (sender, e) => WakeControls();
			ResizeBegin += (sender, e) => isResizing = true;
			ResizeEnd += (sender, e) => isResizing = false;
			// The flag is set before EndPlayback runs, so it is already true for anything that
			// runs during the teardown.
			FormClosing += (sender, e) => { isFormClosing = true; EndPlayback(false); };
			Shown += OnShown;
		}

		/// <summary>
		/// Once the window shows: the web view core and its messages, the start page, then the
		/// update check. Both addresses come from the settings file, first and second line.
		/// </summary>
		private async void OnShown(object sender, EventArgs e) {
			// async void with nothing awaiting it, so every failure below must end in this catch
			// and the log.
			try {
				await webView.EnsureCoreWebView2Async();
				// HandleMessage runs through InvokeSafely, which moves to the UI thread when
				// needed and logs exceptions instead of throwing.
				webView.CoreWebView2.WebMessageReceived += (source, message) => InvokeSafely(() => HandleMessage(message));
				string settingsFile = AppPaths.ResolveFilePath(AppDomain.CurrentDomain.BaseDirectory, dataDirectory);
				// A missing settings file acts as an empty one: both addresses end up empty and
				// are only logged.
				string[] settings = File.Exists(settingsFile) ? File.ReadAllLines(settingsFile) : new string[0];
				string startAddress = settings.Length > 0 ? settings[0].Trim() : "";
				string manifestAddress = settings.Length > 1 ? settings[1].Trim() : "";
				// The update check waits until the start page has loaded or failed.
				if (startAddress.Length > 0) await LoadPageAsync(startAddress, true, true);
				else LogMessage("No start page in " + settingsFile);
				if (manifestAddress.Length > 0) await CheckForUpdateAsync(manifestAddress);
				else LogMessage("No update manifest in " + settingsFile);
			} catch (Exception ex) {
				LogMessage("Start failed: " + ex.GetType().Name + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Navigates the web view. When the page does not come, the failure is logged if logFailure is
		/// set, and if showRetry is set the retry panel shows with a button that tries again.
		/// </summary>
		private async Task LoadPageAsync(string url, bool showRetry, bool logFailure) {
			// Hidden first, so a retry whose page now loads leaves no panel over it.
			retryPanel.Visible = false;
			if (await TryNavigateAsync(url)) return;
			if (logFailure) LogMessage("Page did not load: " + url);
			if (!showRetry) return;
			// The closure repeats this call with the same arguments, so a retry that fails again
			// shows the panel again with a fresh closure.
			retryAction = () => LoadPageAsync(url, showRetry, logFailure);
			retryPanel.Visible = true;
			retryPanel.BringToFront();
		}

		private async Task CheckForUpdateAsync(string manifestAddress) {
			try {
				string text;
				using (HttpClient client = new HttpClient())
				using (CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
					text = new UTF8Encoding(false, true).GetString(await DownloadBytesAsync(client, manifestAddress, 65536, cancel.Token));
				UpdateManifest manifest = UpdateInstaller.ParseManifest(text, UpdateInstaller.ReadEmbeddedKey());
				if (new Version(manifest.version) <= Assembly.GetExecutingAssembly().GetName().Version) {
					LogMessage("Update check: no newer version than " + manifest.version);
					return;
				}
				LogMessage("Update check: version " + manifest.version + " offered");
				// The dialog installs through FetchToFileAsync with the verified manifest text; an
				// OK result closes the main window.
				using (UpdateDialog dialog = new UpdateDialog(manifest.version, manifest.size) { Installer = progress => FetchToFileAsync(manifest, text, progress) })
					if (dialog.ShowDialog(this) == DialogResult.OK) Close();
			} catch (Exception ex) {
				LogMessage("Update check failed: " + ex.GetType().Name + ": " + ex.Message);
			}
		}

		private void HandleRequest(Dictionary<string, object> message) {
			// The message content is not read: every request is answered with the identity built
			// from the data folder.
			PostMessageToWeb(DeviceIdentity.CreateIdentity(dataDirectory));
		}

		private void PostMessageToWeb(object message) {
			// Dropped while the web view core does not exist yet.
			if (webView.CoreWebView2 != null) webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message));
		}

		private void InvokeSafely(Action action) {
			try {
				// Invoke blocks the calling thread until the action has run on the UI thread.
				// Exceptions from the action, or from Invoke on a disposed form, reach the catch
				// below.
				if (InvokeRequired) Invoke(action);
				else action();
			} catch (Exception ex) {
				LogMessage("UI action failed: " + ex.GetType().Name + ": " + ex.Message);
			}
		}

		private void LogMessage(string message) {
			try {
				lock (logLock)
					File.AppendAllText(Path.Combine(dataDirectory, "app.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}
		}

		private void SetVolume(double value) {
			volume = value;
			// The field is stored even with no player. The value goes out invariant, e.g. 87.5 as
			// "87.5".
			if (player != null) player.SetProperty(StringTable.CachedString60(), value.ToString(CultureInfo.InvariantCulture));
		}

		private void ReleasePlayer() {
			// Polling stops before disposal so no tick reaches a disposed player; calling again
			// with no player only stops the timer.
			uiTimer.Stop();
			if (player != null) player.Dispose();
			player = null;
		}

		private void ReleasePlayerAfterEnd() {
			ReleasePlayer();
			// Also resets the bar and empties both menus, since they described the ended file.
			seekBar.Value = 0;
			trackMenu.DropDownItems.Clear();
			qualityMenu.DropDownItems.Clear();
		}

		/// <summary>
		/// Pinned, the tool strip hides after a pause while suppressed playback shows; unpinned, it
		/// shows and stays.
		/// </summary>
		private void PinChrome(bool pinned) {
			hideTimer.Stop();
			if (pinned) hideTimer.Start();
			else SetControlsVisible(true, DateTime.UtcNow);
			LayoutStrip();
		}

		private void AttachNativeVideo() {
			// Places the overlay, then reapplies video scaling; OnFormResize runs both on every
			// resize.
			PositionOverlay();
			ApplyVideoScaling();
		}

		/// <summary>
		/// The video covers the window under the tool strip, or all of it while suppressed, where the
		/// strip slides over it.
		/// </summary>
		private void PositionOverlay() {
			int top = isSuppressed ? 0 : stripHeight;
			// With a 40 px strip and a 1100x650 client the overlay gets (0,40,1100,610). Max keeps
			// the height at 0 when the client is shorter than the strip.
			overlayPanel.Bounds = new Rectangle(0, top, ClientSize.Width, Math.Max(0, ClientSize.Height - top));
		}

		private void UpdateDiagnostics() {
			// The last property sample shows as the title tooltip only while diagnostics are on.
			titleLabel.ToolTipText = diagnostics.Enabled ? diagnostics.LastSample : "";
		}

		private void WakeControls() {
			SetControlsVisible(true, DateTime.UtcNow);
			// The countdown restarts only during suppressed playback; otherwise the strip just
			// stays visible.
			if (isSuppressed && overlayPanel.Visible) {
				hideTimer.Stop();
				hideTimer.Start();
			}
		}

		/// <summary>
		/// Brings stripFraction to the shown fraction at the given time: the animation runs for 200 ms
		/// from stripStartFraction towards 1 (showing) or 0 (hiding).
		/// </summary>
		private void UpdateStripFraction(DateTime now) {
			// Clamped to 0..1, so late ticks do not overshoot. For example, hiding from 1 at 50 ms
			// gives progress 0.25 and a fraction of 0.75.
			double progress = Math.Max(0, Math.Min(1, (now - stripAnimationStart).TotalMilliseconds / 200));
			stripFraction = stripStartFraction + ((isStripShown ? 1 : 0) - stripStartFraction) * progress;
		}

		private void OnAnimationTick(object sender, EventArgs e) {
			UpdateStripFraction(DateTime.UtcNow);
			LayoutStrip();
			if (stripFraction != (isStripShown ? 1 : 0)) return;
			animationTimer.Stop();
			// Only a finished hide makes the strip invisible, so a show that starts mid-hide never
			// sees it vanish.
			if (!isStripShown) topToolStrip.Visible = false;
		}

		private void OnHideTimerTick(object sender, EventArgs e) {
			hideTimer.Stop();
			// Rechecks at fire time: the strip stays if suppression ended, the overlay is hidden
			// or the cursor rests on the strip.
			if (isSuppressed && overlayPanel.Visible && !topToolStrip.ClientRectangle.Contains(topToolStrip.PointToClient(Cursor.Position)))
				SetControlsVisible(false, DateTime.UtcNow);
		}

		private void OnFormResize(object sender, EventArgs e) {
			LayoutStrip();
			AttachNativeVideo();
		}

		private void OnAutoTrackClick(object sender, EventArgs e) {
			// With no player the null-conditional makes this a no-op; player errors are logged.
			InvokeSafely(() => player?.SetProperty(StringTable.CachedString186(), StringTable.CachedString69()));
		}

		private static bool IsListedTrack(Dictionary<string, object> track) {
			// == compares exactly and case-sensitively against the table string.
			return GetStringSetting(track, StringTable.CachedString87()) == StringTable.CachedString119();
		}

		private static string GetTrackLanguage(Dictionary<string, object> track) {
			return GetStringSetting(track, StringTable.CachedString88());
		}

		private static bool HasTrackLanguage(string language) {
			// Null and empty both mean no language.
			return !string.IsNullOrEmpty(language);
		}

		/// <summary>
		/// Applies isDiagnosticsEnabled: the recorder, and with a player, mpv's log messages.
		/// </summary>
		private void ApplyDiagnostics() {
			diagnostics.Enabled = isDiagnosticsEnabled;
			// The recorder's flag is set even with no player; only the player toggle goes through
			// InvokeSafely.
			if (player != null) InvokeSafely(new ToggleInvoker { owner = this, enabled = isDiagnosticsEnabled }.Invoke);
		}

		/// <summary>
		/// Writes one status line into the dialog's label, formatted with the current culture.
		/// </summary>
		private sealed class LogDispatch {
			public StatusUpdater Parent;
			public CancelState Cancellation;
			public CloseHandler CloseState;
			public FormClosureState ClosureState;
			public string Format;
			public object[] Arguments;

			public void Run() {
				// Checks both, so a line queued just before close or cancel is dropped instead of
				// touching the label.
				if (Parent.IsStopped || Cancellation.CancellationSource.IsCancellationRequested) return;
				Parent.StatusLabel.Text = string.Format(CultureInfo.CurrentCulture, Format, Arguments);
			}
		}

		private sealed partial class StatusUpdater {
			/// <summary>
			/// The action button: recognition runs on a worker with the dialog's cancellation, and a
			/// non-empty result goes to the page.
			/// </summary>
			public async void OnActionButtonClick(object sender, EventArgs e) {
				// The selected item must be an InputDevice; the cast runs before the controls are
				// disabled and outside the try.
				SpeechEngine.InputDevice device = (SpeechEngine.InputDevice)DeviceSelector.SelectedItem;
				// Taken before the await, so a Cancel during recognition reaches the running
				// worker.
				CancellationToken token = Cancellation.CancellationSource.Token;
				ActionButton.Enabled = DeviceSelector.Enabled = false;
				try {
					// Runs on the thread pool, so the dialog keeps handling Cancel while
					// recognition blocks.
					string text = await Task.Run(() => SpeechEngine.Recognize(token, LogAction, null, device.DeviceId));
					// The dialog may have closed during the await; IsStopped, set by
					// OnFormClosing, ends all further UI access.
					if (IsStopped) return;
					StatusLabel.Text = text;
					// Serialized as a JSON string literal, so the text reaches the page as one
					// quoted string with its quotes and backslashes escaped.
					if (text.Length > 0) await ClosureState.Owner.RunScriptAsync(ClosureState.Owner.serializer.Serialize(text));
					if (ClosureState.IsClosing) CloseState.Dialog.Close();
				} catch (OperationCanceledException) {
				} catch (Exception ex) {
					if (!IsStopped) StatusLabel.Text = ex.Message;
				} finally {
					if (!IsStopped) ActionButton.Enabled = DeviceSelector.Enabled = true;
				}
			}

			public void OnCancelButtonClick(object sender, EventArgs e) {
				Cancellation.CancellationSource.Cancel();
			}

			public void OnFormClosing(object sender, FormClosingEventArgs e) {
				// Set before cancelling, so the click handler, resuming after its await, no longer
				// touches controls.
				IsStopped = true;
				Cancellation.CancellationSource.Cancel();
			}
		}
	}

	/// <summary>Writes the diagnostics flag file that MainForm reads back at start.</summary>
	internal static class DiagnosticsFlag {
		internal static void Write(string path, bool flag) {
			// Overwrites the file; only true writes the "1" that the constructor turns into
			// diagnostics on.
			File.WriteAllText(path, flag ? "1" : "0");
		}
	}
}
