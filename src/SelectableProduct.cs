/*
 * A check box row with an icon. The control's Text and Icon pass straight through to its two
 * parts, and IsSelected reads the box. Owners can link the row to an item or option through
 * SoftwareItem and SelectionOption, and can nest rows through SubProducts; nothing in this class
 * reads those. Once KeepEnabledAndSelectedState is true, the Enabled and IsSelected setters drop
 * every write. The user can still click the box if the row is enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace WindowsInstaller
{
	/// <summary>
	/// A product row of ProductSelectionPage: icon and check box for a software item or one of
	/// its selection options. Clicked is raised after the user toggles the box.
	/// </summary>
	public class SelectableProduct : UserControl
	{
		public event EventHandler Clicked;

		public SelectableProduct ()
		{
			InitializeComponent ();
		}

		public ISoftwareItem SoftwareItem { get; set; }
		public UpdateSelectionOption SelectionOption { get; set; }
		/// <summary>
		/// The list is created once with the row, and callers add children to it. HasSubProducts
		/// becomes true as soon as one child is added.
		/// </summary>
		public List<SelectableProduct> SubProducts { get; } = new List<SelectableProduct> ();
		public bool HasSubProducts => SubProducts.Count > 0;

		/// <summary>
		/// Once set, later changes to Enabled and IsSelected are ignored.
		/// </summary>
		public bool KeepEnabledAndSelectedState { get; set; }

		/// <summary>
		/// The new keyword hides Control.Enabled rather than overriding it. Code that holds the row
		/// as a Control or UserControl therefore sets the base property directly and gets past the
		/// freeze.
		/// </summary>
		public new bool Enabled {
			get { return base.Enabled; }
			set {
				if (!KeepEnabledAndSelectedState)
					base.Enabled = value;
			}
		}

		/// <summary>
		/// Setting this changes the box but does not raise Clicked, which comes only from the box's
		/// Click event.
		/// </summary>
		public bool IsSelected {
			get { return ProductCheckBox.Checked; }
			set {
				if (!KeepEnabledAndSelectedState)
					ProductCheckBox.Checked = value;
			}
		}

		public override string Text {
			get { return ProductCheckBox.Text; }
			set { ProductCheckBox.Text = value; }
		}

		public Image Icon {
			get { return ProductIcon.Image; }
			set { ProductIcon.Image = value; }
		}

		/// <summary>
		/// The sender is this row, not the check box, and the arguments are empty. When CheckBox
		/// raises Click it has already toggled Checked, so handlers read the new state through
		/// IsSelected.
		/// </summary>
		void ProductCheckBox_Click (object sender, EventArgs e)
		{
			Clicked?.Invoke (this, EventArgs.Empty);
		}

		#region Component Designer generated code

		PictureBox ProductIcon;
		CheckBox ProductCheckBox;

		/// <summary>
		/// The icon sits at 0,0 at 32 by 32, zoomed. The auto-sized check box starts at 38,8 in a
		/// 300 by 36 row.
		/// </summary>
		void InitializeComponent ()
		{
			this.ProductIcon = new System.Windows.Forms.PictureBox();
			this.ProductCheckBox = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// ProductIcon
			// 
			this.ProductIcon.Location = new System.Drawing.Point(0, 0);
			this.ProductIcon.Name = "ProductIcon";
			this.ProductIcon.Size = new System.Drawing.Size(32, 32);
			this.ProductIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			// 
			// ProductCheckBox
			// 
			this.ProductCheckBox.AutoSize = true;
			this.ProductCheckBox.Location = new System.Drawing.Point(38, 8);
			this.ProductCheckBox.Name = "ProductCheckBox";
			this.ProductCheckBox.UseVisualStyleBackColor = true;
			this.ProductCheckBox.Click += new System.EventHandler(this.ProductCheckBox_Click);
			// 
			// SelectableProduct
			// 
			this.Controls.Add(this.ProductIcon);
			this.Controls.Add(this.ProductCheckBox);
			this.Name = "SelectableProduct";
			this.Size = new System.Drawing.Size(300, 36);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
