namespace WindowsInstaller
{
	partial class ProgressPage
	{
		System.ComponentModel.IContainer components = null;

		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		void InitializeComponent ()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager (typeof (ProgressPage));
			this.RetryOperations = new System.Windows.Forms.Button ();
			this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel ();
			this.ProgressPanel = new System.Windows.Forms.FlowLayoutPanel ();
			this.ProgressBarsPanel = new System.Windows.Forms.FlowLayoutPanel ();
			this.StatusMessageLine1 = new System.Windows.Forms.Label ();
			this.StatusMessageLine2 = new System.Windows.Forms.Label ();
			this.DownloadStatus = new System.Windows.Forms.Label ();
			this.DownloadProgress = new System.Windows.Forms.ProgressBar ();
			this.SubtitleLabel = new System.Windows.Forms.LinkLabel ();
			this.flowLayoutPanel1.SuspendLayout ();
			this.SuspendLayout ();
			// 
			// Banner
			// 
			resources.ApplyResources (this.Banner, "Banner");
			this.Banner.Subtitle = "";
			this.Banner.Title = "Installing software";
			// 
			// RetryOperations
			// 
			resources.ApplyResources (this.RetryOperations, "RetryOperations");
			this.RetryOperations.Name = "RetryOperations";
			this.RetryOperations.UseVisualStyleBackColor = true;
			this.RetryOperations.Click += new System.EventHandler (this.RetryOperations_Click);
			// 
			// flowLayoutPanel1
			// 
			resources.ApplyResources (this.flowLayoutPanel1, "flowLayoutPanel1");
			this.flowLayoutPanel1.Controls.Add (this.ProgressPanel);
			this.flowLayoutPanel1.Controls.Add (this.ProgressBarsPanel);
			this.flowLayoutPanel1.Name = "flowLayoutPanel1";
			// 
			// ProgressPanel
			// 
			resources.ApplyResources (this.ProgressPanel, "ProgressPanel");
			this.ProgressPanel.Name = "ProgressPanel";
			// 
			// ProgressBarsPanel
			// 
			resources.ApplyResources (this.ProgressBarsPanel, "ProgressBarsPanel");
			this.ProgressBarsPanel.Controls.Add (this.StatusMessageLine1);
			this.ProgressBarsPanel.Controls.Add (this.StatusMessageLine2);
			this.ProgressBarsPanel.Name = "ProgressBarsPanel";
			// 
			// StatusMessageLine1
			// 
			resources.ApplyResources (this.StatusMessageLine1, "StatusMessageLine1");
			this.StatusMessageLine1.Name = "StatusMessageLine1";
			this.StatusMessageLine1.UseMnemonic = false;
			// 
			// StatusMessageLine2
			// 
			resources.ApplyResources (this.StatusMessageLine2, "StatusMessageLine2");
			this.StatusMessageLine2.Name = "StatusMessageLine2";
			this.StatusMessageLine2.UseMnemonic = false;
			// 
			// DownloadStatus
			// 
			resources.ApplyResources (this.DownloadStatus, "DownloadStatus");
			this.DownloadStatus.Name = "DownloadStatus";
			// 
			// DownloadProgress
			// 
			resources.ApplyResources (this.DownloadProgress, "DownloadProgress");
			this.DownloadProgress.Name = "DownloadProgress";
			// 
			// SubtitleLabel
			// 
			resources.ApplyResources (this.SubtitleLabel, "SubtitleLabel");
			this.SubtitleLabel.Name = "SubtitleLabel";
			this.SubtitleLabel.TabStop = true;
			this.SubtitleLabel.UseCompatibleTextRendering = true;
			this.SubtitleLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler (this.SubtitleLabel_LinkClicked);
			// 
			// ProgressPage
			// 
			resources.ApplyResources (this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add (this.SubtitleLabel);
			this.Controls.Add (this.DownloadStatus);
			this.Controls.Add (this.flowLayoutPanel1);
			this.Controls.Add (this.DownloadProgress);
			this.Controls.Add (this.RetryOperations);
			this.Name = "ProgressPage";
			this.SetActive += new System.ComponentModel.CancelEventHandler (this.ProgressPage_SetActive);
			this.WizardNext += new Wizard.UI.WizardPageEventHandler (this.ProgressPage_WizardNext);
			this.Controls.SetChildIndex (this.RetryOperations, 0);
			this.Controls.SetChildIndex (this.DownloadProgress, 0);
			this.Controls.SetChildIndex (this.flowLayoutPanel1, 0);
			this.Controls.SetChildIndex (this.DownloadStatus, 0);
			this.Controls.SetChildIndex (this.Banner, 0);
			this.Controls.SetChildIndex (this.SubtitleLabel, 0);
			this.flowLayoutPanel1.ResumeLayout (false);
			this.flowLayoutPanel1.PerformLayout ();
			this.ResumeLayout (false);
			this.PerformLayout ();
		}

		System.Windows.Forms.Button RetryOperations;
		System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
		System.Windows.Forms.FlowLayoutPanel ProgressPanel;
		System.Windows.Forms.FlowLayoutPanel ProgressBarsPanel;
		System.Windows.Forms.Label StatusMessageLine1;
		System.Windows.Forms.Label StatusMessageLine2;
		System.Windows.Forms.Label DownloadStatus;
		System.Windows.Forms.ProgressBar DownloadProgress;
		System.Windows.Forms.LinkLabel SubtitleLabel;
	}
}
