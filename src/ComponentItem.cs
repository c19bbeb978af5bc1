/*
 * Lays out one component row in a fixed 596 by 40 pixel control and fills it in the constructor.
 * The label reads "name version". The requirement icon is loaded once through GetNativeImage. The
 * title and subtitle are kept in fields until the link is clicked, and only then is the extra-info
 * dialog built from them. The constructor must call InitializeComponent first, because every
 * control it writes to is created there.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Xamarin.Web.Installer;

namespace WindowsInstaller
{
	/// <summary>
	/// One component row: state icon, requirement icon, name and version, and, for components
	/// that carry extra info, its image and a link that opens ComponentExtraInfo.
	/// </summary>
	public class ComponentItem : UserControl
	{
		/// <summary>
		/// These hold the title and subtitle for the link's click handler. A null title also means
		/// the link stays hidden, so that handler runs only for rows that have a title.
		/// </summary>
		string infoTitle;
		string infoSubtitle;

		public ComponentItem (string name, string version, IImageResource requirementIcon, string title, string subtitle, string imageFile)
		{
			InitializeComponent ();

			// Example: name "Core" and version "2.1" give "Core 2.1". A null version is written as
			// empty text, which leaves "Core " with a trailing space.
			NameLabel.Text = String.Format ("{0} {1}", name, version);
			RequirementIcon.Image = requirementIcon.GetNativeImage<Bitmap> ();
			infoTitle = title;
			infoSubtitle = subtitle;
			// Only components with extra info get the link and its image.
			InfoLink.Visible = title != null;
			// With a null title the hidden link gets empty text rather than null.
			InfoLink.Text = title ?? String.Empty;
			// The image depends only on imageFile, not on the title. A null or empty path leaves
			// InfoImage blank; otherwise the PictureBox loads the picture from that location.
			if (!String.IsNullOrEmpty (imageFile))
				InfoImage.ImageLocation = imageFile;
		}

		/// <summary>
		/// The dialog is owned by the form that holds this row. The using block disposes it after
		/// it closes, because a form shown with ShowDialog is not disposed when it closes.
		/// </summary>
		void InfoLink_LinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
		{
			using (var info = new ComponentExtraInfo (infoTitle, infoSubtitle))
				info.ShowDialog (FindForm ());
		}

		#region Component Designer generated code

		/// <summary>
		/// Public, unlike the other controls, and never given an image in this class, so code
		/// outside sets it.
		/// </summary>
		public PictureBox Icon;
		PictureBox RequirementIcon;
		Label NameLabel;
		LinkLabel InfoLink;
		PictureBox InfoImage;

		/// <summary>
		/// Places each control at a fixed pixel position: icons at x 4 and 26, the name at 64, the
		/// link at 340 and the image at 560. Layout is suspended while the controls are added, so
		/// it runs once at the end.
		/// </summary>
		void InitializeComponent ()
		{
			this.Icon = new System.Windows.Forms.PictureBox();
			this.RequirementIcon = new System.Windows.Forms.PictureBox();
			this.NameLabel = new System.Windows.Forms.Label();
			this.InfoLink = new System.Windows.Forms.LinkLabel();
			this.InfoImage = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// Icon
			// 
			this.Icon.Location = new System.Drawing.Point(4, 12);
			this.Icon.Name = "Icon";
			this.Icon.Size = new System.Drawing.Size(16, 16);
			// 
			// RequirementIcon
			// 
			this.RequirementIcon.Location = new System.Drawing.Point(26, 4);
			this.RequirementIcon.Name = "RequirementIcon";
			this.RequirementIcon.Size = new System.Drawing.Size(32, 32);
			this.RequirementIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			// 
			// NameLabel
			// 
			this.NameLabel.AutoSize = true;
			this.NameLabel.Location = new System.Drawing.Point(64, 12);
			this.NameLabel.Name = "NameLabel";
			// 
			// InfoLink
			// 
			this.InfoLink.AutoSize = true;
			this.InfoLink.Location = new System.Drawing.Point(340, 12);
			this.InfoLink.Name = "InfoLink";
			this.InfoLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.InfoLink_LinkClicked);
			// 
			// InfoImage
			// 
			this.InfoImage.Location = new System.Drawing.Point(560, 4);
			this.InfoImage.Name = "InfoImage";
			this.InfoImage.Size = new System.Drawing.Size(32, 32);
			this.InfoImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			// 
			// ComponentItem
			// 
			this.Controls.Add(this.Icon);
			this.Controls.Add(this.RequirementIcon);
			this.Controls.Add(this.NameLabel);
			this.Controls.Add(this.InfoLink);
			this.Controls.Add(this.InfoImage);
			this.Name = "ComponentItem";
			this.Size = new System.Drawing.Size(596, 40);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
