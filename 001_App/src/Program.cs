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
			args= new string[] { };

bool createdNew;
// Owning the named mutex marks this as the first running copy; createdNew false means another copy
// already holds it.
using (Mutex mutex=new Mutex(true, StringTable.CachedString0(), out createdNew)) {
// Since args is emptied above, this check never finds the argument, so a second copy always exits
// here.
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
