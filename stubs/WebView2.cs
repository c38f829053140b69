// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), whose browser runtime does not
// run here. It renders no page. Navigate reports success when the address can be read (a file that
// exists, an http(s) GET that succeeds); scripts are not run and return null. Messages to the page
// are written to standard output, one a line, and each line read from standard input is delivered
// as a message from the page on the UI thread. Only the members that the App calls are here.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
	public class CoreWebView2 {
		private readonly Control host;
		private ulong lastNavigationId;

		internal CoreWebView2(Control host) {
			this.host = host;
			new Thread(ReadPage) { IsBackground = true }.Start();
		}

		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

		public async void Navigate(string uri) {
			ulong id = ++lastNavigationId;
			NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { NavigationId = id });
			bool readable = await CanReadAsync(uri);
			NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { NavigationId = id, IsSuccess = readable });
		}

		private static async Task<bool> CanReadAsync(string uri) {
			if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri address)) return false;
			if (address.IsFile) return File.Exists(address.LocalPath);
			if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps) return false;
			try {
				using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
				using (HttpResponseMessage response = await client.GetAsync(address))
					return response.IsSuccessStatusCode;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>Nothing is loaded, so there is nothing to stop.</summary>
		public void Stop() {
		}

		public Task<string> ExecuteScriptAsync(string javaScript) {
			return Task.FromResult<string>(null);
		}

		public void PostWebMessageAsJson(string webMessageAsJson) {
			Console.Out.WriteLine(webMessageAsJson);
			Console.Out.Flush();
		}

		/// <summary>Delivers one message from the page, as the page's script would post it.</summary>
		internal void ReceiveFromPage(string json) {
			WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });
		}

		private void ReadPage() {
			string line;
			while ((line = Console.In.ReadLine()) != null) {
				string json = line;
				try { host.BeginInvoke(new Action(() => ReceiveFromPage(json))); } catch (InvalidOperationException) { return; }
			}
		}
	}

	public class CoreWebView2NavigationStartingEventArgs : EventArgs {
		public ulong NavigationId { get; internal set; }
	}

	public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
		public ulong NavigationId { get; internal set; }
		public bool IsSuccess { get; internal set; }
	}

	public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
		public string WebMessageAsJson { get; internal set; }
	}
}

namespace Microsoft.Web.WebView2.WinForms {
	using Microsoft.Web.WebView2.Core;

	public class WebView2 : Control {
		public CoreWebView2 CoreWebView2 { get; private set; }
		public double ZoomFactor { get; set; } = 1;

		public Task EnsureCoreWebView2Async() {
			if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
			return Task.CompletedTask;
		}
	}
}
