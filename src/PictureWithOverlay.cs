/*
 * Draws a bitmap at the top-left and, when a status is set, one of the step overlays from
 * Utilities in its lower-right corner. The control resizes to each new picture and keeps at most
 * one overlay at a time. Each setter stores a field and invalidates, leaving the drawing to
 * OnPaint. Each setter also has an Invoke variant that marshals the call onto the control's UI
 * thread through a delegate cached in the constructor, so worker threads can update it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Xamarin.Web.Installer;

namespace WindowsInstaller
{
	/// <summary>
	/// Display a picture and (optionally) draw a small overlay on it
	/// </summary>
	public class PictureWithOverlay : UserControl
	{
		/// <summary>
		/// Built once in the constructor and reused by every Invoke call.
		/// </summary>
		Action hideOverlay;
		Action setDownloadingOverlay;
		Action setFinishedOverlay;
		Action setErrorOverlay;
		Action setInstallingOverlay;
		Action<Bitmap, string> setMainPicture;

		/// <summary>
		/// Null means no overlay, so OnPaint draws nothing over the picture.
		/// </summary>
		Bitmap currentOverlay;
		Bitmap currentPicture;

		IContainer components;
		ToolTip MyToolTip;

		public PictureWithOverlay ()
		{
			InitializeComponent ();

			hideOverlay = new Action (HideOverlay);
			setDownloadingOverlay = new Action (SetDownloading);
			setFinishedOverlay = new Action (SetFinished);
			setErrorOverlay = new Action (SetError);
			setInstallingOverlay = new Action (SetInstalling);
			setMainPicture = new Action<Bitmap, string> (SetMainPicture);
		}

		public void SetMainPicture (IImageResource image, string toolTipText = null)
		{
			// A null resource is ignored and leaves the current picture in place.
			if (image == null)
				return;

			SetMainPicture (image.GetNativeImage<Bitmap> (), toolTipText);
		}

		public void SetMainPicture (Bitmap image, string toolTipText = null)
		{
			// A null bitmap clears the picture without resizing or repainting.
			if (image == null) {
				currentPicture = null;
				return;
			}

			// Missing or whitespace-only tooltip text becomes null, which removes the tooltip.
			string tti = (toolTipText ?? String.Empty).Trim ();
			currentPicture = image;

			// Tool tip picture is a drop shadow bitmap which is 5 pixels wider than the icon itself (and
			// the drop shadow is drawn to the right and 4 pixels below the icon)
			this.Width = currentPicture.Width + 5;
			// A 48 by 48 picture makes the control 53 by 48.
			this.Height = currentPicture.Height;
			MyToolTip.SetToolTip (this, String.IsNullOrEmpty (tti) ? null : tti);

			this.Invalidate ();
		}

		public void InvokeSetMainPicture (Bitmap image, string toolTipText = null)
		{
			// Invoke blocks until the UI thread has run the delegate.
			if (this.InvokeRequired) {
				this.Invoke (this.setMainPicture, new object [] { image, toolTipText });
				return;
			}

			this.setMainPicture (image, toolTipText);
		}

		public void HideOverlay ()
		{
			currentOverlay = null;
			this.Invalidate ();
		}

		public void InvokeHideOverlay ()
		{
			if (this.InvokeRequired) {
				this.Invoke (this.hideOverlay);
				return;
			}

			this.hideOverlay ();
		}

		public void SetDownloading ()
		{
			currentOverlay = Utilities.StepDownladingOverlay;
			this.Invalidate ();
		}

		public void InvokeSetDownloading ()
		{
			if (this.InvokeRequired) {
				this.Invoke (this.setDownloadingOverlay);
				return;
			}

			this.setDownloadingOverlay ();
		}

		public void SetFinished ()
		{
			currentOverlay = Utilities.StepFinishedOverlay;
			this.Invalidate ();
		}

		public void InvokeSetFinished ()
		{
			if (this.InvokeRequired) {
				this.Invoke (this.setFinishedOverlay);
				return;
			}

			this.setFinishedOverlay ();
		}

		public void SetError ()
		{
			currentOverlay = Utilities.StepErrorOverlay;
			this.Invalidate ();
		}

		public void InvokeSetError ()
		{
			if (this.InvokeRequired) {
				this.Invoke (this.setErrorOverlay);
				return;
			}

			this.setErrorOverlay ();
		}

		public void SetInstalling ()
		{
			currentOverlay = Utilities.StepInstallingOverlay;
			this.Invalidate ();
		}

		public void InvokeSetInstalling ()
		{
			if (this.InvokeRequired) {
				this.Invoke (this.setInstallingOverlay);
				return;
			}

			this.setInstallingOverlay ();
		}

		protected override void OnPaint (PaintEventArgs e)
		{
			// With no picture the base painting runs and no overlay is drawn, even if one is set.
			if (currentPicture == null) {
				base.OnPaint (e);
				return;
			}

			e.Graphics.DrawImage (currentPicture, new Point (0, 0));
			if (currentOverlay == null)
				return;

			// Overlay must be drawn within the SHADOW bitmap portion, not within the icon alone
			int overlayTop = (this.ClientRectangle.Bottom - (currentOverlay.Height)) - 3;
			int overlayLeft = (this.ClientRectangle.Right - currentOverlay.Width) - 3;

			e.Graphics.DrawImage (currentOverlay, new Point (overlayLeft, overlayTop));
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		void InitializeComponent ()
		{
			this.components = new Container ();
			// The tooltip is owned by components, so Dispose releases it.
			this.MyToolTip = new ToolTip (this.components);
			this.SuspendLayout ();
			// 
			// PictureWithOverlay
			// 
			this.AutoScaleDimensions = new SizeF (6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.BackColor = Color.Transparent;
			this.Name = "PictureWithOverlay";
			this.Size = new Size (101, 112);
			this.ResumeLayout (false);
		}
	}
}
