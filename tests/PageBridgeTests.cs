/*
 * Drives MainForm through FormHost: each test builds page messages from string-table entries,
 * sends them, and checks the replies parsed from standard output, form fields read by reflection,
 * or the log in the temporary data folder. Incoming messages are dictionaries whose keys and many
 * of whose values are string-table entries that S fetches by number. Outgoing replies use plain
 * keys such as "type", "command" and "success". Some tests skip the form and call MainForm's
 * private static helpers through Static, or DeviceIdentity directly on a folder under the
 * inherited Root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App;
using Localization;
using Xunit;
using WebView = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Tests {
	// The page bridge.
	public class PageBridgeTests : TempFolderTests {
		// StringTable.CachedString{n}(): whatever its text.
		internal static string S(int n) => (string)typeof(StringTable).GetMethod("CachedString" + n, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

		// Key/value pairs with keys as entry numbers; a page message adds its type, entry n.
		static Dictionary<string, object> Obj(params object[] pairs) {
			// Pairs alternate between entry number and value, so Obj(66, 2) maps key S(66) to the
			// int 2, and a repeated key keeps the last value.
			Dictionary<string, object> values = new Dictionary<string, object>();
			for (int i = 0; i < pairs.Length; i += 2) values[S((int)pairs[i])] = pairs[i + 1];
			return values;
		}

		/// <summary>
		/// The type is set after the pairs, so it replaces any pair that also used entry 87.
		/// </summary>
		internal static Dictionary<string, object> Msg(int type, params object[] pairs) {
			Dictionary<string, object> message = Obj(pairs);
			message[S(87)] = S(type);
			return message;
		}

		/// <summary>
		/// The arguments key is added only for non-null arguments, so the refused row with null
		/// arguments sends a command that has no arguments key at all.
		/// </summary>
		static Dictionary<string, object> Command(string name, Dictionary<string, object> arguments) {
			Dictionary<string, object> message = Msg(546);
			message[S(571)] = name;
			if (arguments != null) message[S(284)] = arguments;
			return message;
		}

		/// <summary>
		/// Waits up to Pump's default five seconds for at least count posted lines, then returns
		/// the count-th one, counting from 1; Posted reparses all output on each check.
		/// </summary>
		static Dictionary<string, object> Reply(FormHost host, int count = 1) {
			Assert.True(FormHost.Pump(() => host.Posted.Count >= count));
			return host.Posted[count - 1];
		}

		/// <summary>
		/// Reads the whole log file from the data directory; ReadAllText throws if the form has not
		/// written it yet.
		/// </summary>
		static string Log(FormHost host) => File.ReadAllText(Path.Combine(host.DataDirectory, "app.log"));

		/// <summary>
		/// Encrypts the id with DPAPI for the current user, using entry 240 as extra entropy, into
		/// file S(222); StoredIdIsReadAndLegacyFileRemoved shows that LoadOrCreateId reads this
		/// format back.
		/// </summary>
		static void WriteId(string directory, string id) {
			Directory.CreateDirectory(directory);
			File.WriteAllBytes(Path.Combine(directory, S(222)), ProtectedData.Protect(Encoding.UTF8.GetBytes(id), Encoding.UTF8.GetBytes(S(240)), DataProtectionScope.CurrentUser));
		}

		/// <summary>
		/// Finds the private static method by name and argument count, and rethrows the inner
		/// exception, so Assert.Throws sees the method's own ArgumentException.
		/// </summary>
		static T Static<T>(string method, params object[] args) => (T)PrivateAccess.Call(typeof(MainForm), (object)null, method, args);

		// Zoom / scale, for scales 0.25..8 not within 0.01 of 1, if it lands in 0.1..4 and moves over 0.005.
		[Theory]
		[InlineData(1.25, 1.5, 1.2)]
		[InlineData(0.25, 0.5, 2)]
		[InlineData(0.24, 0.5, 0.5)]
		[InlineData(8, 1, 0.125)]
		[InlineData(8.1, 1, 1)]
		[InlineData(1.009, 1.5, 1.5)]
		[InlineData(0.3, 1.5, 1.5)]
		[InlineData(8, 0.5, 0.5)]
		[InlineData(1.02, 0.2, 0.2)]
		public void ZoomMessageDividesZoomWithinBounds(double scale, double zoom, double expected) {
			// Worked cases: 1.5 / 1.25 = 1.2 is applied; 0.24 is below 0.25 and 8.1 is above 8, so
			// zoom stays put; 0.2 / 1.02 ≈ 0.19608 moves by only about 0.0039, under 0.005, so 0.2
			// stays.
			using (FormHost host = new FormHost()) {
				WebView view = host.Form.Get<WebView>("webView");
				view.ZoomFactor = zoom;
				// A message of type 544 that carries the scale under entry 545.
				host.Send(Msg(544, 545, scale));
				Assert.Equal(expected, view.ZoomFactor, 6);
			}
		}

		/// <summary>
		/// Each row gives the command name, its arguments, the private field to read back and the
		/// value expected there; for command 587 there is no field to check.
		/// </summary>
		public static TheoryData<string, Dictionary<string, object>, string, object> Applied => new TheoryData<string, Dictionary<string, object>, string, object> {
			{ S(582), Obj(66, 2), "playbackRate", 2.0 },
			{ S(584), Obj(599, S(131)), "scaleMode", S(131) },
			{ S(585), Obj(607, S(608)), "isTopmost", true },
			{ S(586), Obj(609, S(543).ToUpperInvariant()), "isControlsVisible", true },
			{ S(587), Obj(), null, null },
		};

		[Theory, MemberData(nameof(Applied))]
		public void CommandIsAppliedAndAcknowledged(string name, Dictionary<string, object> arguments, string field, object expected) {
			using (FormHost host = new FormHost()) {
				host.Send(Command(name, arguments));
				Dictionary<string, object> reply = Reply(host);
				Assert.Equal(S(611), reply["type"]);
				Assert.Equal(name, reply["command"]);
				Assert.Equal(true, reply["success"]);
				Assert.False(reply.ContainsKey("error"));
				// The int 2 sent for command 582 reads back as the double 2.0, and upper-cased
				// entry 543 still sets the field to true.
				if (field != null) Assert.Equal(expected, host.Form.Get<object>(field));
			}
		}

		/// <summary>
		/// Rates 4.5 and 0.2 are refused, as is an unknown name; command 587 is accepted with an
		/// empty object in Applied but refused here with no arguments key.
		/// </summary>
		public static TheoryData<string, Dictionary<string, object>> Refused => new TheoryData<string, Dictionary<string, object>> {
			{ S(582), Obj(66, 4.5) },
			{ S(582), Obj(66, 0.2) },
			{ "no such command", Obj() },
			{ S(587), null },
		};

		[Theory, MemberData(nameof(Refused))]
		public void BadCommandGetsErrorReply(string name, Dictionary<string, object> arguments) {
			using (FormHost host = new FormHost()) {
				host.Send(Command(name, arguments));
				Dictionary<string, object> reply = Reply(host);
				Assert.Equal(name, reply["command"]);
				Assert.Equal(false, reply["success"]);
				Assert.Equal(S(615), reply["error"]);
				// playbackRate still holds 1.0, so a refused command leaves the rate unchanged.
				Assert.Equal(1.0, host.Form.Get<double>("playbackRate"));
			}
		}

		[Theory]
		[InlineData(593)]
		[InlineData(594)]
		[InlineData(595)]
		[InlineData(596)]
		public void UnsupportedCommandRepliesFalseOnly(int command) {
			using (FormHost host = new FormHost()) {
				host.Send(Command(S(command), Obj()));
				Dictionary<string, object> reply = Reply(host);
				Assert.Equal(false, reply["success"]);
				// These commands answer with a reason under "reason", not an "error", and
				// Assert.Single checks that nothing else is posted.
				Assert.Equal(S(612), reply["reason"]);
				Assert.Single(host.Posted);
			}
		}

		// The settings file's first line is the start page. The stand-in reads the file, but no script
		// runs to answer the page check, so the page does not come and the retry panel shows.
		[Fact]
		public void StartPageThatDoesNotAnswerShowsRetry() {
			string page = Path.GetTempFileName();
			// A real temporary file gives the start page a valid file URL; the settings file is
			// written before MainForm is constructed, so the form reads it at startup.
			using (FormHost host = new FormHost(dir => { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, S(195)), new Uri(page).AbsoluteUri + "\n"); })) {
				Assert.True(FormHost.Pump(() => host.Form.Get<Panel>("retryPanel").Visible));
			}
			// Deleted only after the host is disposed and the form closed.
			File.Delete(page);
		}

		[Fact]
		public void CloseCommandClosesWithoutReply() {
			using (FormHost host = new FormHost()) {
				// The form is already disposed by the time Send returns, and nothing is posted
				// before it closes.
				host.Send(Command(S(589), Obj()));
				Assert.True(host.Form.IsDisposed);
				Assert.Empty(host.Posted);
			}
		}

		// The prepare command waits for the end-file message that carries its index, then is acknowledged.
		[Fact]
		public void PrepareCompletesOnEndFileWithItsIndex() {
			using (FormHost host = new FormHost()) {
				host.Send(Command(S(588), Obj()));
				Dictionary<string, object> prompt = Reply(host);
				Assert.Equal(S(645), prompt["text"]);
				// The number under "code" in the prompt is the index that the end-file message
				// must match.
				int index = (int)prompt["code"];
				// An end-file message with a different index posts nothing, so the command is
				// still waiting.
				host.Send(Msg(547, 156, index + 1));
				Assert.Single(host.Posted);
				host.Send(Msg(547, 156, index));
				Dictionary<string, object> reply = Reply(host, 2);
				Assert.Equal(S(588), reply["command"]);
				Assert.Equal(true, reply["success"]);
			}
		}

		// 0..100 is taken; outside it the message throws and the failure is logged.
		[Theory]
		[InlineData(50, 50)]
		[InlineData(100.5, 100)]
		[InlineData(-0.5, 100)]
		public void VolumeMessageTakesOnlyZeroToHundred(double value, double expected) {
			using (FormHost host = new FormHost()) {
				// Out-of-range values leave volume at its starting value, 100, because the message
				// throws before anything is stored.
				host.Send(Msg(60, 553, value));
				Assert.Equal(expected, host.Form.Get<double>("volume"));
				// The log names ArgumentException exactly when the value was refused.
				Assert.Equal(value != expected, Log(host).Contains(nameof(ArgumentException)));
			}
		}

		// Open URL: an address that is not absolute is refused with a message box and a log line.
		[Fact]
		public void OpenUrlRefusesBadAddress() {
			using (FormHost host = new FormHost())
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 }) {
				int boxes = 0, ticks = 0;
				timer.Tick += (sender, e) => {
					foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form != host.Form).ToList()) {
						TextBox input = form.Controls.OfType<TextBox>().FirstOrDefault();
						// A form with a text box gets the bad address and OK; after 100 such ticks
						// it is closed instead, so a prompt that keeps reopening cannot hang the
						// test.
						if (input != null && ++ticks < 100) {
							input.Text = "not a url";
							form.DialogResult = DialogResult.OK;
						} else {
							boxes++;
							form.Close();
						}
					}
				};
				timer.Start();
				host.Form.Get<ToolStripDropDownButton>("menuButton").DropDownItems[0].PerformClick();
				// Only one form without a text box appeared, so the bad address was reported once.
				Assert.Equal(1, boxes);
				Assert.Contains(S(569) + nameof(ArgumentException), Log(host));
			}
		}

		// The page's request gets the identity built from the id stored in the data folder.
		[Fact]
		public void RequestGetsIdentityOfStoredId() {
			using (FormHost host = new FormHost(directory => WriteId(directory, Guid.NewGuid().ToString()))) {
				host.Send(Msg(548));
				Dictionary<string, object> identity = Reply(host);
				// The expected identity comes from the same folder through DeviceIdentity, so the
				// test checks only that the form passes it on unchanged.
				DeviceIdentity expected = DeviceIdentity.CreateIdentity(host.DataDirectory);
				Assert.Equal(expected.MacAddress, identity["MacAddress"]);
				Assert.Equal(expected.serial, identity["serial"]);
			}
		}

		[Fact]
		public void StoredIdIsReadAndLegacyFileRemoved() {
			string directory = Path.Combine(Root, "id"), id = Guid.NewGuid().ToString();
			WriteId(directory, id);
			// The file under entry 223 holds plain text; loading must prefer the protected id and
			// delete this file.
			File.WriteAllText(Path.Combine(directory, S(223)), Guid.NewGuid().ToString());
			Assert.Equal(id, DeviceIdentity.LoadOrCreateId(directory));
			Assert.False(File.Exists(Path.Combine(directory, S(223))));
		}

		// Unreadable, empty, or protected text that is not a non-empty GUID of at most 36 characters.
		[Theory]
		[InlineData("garbage")]
		[InlineData("empty")]
		[InlineData("not a guid")]
		[InlineData("00000000-0000-0000-0000-000000000000")]
		[InlineData("{6f9619ff-8b86-d011-b42d-00c04fc964ff}")]
		public void BadStoredIdIsRefused(string content) {
			string directory = Path.Combine(Root, "id");
			WriteId(directory, content);
			// Every case first writes a valid protected blob; the garbage and empty cases then
			// overwrite it with four bytes that cannot be unprotected, or with no bytes at all.
			if (content == "garbage") File.WriteAllBytes(Path.Combine(directory, S(222)), new byte[] { 1, 2, 3, 4 });
			if (content == "empty") File.WriteAllBytes(Path.Combine(directory, S(222)), new byte[0]);
			Assert.Throws<InvalidDataException>(() => DeviceIdentity.LoadOrCreateId(directory));
		}

		// No separators here, so no hidden entry decides these outcomes.
		[Theory]
		[InlineData(null, false)]
		[InlineData(" ", false)]
		[InlineData("000000000000", false)]
		[InlineData("FFFFFFFFFFFF", false)]
		[InlineData("00000000000F", true)]
		public void IsUsableMacRefusesBlankZerosAndAllF(string mac, bool usable) {
			Assert.Equal(usable, DeviceIdentity.IsUsableMac(mac));
		}

		// Missing or null: the fallback; invariant culture whatever the current one; NaN, infinity, text throw.
		[Theory]
		[InlineData(null, 7.0)]
		[InlineData(2.5, 2.5)]
		[InlineData("x", null)]
		[InlineData("NaN", null)]
		[InlineData("Infinity", null)]
		public void GetNumberSettingParsesOrThrows(object value, double? expected) {
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// Under de-DE the comma is the decimal separator, so any parsing that used the current
			// culture would change the outcome; finally restores the culture even when an
			// assertion fails.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try {
				Dictionary<string, object> settings = new Dictionary<string, object> { { "k", value } };
				// A null value also covers a settings object with no "k" key: both return the
				// fallback, 7.0.
				if (value == null) Assert.Equal(7.0, Static<double>("GetNumberSetting", Obj(), "k", 7.0));
				if (expected == null) Assert.Throws<ArgumentException>(() => Static<double>("GetNumberSetting", settings, "k", 7.0));
				else Assert.Equal(expected.Value, Static<double>("GetNumberSetting", settings, "k", 7.0));
			} finally {
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Theory]
		[InlineData(" EN ", "eng")]
		[InlineData("ENG", "eng")]
		[InlineData("qq", "qq")]
		[InlineData("abcdefghijabcdefghijabcdefghijabc", null)]
		public void NormalizeLanguageGivesThreeLetterCode(string language, string expected) {
			// " EN " is trimmed and upper case still gives "eng"; the 33-character input throws.
			if (expected == null) Assert.Throws<ArgumentException>(() => Static<string>("NormalizeLanguage", language));
			else Assert.Equal(expected, Static<string>("NormalizeLanguage", language));
		}

		[Theory]
		[InlineData(19)]
		[InlineData(131)]
		[InlineData(132)]
		[InlineData(133)]
		[InlineData(134)]
		[InlineData(0)]
		public void ValidateChoiceTakesOnlyTheFiveScalings(int entry) {
			// Entry 0 here means the refused case rather than a string-table entry; the five
			// accepted entries come back unchanged.
			if (entry == 0) Assert.Throws<ArgumentException>(() => Static<string>("ValidateChoice", "no such choice"));
			else Assert.Equal(S(entry), Static<string>("ValidateChoice", S(entry)));
		}
	}
}
