/*
 * Exercises MainForm's playback handling by planting state in its private fields with
 * PrivateAccess.Set, then sending commands or calling private methods and reading the fields and
 * posted messages back. Players are built without running MpvPlayer's constructor and hold only a
 * raw libmpv handle, so only guard paths and failure paths can be reached. Other tests cover
 * cancelling the pending ready wait and the diagnostics menu toggle, which is saved as a file in
 * the data folder and read back by a second form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using Localization;
using Xunit;

namespace Tests {
	public class PlaybackTests {
		/// <summary>
		/// Unlike the PageBridgeTests helper, this always includes the arguments key, even when the
		/// arguments are null.
		/// </summary>
		internal static Dictionary<string, object> Command(string name, Dictionary<string, object> arguments) =>
			new Dictionary<string, object> { { StringTable.CachedString87(), StringTable.CachedString546() }, { StringTable.CachedString571(), name }, { StringTable.CachedString284(), arguments } };

		[DllImport("libmpv.so.2")]
		private static extern IntPtr mpv_create();

		// A player on a bare mpv handle: it answers reads, and the form releases it on close.
		private static MpvPlayer Player() {
			// GetUninitializedObject runs no constructor, so every field except _handle keeps its
			// default value.
			MpvPlayer player = (MpvPlayer)FormatterServices.GetUninitializedObject(typeof(MpvPlayer));
			player.Set("_handle", mpv_create());
			return player;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void FailedLoadRepliesStopsAndReportsStatus(bool paused) {
			string name = paused ? StringTable.CachedString574() : StringTable.CachedString573();
			using (FormHost host = new FormHost()) {
				MainForm form = host.Form;
				form.Set("player", Player());
				// These fields are primed so the failure path has an active file, a visible
				// overlay and media numbers to reset and report.
				form.Set("isFileActive", true);
				form.Get<Panel>("overlayPanel").Visible = true;
				form.Set("mediaDuration", 59.9);
				form.Set("seekPosition", 12.7);
				form.Set("mediaOffset", 3.5);
				form.Set("mediaWidth", 640);
				form.Set("mediaHeight", 360);
				// The address "not a url" makes the load fail; two messages follow: the failed
				// reply and then a status report.
				host.Send(Command(name, new Dictionary<string, object> { { StringTable.CachedString128(), "not a url" } }));
				Assert.True(FormHost.Pump(() => host.Posted.Count >= 2));
				Dictionary<string, object> reply = host.Posted[0], status = host.Posted[1];
				Assert.Equal(StringTable.CachedString611(), reply["type"]);
				Assert.Equal(name, reply["command"]);
				Assert.Equal(false, reply["success"]);
				Assert.Equal(StringTable.CachedString615(), reply["error"]);
				Assert.Null(form.Get<MpvPlayer>("player"));
				Assert.False(form.Get<bool>("isFileActive"));
				Assert.False(form.Get<Panel>("overlayPanel").Visible);
				Assert.True(form.Get<bool>("isCommandLoad"));
				Assert.Equal(paused, form.Get<bool>("isPaused"));
				Assert.Equal(StringTable.CachedString137(), status["type"]);
				Assert.Equal(paused ? StringTable.CachedString139() : StringTable.CachedString138(), status["kind"]);
				var data = (Dictionary<string, object>)status["data"];
				Assert.Equal(new object[] { StringTable.CachedString79(), StringTable.CachedString616(), StringTable.CachedString617() },
					new[] { data["state"], data["reason"], data["detail"] });
				// Convert.ToInt64 rounds to the nearest value, so 59.9 and 12.7 pass as 59 and 12
				// only if the status already carries them truncated to whole numbers.
				if (paused) Assert.Equal(new object[] { 4, true }, new[] { data.Count, data["paused"] });
				else Assert.Equal(new long[] { 59, 12, 3, 640, 360 }, new[] { "duration", "position", "offset", "width", "height" }.Select(k => Convert.ToInt64(data[k])));
			}
		}

		// Each case stops at another guard of SnapshotPlaybackState and ApplyVideoScaling (past them,
		// the first resets mediaOffset from the bare player and the second throws on its properties).
		// ReportStatus stays silent without a load command.
		[Theory]
		[InlineData(false, true, true, false)]
		[InlineData(true, false, true, true)]
		[InlineData(true, true, false, false)]
		public void PlaybackRulesReturnEarly(bool hasPlayer, bool fileActive, bool fileLoaded, bool paused) {
			// Rows: no player; a player but no active file; a player and an active file but
			// nothing loaded.
			using (FormHost host = new FormHost()) {
				MainForm form = host.Form;
				if (hasPlayer) form.Set("player", Player());
				form.Set("isFileActive", fileActive);
				form.Set("isFileLoaded", fileLoaded);
				form.Set("isPaused", paused);
				form.Set("mediaOffset", 7.0);
				form.Call("SnapshotPlaybackState");
				form.Call("ApplyVideoScaling");
				form.Call("ReportStatus", "a", "b", "c");
				// The 7.0 placed in mediaOffset survives, which shows SnapshotPlaybackState
				// returned before resetting it from the bare player.
				Assert.Equal(7.0, form.Get<double>("mediaOffset"));
				Assert.Empty(host.Posted);
			}
		}

		[Fact]
		public async Task CancelPendingWaitAdvancesIndexAndFailsTheWait() {
			using (FormHost host = new FormHost()) {
				TaskCompletionSource<bool> wait = new TaskCompletionSource<bool>();
				host.Form.Set("readyCompletion", wait);
				int index = host.Form.Get<int>("currentIndex");
				// Completes the wait with false and clears the field; the second call, with no
				// wait left, still advances currentIndex, which is why the index grows by 2.
				host.Form.Call("CancelPendingWait");
				Assert.True(wait.Task.IsCompleted);
				Assert.False(await wait.Task);
				Assert.Null(host.Form.Get<TaskCompletionSource<bool>>("readyCompletion"));
				host.Form.Call("CancelPendingWait");
				Assert.Equal(index + 2, host.Form.Get<int>("currentIndex"));
			}
		}

		private static ToolStripMenuItem DiagnosticsItem(MainForm form) =>
			form.Get<ToolStripDropDownButton>("menuButton").DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.CheckOnClick);

		[Fact]
		public void DiagnosticsToggleIsSavedAndReadBack() {
			string name = StringTable.CachedString161();
			byte[] flag;
			using (FormHost host = new FormHost()) {
				DiagnosticsItem(host.Form).PerformClick();
				Assert.True(host.Form.Get<bool>("isDiagnosticsEnabled"));
				Assert.True(host.Form.Get<PlaybackDiagnostics>("diagnostics").Enabled);
				// The flag file's bytes are kept because the second host gets a new temporary data
				// folder.
				flag = File.ReadAllBytes(Path.Combine(host.DataDirectory, name));
			}
			// The saved bytes are copied in before the form is constructed, so the toggle has to
			// be restored at startup.
			using (FormHost host = new FormHost(directory => { Directory.CreateDirectory(directory); File.WriteAllBytes(Path.Combine(directory, name), flag); })) {
				Assert.True(DiagnosticsItem(host.Form).Checked);
				Assert.True(host.Form.Get<PlaybackDiagnostics>("diagnostics").Enabled);
			}
		}
	}
}
