using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App;

namespace Tests {
	/// <summary>
	/// Starts the main form as the program does, with its data folder in a temporary place, and
	/// plays the page: messages go in through the WebView2 stand-in, replies are read from what it
	/// writes to standard output.
	/// </summary>
	internal sealed class FormHost : IDisposable {
		internal readonly string DataHome = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));
		internal readonly MainForm Form;
		private readonly StringWriter output = new StringWriter();
		private readonly TextWriter savedOutput = Console.Out;
		private static readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

		internal FormHost(Action<string> prepareDataDirectory = null) {
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
			prepareDataDirectory?.Invoke(DataDirectory);
			Console.SetOut(output);
			Form = new MainForm(new string[0]);
			Form.Show();
			Pump(() => Core != null);
		}

		internal string DataDirectory => AppPaths.DataRoot;
		internal Microsoft.Web.WebView2.Core.CoreWebView2 Core => Form.Get<Microsoft.Web.WebView2.WinForms.WebView2>("webView").CoreWebView2;

		/// <summary>Delivers a message from the page, as its script would post it.</summary>
		internal void Send(object message) {
			Core.ReceiveFromPage(serializer.Serialize(message));
			Pump(() => false, 50);
		}

		internal List<Dictionary<string, object>> Posted =>
			output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => serializer.Deserialize<Dictionary<string, object>>(line)).ToList();

		/// <summary>Runs the message loop until the condition holds or the time runs out.</summary>
		internal static bool Pump(Func<bool> until, int milliseconds = 5000) {
			DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
			while (!until()) {
				if (DateTime.UtcNow > end) return false;
				Application.DoEvents();
				System.Threading.Thread.Sleep(5);
			}
			return true;
		}

		public void Dispose() {
			Form.Close();
			Form.Dispose();
			Console.SetOut(savedOutput);
			try { Directory.Delete(DataHome, true); } catch (IOException) { }
		}
	}

	internal static class PrivateAccess {
		private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

		internal static T Get<T>(this object target, string field) => (T)target.GetType().GetField(field, Any).GetValue(target);
		internal static void Set(this object target, string field, object value) => target.GetType().GetField(field, Any).SetValue(target, value);
		internal static object Call(this object target, string method, params object[] args) => Call(target.GetType(), target, method, args);
		internal static object Call(Type type, object target, string method, params object[] args) {
			try {
				return type.GetMethods(Any).Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);
			} catch (TargetInvocationException ex) {
				throw ex.InnerException;
			}
		}
	}
}
