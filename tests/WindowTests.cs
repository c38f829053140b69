/*
 * Exercises the main window through members reached by name with Get, Set and Call. The tests
 * cover the tool strip layout, full screen and its four triggers, key shortcuts, the data folder,
 * the strip's show and hide animation, and edge hit testing. Each case builds and disposes its own
 * FormHost, so no window state carries over between cases.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using Localization;
using Xunit;

namespace Tests {
	// The main window.
	public class WindowTests : TempFolderTests {
		/// <summary>
		/// Builds a message for the form's own handle and passes it with the keys to ProcessCmdKey,
		/// which returns whether the form handled the key.
		/// </summary>
		static bool Key(MainForm form, Keys keys) => (bool)form.Call("ProcessCmdKey", Message.Create(form.Handle, 0x100, IntPtr.Zero, IntPtr.Zero), keys);

		[Fact]
		public void WindowBuildsWithToolStripAndDataFolder() {
			using (FormHost host = new FormHost()) {
				ToolStrip strip = host.Form.Get<ToolStrip>("topToolStrip");
				Assert.Same(host.Form.Get<Panel>("backdropPanel"), strip.Parent);
				Assert.True(strip.Items.Contains(host.Form.Get<ToolStripDropDownButton>("menuButton")));
				Assert.True(strip.Items.Contains(host.Form.Get<ToolStripButton>("fullscreenButton")));
				Assert.True(Directory.Exists(host.DataDirectory));
			}
		}

		// Every way in goes to full screen bounds without a minimum size, and back again.
		[Theory]
		[InlineData("button")]
		[InlineData("F11")]
		[InlineData("double-click")]
		[InlineData("page")]
		public void FullscreenTogglesToScreenAndBack(string trigger) {
			using (FormHost host = new FormHost()) {
				MainForm form = host.Form;
				ToolStripButton button = form.Get<ToolStripButton>("fullscreenButton");
				// The double-click lands on bare strip 2 pixels left of the full-screen button at
				// y 10, not on any item. The page trigger sends message 549 through the host.
				Action toggle =
					trigger == "button" ? button.PerformClick :
					trigger == "F11" ? () => Assert.True(Key(form, Keys.F11)) :
					trigger == "double-click" ? () => form.Get<ToolStrip>("topToolStrip").Call("OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, button.Bounds.Left - 2, 10, 0)) :
					(Action)(() => host.Send(PageBridgeTests.Msg(549)));
				Rectangle normal = form.Bounds;
				toggle();
				Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);
				Assert.Equal(Size.Empty, form.MinimumSize);
				toggle();
				// The second toggle restores the exact earlier bounds and the 800 by 500 minimum
				// size.
				Assert.Equal(normal, form.Bounds);
				Assert.Equal(new Size(800, 500), form.MinimumSize);
			}
		}

		// A double-click on a tool strip item, or with the right button, is not a title bar click.
		[Theory]
		[InlineData(MouseButtons.Left)]
		[InlineData(MouseButtons.Right)]
		public void DoubleClickOnItemOrRightButtonKeepsWindow(MouseButtons button) {
			using (FormHost host = new FormHost()) {
				ToolStrip strip = host.Form.Get<ToolStrip>("topToolStrip");
				// Left double-clicks go on the menu button item. Right double-clicks go on bare
				// strip 4 pixels left of the full-screen button, so only the button choice keeps
				// the window unchanged.
				Rectangle item = button == MouseButtons.Left ? host.Form.Get<ToolStripDropDownButton>("menuButton").Bounds : new Rectangle(host.Form.Get<ToolStripButton>("fullscreenButton").Bounds.Left - 4, 10, 1, 1);
				Rectangle normal = host.Form.Bounds;
				strip.Call("OnMouseDoubleClick", new MouseEventArgs(button, 2, item.Left + 2, item.Top + 2, 0));
				Assert.Equal(normal, host.Form.Bounds);
				Assert.False(host.Form.Get<bool>("isFullscreen"));
			}
		}

		[Fact]
		public void CtrlQCloses() {
			using (FormHost host = new FormHost()) {
				Assert.True(Key(host.Form, Keys.Control | Keys.Q));
				Assert.True(host.Form.IsDisposed);
			}
		}

		// An existing folder is kept as it is, even beside a legacy one; without one, a new empty one is made.
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void EnsureDirectoryKeepsExistingOrMakesNew(bool exists) {
			string baseDirectory = Dir("base"), target = Path.Combine(Root, "target");
			if (exists) {
				Directory.CreateDirectory(target);
				File.WriteAllText(Path.Combine(Dir("base", StringTable.CachedString191()), "old.txt"), "x");
			}
			Assert.Equal(target, AppPaths.EnsureDirectory(baseDirectory, target));
			Assert.True(Directory.Exists(target));
			// The target ends up empty in both cases, so nothing is copied from the legacy folder.
			Assert.Empty(Directory.GetFileSystemEntries(target));
		}

		// Suppressed, the 40-pixel bar shows the animation's fraction and the strip slides up; otherwise it keeps 40.
		[Theory]
		[InlineData(true, 0.25, 10)]
		[InlineData(true, 0, 0)]
		[InlineData(false, 0.25, 40)]
		public void BackdropHeightFollowsAnimationOnlyWhileSuppressed(bool suppressed, double shown, int height) {
			using (FormHost host = new FormHost()) {
				host.Form.Set("isSuppressed", suppressed);
				host.Form.Set("stripFraction", shown);
				host.Form.Call("LayoutStrip");
				Panel backdrop = host.Form.Get<Panel>("backdropPanel");
				// The height is 40 times the fraction. A fraction of 0.25 gives a height of 10, so
				// the strip's top is 10 - 40 = -30; at 0 the backdrop is 0 high and hidden.
				Assert.Equal(height, backdrop.Height);
				Assert.Equal(height - 40, host.Form.Get<ToolStrip>("topToolStrip").Top);
				Assert.Equal(height > 0, backdrop.Visible);
			}
		}

		// x and y in client pixels, negative ones from the right or bottom; hit 0: not an edge, left to the base.
		[Theory]
		[InlineData(5, 300, false, 10)]
		[InlineData(6, 300, false, 0)]
		[InlineData(-6, 300, false, 11)]
		[InlineData(500, 5, false, 12)]
		[InlineData(0, 0, false, 13)]
		[InlineData(-1, 0, false, 14)]
		[InlineData(500, -1, false, 15)]
		[InlineData(0, -1, false, 16)]
		[InlineData(-1, -1, false, 17)]
		[InlineData(0, 0, true, 0)]
		public void HitTestMarksSixPixelEdges(int x, int y, bool fullscreen, int hit) {
			using (FormHost host = new FormHost()) {
				MainForm form = host.Form;
				form.Set("isFullscreen", fullscreen);
				// Negative offsets count back from the client width or height, so -6 lies 6 pixels
				// inside the right edge.
				Point screen = form.PointToScreen(new Point(x < 0 ? form.ClientSize.Width + x : x, y < 0 ? form.ClientSize.Height + y : y));
				// Y goes in the high 16 bits and X in the low 16. The masks keep negative screen
				// coordinates within their 16 bits.
				object[] args = { Message.Create(form.Handle, 0x84, IntPtr.Zero, new IntPtr((screen.Y & 0xFFFF) << 16 | (screen.X & 0xFFFF))) };
				form.Call("WndProc", args);
				// The result is read from args[0] after the call because Message is a struct, so
				// only the copy in the array is updated.
				int result = ((Message)args[0]).Result.ToInt32();
				// At x = 5 the point is still an edge and at x = 6 it is not, so the band is
				// pixels 0 to 5. In full screen no code from 10 to 17 comes back, even at a
				// corner.
				if (hit == 0) Assert.DoesNotContain(result, Enumerable.Range(10, 8));
				else Assert.Equal(hit, result);
			}
		}

		// Hiding takes 200 ms; turned round midway it starts from where it was, with no jump.
		[Fact]
		public void ControlsAnimationReversesFromCurrentFraction() {
			using (FormHost host = new FormHost()) {
				MainForm form = host.Form;
				DateTime start = DateTime.UtcNow;
				form.Call("SetControlsVisible", false, start);
				form.Call("UpdateStripFraction", start.AddMilliseconds(100));
				// After 100 of the 200 ms of hiding, the fraction is 0.5, compared to six
				// decimals.
				Assert.Equal(0.5, form.Get<double>("stripFraction"), 6);
				form.Call("SetControlsVisible", true, start.AddMilliseconds(150));
				form.Call("UpdateStripFraction", start.AddMilliseconds(250));
				// At 0.625 the fraction is above the 0.5 it reached while hiding, so it is rising
				// again.
				Assert.Equal(0.625, form.Get<double>("stripFraction"), 6);
				form.Call("UpdateStripFraction", start.AddMilliseconds(400));
				// Long after the animation ends, the fraction is exactly 1.
				Assert.Equal(1, form.Get<double>("stripFraction"));
			}
		}
	}
}
