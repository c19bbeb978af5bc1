/*
 * Stand-in for the outside wizard framework's Wizard.Controls.EtchedLine: a control drawn as a
 * thin etched rule along one edge.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Wizard.Controls
{
	public enum EtchEdge
	{
		Top,
		Bottom,
	}

	public class EtchedLine : Control
	{
		public EtchEdge Edge { get; set; }

		protected override void OnPaint (PaintEventArgs e)
		{
			base.OnPaint (e);
			int y = Edge == EtchEdge.Top ? 0 : Height - 2;
			e.Graphics.DrawLine (SystemPens.ControlDark, 0, y, Width, y);
			e.Graphics.DrawLine (SystemPens.ControlLightLight, 0, y + 1, Width, y + 1);
		}
	}
}
