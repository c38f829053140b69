// Stand-in for the Updater's hidden string table (ae.Messages). Its real text is not part of this
// project and is not recovered: every member returns its own name. Only the members that the
// Updater calls are here.
using System.Runtime.CompilerServices;

namespace ae {
	internal static class Messages {
		private static string Name([CallerMemberName] string name = null) { return name; }

		internal static string A() => Name();
		internal static string a() => Name();
		internal static string B() => Name();
		internal static string b() => Name();
		internal static string C() => Name();
		internal static string c() => Name();
		internal static string D() => Name();
		internal static string d() => Name();
		internal static string E() => Name();
		internal static string e() => Name();
		internal static string F() => Name();
		internal static string f() => Name();
		internal static string ad() => Name();
		internal static string G() => Name();
		internal static string g() => Name();
		internal static string H() => Name();
		internal static string h() => Name();
		internal static string i() => Name();
		internal static string j() => Name();
		internal static string K() => Name();
	}
}
