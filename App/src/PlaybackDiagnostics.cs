using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace App {
	/// <summary>
	/// Keeps the address and the options that the page sent with a load.
	/// </summary>
	internal sealed class PlaybackRequest {
		internal string Url;
		internal Dictionary<string, object> Options;

		internal static PlaybackRequest Create(string url, Dictionary<string, object> options) {
			return new PlaybackRequest { Url = url, Options = options };
		}
	}

	/// <summary>
	/// The playback diagnostics recorder: while Enabled, it writes time-stamped lines to its file and
	/// keeps the last property sample for the form. None of its members throws.
	/// </summary>
	internal sealed class PlaybackDiagnostics {
		private static readonly string[] sampled = { "time-pos", "demuxer-cache-duration", "frame-drop-count" };
		private readonly string path;
		private readonly object sync = new object();
		internal bool Enabled;
		internal string LastSample = "";

		internal PlaybackDiagnostics(string path) {
			this.path = path;
		}

		internal void SafeTrack(string text) {
			Write(text);
		}

		internal void SafeTrack(string text, int error) {
			Write(text + " error=" + error);
		}

		internal void SafeConnect(Func<string, string> getProperty, PlaybackRequest request, string url) {
			try {
				Write("load " + url + " options=" + (request.Options == null ? 0 : request.Options.Count) + " mpv=" + getProperty("mpv-version"));
			} catch (Exception ex) {
				Write("load " + url + " failed: " + ex.GetType().Name);
			}
		}

		internal void TrackLog(MpvPlayer.MpvEventData data) {
			if (data != null) Write("mpv[" + data.Name + "] " + data.Kind + " " + data.Message.TrimEnd());
		}

		internal void SampleProperties(Func<string, string> getProperty) {
			if (!Enabled) return;
			try {
				List<string> values = new List<string>();
				foreach (string name in sampled) values.Add(name + "=" + getProperty(name));
				string sample = string.Join(" ", values);
				if (sample == LastSample) return;
				LastSample = sample;
				Write(sample);
			} catch (Exception ex) {
				Write("sample failed: " + ex.GetType().Name);
			}
		}

		private void Write(string line) {
			if (!Enabled) return;
			try {
				lock (sync) File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
			} catch (Exception) {
			}
		}
	}
}
