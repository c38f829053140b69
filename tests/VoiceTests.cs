/*
 * Sends the voice command through the main form and checks the single reply it posts. It also
 * checks the speech engine's capture device list and its conversion of 16-bit stereo bytes to
 * mono.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using App;
using Localization;
using Xunit;

namespace Tests {
	public class VoiceTests {
		// Without an open dialog the command builds one and fails before showing it (the stand-in
		// table's registry keys are refused); with one open, it only activates that one.
		[Theory]
		[InlineData(false, false)]
		[InlineData(false, true)]
		[InlineData(true, true)]
		public void VoiceCommandRepliesThroughForm(bool closing, bool dialogOpen) {
			// The closing flag only picks which of two command names is sent, and the same asserts
			// apply to both.
			string name = closing ? StringTable.CachedString591() : StringTable.CachedString590();
			using (FormHost host = new FormHost())
			using (Form open = new Form()) {
				if (dialogOpen) {
					open.Show();
					host.Form.Set("voiceDialog", open);
				}
				host.Send(PlaybackTests.Command(name, new Dictionary<string, object>()));
				// Pump must return true once a reply has been posted, and Single then requires
				// that exactly one reply arrived.
				Assert.True(FormHost.Pump(() => host.Posted.Count > 0));
				Dictionary<string, object> reply = host.Posted.Single();
				Assert.Equal(name, reply["command"]);
				Assert.Equal(dialogOpen, reply["success"]);
				// With no dialog open the reply carries an error text; with one open there is no
				// error key, so the lookup yields null.
				Assert.Equal(dialogOpen ? null : StringTable.CachedString615(), reply.TryGetValue("error", out object error) ? error : null);
				if (dialogOpen) Assert.Same(open, host.Form.Get<Form>("voiceDialog"));
				else Assert.Null(host.Form.Get<Form>("voiceDialog"));
			}
		}

		[Fact]
		public void InputDevicesListDefaultThenStandInDevice() {
			List<SpeechEngine.InputDevice> devices = SpeechEngine.GetInputDevices();
			// The device with id uint.MaxValue comes first, then the one with id 0.
			Assert.Equal(new[] { uint.MaxValue, 0u }, devices.Select(device => device.DeviceId));
			Assert.Equal(StringTable.CachedString246(), devices[0].ToString());
			Assert.Equal("Stand-in capture device", devices[1].ToString());
		}

		[Fact]
		public void ConvertToMonoAveragesStereoFrames() {
			byte[] mono = { 1, 2, 3 };
			Assert.Same(mono, SpeechEngine.ConvertToMono(mono, 1));
			short[] stereo = { 1000, 3000, 32767, 32767, -32768, -32768, -6, 2 };
			// Three bytes follow the eight samples and make no whole four-byte frame, so they are
			// dropped and 19 bytes become 8.
			byte[] data = new byte[stereo.Length * 2 + 3];
			Buffer.BlockCopy(stereo, 0, data, 0, stereo.Length * 2);
			byte[] result = SpeechEngine.ConvertToMono(data, 2);
			short[] samples = new short[result.Length / 2];
			Buffer.BlockCopy(result, 0, samples, 0, result.Length);
			Assert.Equal(stereo.Length, result.Length);
			// Each pair is averaged without overflow: 1000 and 3000 give 2000, two 32767s stay
			// 32767, two -32768s stay -32768, and -6 with 2 gives -2.
			Assert.Equal(new short[] { 2000, 32767, -32768, -2 }, samples);
		}
	}
}
