/*
 * A user control that paints a main bitmap at its top-left corner and, optionally, a small status
 * overlay bitmap (downloading, installing, finished or error) near its bottom-right corner. Each
 * Set method stores a bitmap in a field and calls Invalidate, and OnPaint draws from those two
 * fields. The matching Invoke methods let other threads change the state. They marshal the call
 * onto the control's UI thread when InvokeRequired is true, and call directly otherwise.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WindowsInstaller {
	public class PictureWithOverlay : UserControl {
		/// <summary>
		/// Cached delegates to the matching methods, assigned in the constructor, so the Invoke
		/// wrappers can hand a Delegate to Control.Invoke.
		/// </summary>
		Action hideOverlay;
		Action setDownloadingOverlay;
		Action setFinishedOverlay;
		Action setErrorOverlay;
		Action setInstallingOverlay;
		Action<Bitmap,string> setMainPicture;

		/// <summary>
		/// State read by OnPaint: a null overlay means no badge is drawn, and a null picture falls
		/// back to the base painting.
		/// </summary>
		Bitmap currentOverlay;
		Bitmap currentPicture;

		IContainer components;
		ToolTip MyToolTip;

		public PictureWithOverlay ()
		{
			InitializeComponent ();
			
			hideOverlay = HideOverlay;
			setDownloadingOverlay = SetDownloading;
			setFinishedOverlay = SetFinished;
			setErrorOverlay = SetError;
			setInstallingOverlay = SetInstalling;
			setMainPicture = SetMainPicture;
		}

		public void SetMainPicture (Xamarin.Web.Installer.IImageResource image, string toolTipText = null)
		{
			if (image == null)
				return;

			SetMainPicture (Xamarin.Web.Installer.MiscExtensions.GetNativeImage<Bitmap> (image), toolTipText);
		}

		public void SetMainPicture (Bitmap image, string toolTipText = null)
		{
			// A null image clears the picture but leaves the control's size and tooltip as they
			// were.
			if (image == null) {
				currentPicture = null;
				return;
			}
			
			// A whitespace-only or null tooltip trims to empty and becomes null below, which
			// removes the tooltip.
			string toolTip = (toolTipText ?? string.Empty).Trim ();
			
			currentPicture = image;
			// The control takes the picture's size plus 5 pixels of width, so a 96x96 picture
			// gives a 101x96 control.
			this.Width = currentPicture.Width + 5;
			this.Height = currentPicture.Height;
			MyToolTip.SetToolTip (this, string.IsNullOrEmpty (toolTip)? null : toolTip);
			Invalidate ();
		}

		public void InvokeSetMainPicture (Bitmap image, string toolTipText = null)
		{
			// Control.Invoke is synchronous, so a background caller blocks until the UI thread has
			// run the update.
			if (InvokeRequired)
				Invoke (setMainPicture, image, toolTipText);
			else
				setMainPicture.Invoke (image, toolTipText);
		}

		public void HideOverlay ()
		{
			currentOverlay = null;
			Invalidate ();
		}

		public void InvokeHideOverlay ()
		{
			if (InvokeRequired)
				Invoke (hideOverlay);
			else
				hideOverlay.Invoke ();
		}

		public void SetDownloading ()
		{
			currentOverlay = Xamarin.Web.Installer.Utilities.StepDownladingOverlay;
			Invalidate ();
		}

		public void InvokeSetDownloading ()
		{
			if (InvokeRequired)
				Invoke (setDownloadingOverlay);
			else
				setDownloadingOverlay.Invoke ();
		}

		public void SetFinished ()
		{
			currentOverlay = Xamarin.Web.Installer.Utilities.StepFinishedOverlay;
			Invalidate ();
		}

		public void InvokeSetFinished ()
		{
			if (InvokeRequired)
				Invoke (setFinishedOverlay);
			else
				setFinishedOverlay.Invoke ();
		}

		public void SetError ()
		{
			currentOverlay = Xamarin.Web.Installer.Utilities.StepErrorOverlay;
			Invalidate ();
		}

		public void InvokeSetError ()
		{
			if (InvokeRequired)
				Invoke (setErrorOverlay);
			else
				setErrorOverlay.Invoke ();
		}

		public void SetInstalling ()
		{
			currentOverlay = Xamarin.Web.Installer.Utilities.StepInstallingOverlay;
			Invalidate ();
		}

		public void InvokeSetInstalling ()
		{
			if (InvokeRequired)
				Invoke (setInstallingOverlay);
			else
				setInstallingOverlay.Invoke ();
		}

		protected override void OnPaint (PaintEventArgs e)
		{
			if (currentPicture == null) {
				base.OnPaint (e);
				return;
			}
			
			e.Graphics.DrawImage (currentPicture, new Point (0, 0));

			if (currentOverlay == null)
				return;

			// The badge sits 3 pixels in from the bottom-right corner: in a 101x96 client area, a
			// 24x24 overlay gives top 96-24-3=69 and left 101-24-3=74.
			int overlayTop = ClientRectangle.Bottom - currentOverlay.Height - 3;
			int overlayLeft = ClientRectangle.Right -  currentOverlay.Width - 3;

			e.Graphics.DrawImage (currentOverlay, new Point (overlayLeft, overlayTop));
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && components != null)
				components.Dispose ();
			base.Dispose (disposing);
		}

		void InitializeComponent ()
		{
			components = new Container ();
			// The tooltip is owned by the components container, so Dispose releases it along with
			// the container.
			MyToolTip = new ToolTip (components);
			SuspendLayout ();
			AutoScaleDimensions = new SizeF (6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			// The background is transparent and the size is 101x112 until SetMainPicture resizes
			// the control to its bitmap.
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			BackColor = Color.Transparent;
			Name = "PictureWithOverlay";
			Size = new Size (101, 112);
			ResumeLayout (false);
		}
	}
}
