/*
 * A fixed-size dialog, centered on screen, that shows a message and an optional read-only,
 * scrollable detail box. Its single button closes it with DialogResult.OK whether it reads Close
 * or Continue, so the result does not tell the two apart; what Continue leads to is left to the
 * caller.
 */
using System;
using System.Windows.Forms;

namespace WindowsInstaller
{
	/// <summary>
	/// Shows an error that happens before the wizard exists: title, message and, when given, the
	/// detail text. canContinue names the button Continue rather than Close.
	/// </summary>
	public class ErrorDialog : Form
	{
		public ErrorDialog (string title, string message, string detail, bool canContinue = false)
		{
			InitializeComponent ();

			Text = title;
			MessageLabel.Text = message;
			// A null detail becomes empty text, and an empty detail hides the box. The button
			// keeps its fixed place below where the box would be.
			DetailText.Text = detail ?? String.Empty;
			DetailText.Visible = !String.IsNullOrEmpty (detail);
			// The ampersand marks the access key, so Alt+C presses the button under either label.
			CloseButton.Text = canContinue ? "&Continue" : "&Close";
		}

		#region Windows Form Designer generated code

		Label MessageLabel;
		TextBox DetailText;
		Button CloseButton;

		void InitializeComponent ()
		{
			this.MessageLabel = new System.Windows.Forms.Label();
			this.DetailText = new System.Windows.Forms.TextBox();
			this.CloseButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// MessageLabel
			// 
			this.MessageLabel.Location = new System.Drawing.Point(12, 12);
			this.MessageLabel.Name = "MessageLabel";
			this.MessageLabel.Size = new System.Drawing.Size(476, 40);
			// 
			// DetailText
			// 
			this.DetailText.Location = new System.Drawing.Point(12, 56);
			this.DetailText.Multiline = true;
			this.DetailText.Name = "DetailText";
			this.DetailText.ReadOnly = true;
			this.DetailText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.DetailText.Size = new System.Drawing.Size(476, 200);
			// 
			// CloseButton
			// 
			this.CloseButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.CloseButton.Location = new System.Drawing.Point(413, 266);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(75, 23);
			// 
			// ErrorDialog
			// 
			this.AcceptButton = this.CloseButton;
			this.ClientSize = new System.Drawing.Size(500, 300);
			this.Controls.Add(this.MessageLabel);
			this.Controls.Add(this.DetailText);
			this.Controls.Add(this.CloseButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ErrorDialog";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}

		#endregion
	}
}
