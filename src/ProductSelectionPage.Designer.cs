namespace WindowsInstaller {
	partial class ProductSelectionPage {
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose (bool disposing)
		{
			if (disposing && components != null)
				components.Dispose ();
			base.Dispose (disposing);
		}

		private void InitializeComponent ()
		{
			this.ProductsPanel = new System.Windows.Forms.Panel ();
			this.SuspendLayout ();
			// 
			// Banner
			// 
			this.Banner.Size = new System.Drawing.Size (660, 72);
			this.Banner.Subtitle = "Please select products to install below";
			this.Banner.Title = "Product selection";
			// 
			// ProductsPanel
			// 
			this.ProductsPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.ProductsPanel.Location = new System.Drawing.Point (22, 78);
			this.ProductsPanel.Name = "ProductsPanel";
			this.ProductsPanel.Size = new System.Drawing.Size (631, 344);
			this.ProductsPanel.TabIndex = 3;
			// 
			// ProductSelectionPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add (this.ProductsPanel);
			this.Name = "ProductSelectionPage";
			this.Size = new System.Drawing.Size (660, 476);
			this.SetActive += new System.ComponentModel.CancelEventHandler (this.ProductSelectionPage_SetActive);
			this.WizardNext += new Wizard.UI.WizardPageEventHandler (this.ProductSelectionPage_WizardNext);
			this.Controls.SetChildIndex (this.Banner, 0);
			this.Controls.SetChildIndex (this.ProductsPanel, 0);
			this.ResumeLayout (false);
			this.PerformLayout ();
		}

		private System.Windows.Forms.Panel ProductsPanel;
	}
}
