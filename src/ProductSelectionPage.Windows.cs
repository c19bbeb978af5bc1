/*
 * A wizard page that rebuilds a vertical list of checkable product rows from the installation
 * state each time it becomes active. Each selection option of a software item gets an indented
 * child row under that item. Clicking a row writes its check state back into the item or option
 * and cascades a parent's state to its children. The item then revalidates its options and shows a
 * warning if they are invalid. Moving Next refreshes the installation state and routes to the
 * interactions page or the install info page.
 */
using System;
using Xamarin.Web.Installer;
using MonoDevelop.Core.Web;
using System.Windows.Forms;
using System.Drawing;
using Wizard.UI;
using Xamarin.Web.Installer.Installer;
using System.ComponentModel;

namespace WindowsInstaller {
	public class ProductSelectionPage : InstallerInternalWizardPage {
		
		/// <summary>
		/// Running count of checked rows. It is reset to 0 on each rebuild, incremented for each
		/// row created selected, and moved by ±1 on every click.
		/// </summary>
		int selectedProducts;

		IContainer components;
		Panel ProductsPanel;

		public ProductSelectionPage ()
		{
			InitializeComponent ();
		}

		void ProductSelectionPage_SetActive (object sender, CancelEventArgs e)
		{
			InstallationState installationState = InstallationState.Instance;
			SetWizardButtons (WizardButtons.Next);

			selectedProducts = 0;
			int productTop = 0;
			Control.ControlCollection toplevelProducts = ProductsPanel.Controls;
			// Old rows are removed first so that re-entering the page does not stack duplicates.
			toplevelProducts.Clear ();
			
			foreach (var kvp in installationState.SoftwareItems) {
				var si = kvp.Value;
				if (si == null || !si.IsSelectable)
					continue;

				bool needsInstall = si.NeedsInstall;
				string productTitle;
				if (needsInstall)
					productTitle = si.Name;
				else
					productTitle = String.Format ("{0} (version {1} already installed)", si.Name, si.InstalledVersion.RenderForUser ());
				
				// Every listed item starts marked for installation. An already-installed item's
				// row is created disabled and unchecked, because needsInstall is passed as both
				// active and selected.
				si.SelectedForInstallation = true;
				var product = CreateSelectableProduct (needsInstall, needsInstall, true, productTitle, si, ref productTop);

				if (si.SelectionOptions != null && si.SelectionOptions.Count > 0) {
					foreach (var subsel in si.SelectionOptions) {
						if (subsel == null)
							continue;

						// An already-installed option gets a disabled row with a fixed state; any
						// other option starts from its own Selected flag.
						var subproduct = CreateSelectableProduct (!subsel.AlreadyInstalled, subsel.Selected, !subsel.AlreadyInstalled, subsel.Name, si, ref productTop, subsel);
						product.SubProducts.Add (subproduct);
					}
				}
			}
		}

		/// <summary>
		/// Adds one row to the panel at offset top and advances top to the row's bottom, so rows
		/// stack. A row at 0 with height 40 moves top to 40.
		/// </summary>
		SelectableProduct CreateSelectableProduct (bool active, bool selected, bool allowEnableToggle, string title, ISoftwareItem si, ref int top, UpdateSelectionOption uso = null)
		{
			Image icon;
			
			if (uso == null)
				icon = Xamarin.Web.Installer.MiscExtensions.GetNativeImage<Bitmap> (si.ProductIcon, "missingimage_product");
			else
				icon = Xamarin.Web.Installer.MiscExtensions.GetNativeImage<Bitmap> (uso.ProductIcon, "missingimage_product");

			// For option rows, the active argument is overridden by the option's install state.
			if (uso != null) {
				active = !uso.AlreadyInstalled;
				if (uso.AlreadyInstalled)
					title += " (already installed)";
			}
			
			var ret = new SelectableProduct {
				Enabled = active,
				IsSelected = selected,
				Text = title,
				SoftwareItem = si,
				AutoSize = true,
				Top = top,
				SelectionOption = uso,
				Icon = icon,
				KeepEnabledAndSelectedState = !allowEnableToggle
			};
			ProductsPanel.Controls.Add (ret);
			top = ret.Bottom;

			// Option rows are indented 30 pixels under their parent.
			if (uso != null)
				ret.Left += 30;

			ret.Clicked += Product_CheckedChanged;
			if (selected) selectedProducts++;

			return ret;
		}

		void Product_CheckedChanged (object sender, EventArgs e)
		{
			SelectableProduct product = sender as SelectableProduct;
			if (product == null)
				return;

			bool active = product.IsSelected;
			// The count assumes IsSelected already holds the new state when Clicked fires.
			selectedProducts += active? 1 : -1;
			ISoftwareItem si = product.SoftwareItem;
			if (si == null)
				return;
			
			// An option row updates only its option. An item row updates the item and, if it has
			// children, cascades to them.
			if (product.SelectionOption != null)
				product.SelectionOption.Selected = active;
			else {
				si.SelectedForInstallation = active;
				// A parent without sub-options returns here, before the change notification and
				// validation below.
				if (!product.HasSubProducts)
					return;
				
				// Toggling a parent enables and checks, or disables and clears, all its
				// sub-options together, and each option's Selected flag follows its row.
				foreach (var subproduct in product.SubProducts) {
					if (subproduct == null)
						continue;
					subproduct.Enabled = active;
					subproduct.IsSelected = active;
					subproduct.SelectionOption.Selected = subproduct.IsSelected;
				}
			}
			
			// The item is notified before validation. An invalid combination only shows a warning
			// and the selection is not reverted.
			si.SelectionOptionsChanged ();
			string msg;
			if (!si.AreSelectionOptionsValid (out msg))
				MessageBox.Show (msg, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		void ProductSelectionPage_WizardNext (object sender, WizardPageEventArgs e)
		{
			// Installation state is refreshed before UserInteractionNeeded is read, because that
			// flag chooses the next page.
			Utilities.UpdateSoftwareItemsInstallationState ();
			if (InstallationState.Instance.UserInteractionNeeded)
				e.NewPage = "InteractionsPage";
			else
				e.NewPage = "InstallInfoPage";
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && components != null)
				components.Dispose ();
			base.Dispose (disposing);
		}

		void InitializeComponent ()
		{
			ProductsPanel = new Panel ();
			SuspendLayout ();
			Banner.Size = new Size (517, 72);
			Banner.Subtitle = "Please select products to install below";
			Banner.Title = "Product selection";
			ProductsPanel.Location = new Point (22, 78);
			ProductsPanel.Name = "ProductsPanel";
			ProductsPanel.Size = new Size (492, 290);
			ProductsPanel.TabIndex = 3;
			Controls.Add (ProductsPanel);
			Name = "ProductSelectionPage";
			Size = new Size (517, 422);
			SetActive += ProductSelectionPage_SetActive;
			WizardNext += ProductSelectionPage_WizardNext;
			Controls.SetChildIndex (Banner, 0);
			Controls.SetChildIndex (ProductsPanel, 0);
			ResumeLayout (false);
			PerformLayout ();
		}
	}
}
