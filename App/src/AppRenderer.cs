/*
 * Paints tool strips in a flat dark scheme. The constructor hands the base professional renderer a
 * colour table whose overrides all return one of three fixed greys, and item text is recoloured
 * just before the base class draws it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App {
	/// <summary>
	/// The tool strip renderer that Program installs: the dark colours of UpdateDialog.
	/// </summary>
	internal sealed class AppRenderer : ToolStripProfessionalRenderer {
		internal AppRenderer() : base(new DarkColors()) {
			// Square corners, so the outline matches the flat fill that the colour table gives.
			RoundedEdges = false;
		}

		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
			// Enabled items draw white and disabled ones draw grey (170,170,170), both lighter
			// than the 50,50,50 background.
			e.TextColor = e.Item.Enabled ? Color.White : Color.FromArgb(170, 170, 170);
			base.OnRenderItemText(e);
		}

		private sealed class DarkColors : ProfessionalColorTable {
			/// <summary>
			/// Three greys serve every override below. back fills the strip, gradients, image
			/// margin and strip border, so they show as one flat colour. hover marks selected and
			/// checked items, and border outlines menus and fills pressed buttons.
			/// </summary>
			private static readonly Color back = Color.FromArgb(50, 50, 50), hover = Color.FromArgb(88, 88, 88), border = Color.FromArgb(120, 120, 120);
			public override Color ToolStripGradientBegin => back;
			public override Color ToolStripGradientMiddle => back;
			public override Color ToolStripGradientEnd => back;
			public override Color ToolStripBorder => back;
			public override Color ToolStripDropDownBackground => back;
			public override Color ImageMarginGradientBegin => back;
			public override Color ImageMarginGradientMiddle => back;
			public override Color ImageMarginGradientEnd => back;
			public override Color MenuBorder => border;
			public override Color MenuItemBorder => border;
			public override Color MenuItemSelected => hover;
			public override Color ButtonSelectedHighlight => hover;
			public override Color ButtonSelectedGradientBegin => hover;
			public override Color ButtonSelectedGradientMiddle => hover;
			public override Color ButtonSelectedGradientEnd => hover;
			public override Color ButtonPressedGradientBegin => border;
			public override Color ButtonPressedGradientMiddle => border;
			public override Color ButtonPressedGradientEnd => border;
			public override Color ButtonCheckedGradientBegin => hover;
			public override Color ButtonCheckedGradientMiddle => hover;
			public override Color ButtonCheckedGradientEnd => hover;
		}
	}
}
