using System;
using System.Threading;
using System.Windows.Forms;
using Localization;

namespace App {
	static class Program {
		[STAThread] 
		static void Main(string[] args) {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			ToolStripManager.Renderer = new AppRenderer();

bool createdNew;
// Owning the named mutex marks this as the first running copy; createdNew false means another copy
// already holds it.
using (Mutex mutex=new Mutex(true, StringTable.CachedString0(), out createdNew)) {
// A second copy runs only when it is started with the flag; without it, it shows the message and
// exits here.
if (!createdNew && Array.IndexOf(args, StringTable.CachedString1()) <0) {
MessageBox.Show(StringTable.CachedString2(), StringTable.CachedString3());
 return; 
}
			try {
Application.Run(new MainForm(args));
 } catch (Exception ex) {
MessageBox.Show(StringTable.CachedString4()+ex.Message, StringTable.CachedString3());
}  finally { if (createdNew) mutex.ReleaseMutex();
			}
}
		}
	}
}
