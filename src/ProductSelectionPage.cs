/*
 * Rebuilds the product panel from the installation state's software items each time the page
 * becomes active, with one row per selectable item and an indented row beneath it for each
 * non-null selection option. Clicking a row updates the item's or option's selection flag, carries
 * a parent's state down to its option rows, and shows a warning when the item reports its options
 * invalid. Going forward refreshes the installation state and picks the next page by whether user
 * interaction is needed.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Wizard.UI;

using Xamarin.Web.Installer;

using Installer = Xamarin.Web.Installer.Installer;

namespace WindowsInstaller {
	public partial class ProductSelectionPage : InstallerInternalWizardPage {
		/// <summary>
		/// Count of rows currently shown as selected; reset to zero on each activation and moved by
		/// one on each click.
		/// </summary>
		private int selectedProducts;

		public ProductSelectionPage ()
		{
			InitializeComponent ();
		}

		private void ProductSelectionPage_SetActive (object sender, CancelEventArgs e)
		{
			InstallationState installationState = InstallationState.Instance;
			SetWizardButtons (WizardButtons.Next);

			selectedProducts = 0;
			int top = 0;
			// Disposing the old rows first keeps them from piling up when the page is shown again,
			// and top restarts at 0 so rows stack from the panel's top edge.
			while (ProductsPanel.Controls.Count > 0)
				ProductsPanel.Controls [0].Dispose ();
			foreach (var kvp in installationState.SoftwareItems) {
				Installer.ISoftwareItem si = kvp.Value;
				if (si == null || !si.IsSelectable)
					continue;

				bool active = si.NeedsInstall;
				string title;
				if (active)
					title = si.Name;
				else
					title = $"{si.Name} (version {si.InstalledVersion.RenderForUser ()} already installed)";

				// Every listed item starts marked for installation, so an already installed item
				// gets a row that is disabled but still selected.
				si.SelectedForInstallation = true;
				var myItem = CreateSelectableProduct (active, active, true, title, si, ref top);
				if (si.SelectionOptions != null && si.SelectionOptions.Count > 0) {
					foreach (UpdateSelectionOption uso in si.SelectionOptions) {
						if (uso == null)
							continue;

						// An option row is enabled and toggleable only while the option is not
						// installed, and it starts from the option's own Selected value.
						SelectableProduct subItem = CreateSelectableProduct (!uso.AlreadyInstalled, uso.Selected, !uso.AlreadyInstalled, uso.Name, si, ref top, uso);
						myItem.SubProducts.Add (subItem);
					}
				}
			}
		}

		SelectableProduct CreateSelectableProduct (bool active, bool selected, bool allowEnableToggle, string title, Installer.ISoftwareItem si, ref int top, UpdateSelectionOption uso = null)
		{
			Image icon;
			if (uso == null)
				icon = si.ProductIcon.GetNativeImage<Bitmap> ("missingimage_product");
			else
				icon = uso.ProductIcon.GetNativeImage<Bitmap> ("missingimage_product");

			if (uso != null) {
				active = !uso.AlreadyInstalled;

				if (uso.AlreadyInstalled)
					title += " (already installed)";
			}
			var item = new SelectableProduct {
				Enabled = active,
				IsSelected = selected,
				Text = title,
				SoftwareItem = si,
				AutoSize = true,
				Top = top,
				SelectionOption = uso,
				Icon = icon,
				KeepEnabledAndSelectedState = !allowEnableToggle,
			};
			ProductsPanel.Controls.Add (item);
			// Rows stack vertically: a row at Top 0 that is 20 pixels high moves top to 20 for the
			// next row.
			top = item.Bottom;

			if (uso != null)
				item.Left += 30;

			item.Clicked += Product_CheckedChanged;
			if (selected)
				selectedProducts++;

			return item;
		}

		void Product_CheckedChanged (object sender, System.EventArgs e)
		{
			var product = sender as SelectableProduct;
			if (product == null)
				return;

			bool selected = product.IsSelected;
			// Each click is taken to flip the row's state, so the count moves by exactly one.
			selectedProducts += selected ? 1 : -1;

			// Product is either an update or an update selection option
			Installer.ISoftwareItem si = product.SoftwareItem;
			if (si == null)
				return;

			if (product.SelectionOption != null)
				product.SelectionOption.Selected = selected;
			else {
				si.SelectedForInstallation = selected;
				if (!product.HasSubProducts)
					return;

				// Sub-rows follow the item's row, and each option's Selected flag follows its row, so
				// the options shown checked are the ones installed.
				foreach (SelectableProduct subProduct in product.SubProducts) {
					if (subProduct == null)
						continue;
					subProduct.Enabled = selected;
					subProduct.IsSelected = selected;
					subProduct.SelectionOption.Selected = subProduct.IsSelected;
				}
			}

			// The item is told its options changed before validity is checked, so the check sees
			// the new selection; a valid result returns without a message.
			si.SelectionOptionsChanged ();
			if (si.AreSelectionOptionsValid (out string notValidReason))
				return;

			MessageBox.Show (notValidReason, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		private void ProductSelectionPage_WizardNext (object sender, WizardPageEventArgs e)
		{
			Utilities.UpdateSoftwareItemsInstallationState ();

			if (InstallationState.Instance.UserInteractionNeeded)
				e.NewPage = "InteractionsPage";
			else
				e.NewPage = "InstallInfoPage";
		}
	}
}
