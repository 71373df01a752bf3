/*
 * License window that activates either online with a typed key or offline from a selected license
 * file, using a LicenseController for the tool. It can also generate a request file for a custom
 * license. The two radio-button handlers switch which inputs are editable. The key box is editable
 * only in online mode, and the path box is always read-only, so a path arrives through the Browse
 * button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LicenseApi;
using IxsaTra.ToolDetails;

namespace IxsaTra.Views
{
    public partial class license
    {
        /// <summary>
        /// Set to true only after an activation call reports success.
        /// </summary>
        private bool m_isLicActivated;

        public license()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				bool result = false;
				string outMessage = string.Empty;
				// A new controller is built on each click from the tool's id and name.
				var licController = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

				// The online radio button decides the mode; in any other state the file path is
				// used.
				if (radiobuttonOnline.IsChecked == true)
				{
					// Trimmed so stray spaces around a pasted key are neither sent nor counted as
					// input.
					var licenceKey = tbLicenseKey.Text.Trim();
					if (string.IsNullOrWhiteSpace(licenceKey))
					{
						MessageBox.Show("Please enter a license key.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
						return;
					}

					result = licController.ActivateLicenseByKey(licenceKey, CToolDetails.ModuleId, out outMessage);
				}
				else
				{
					var path = LicenseFilePathTextBox.Text.Trim();
					// The path must point to an existing file before activation is attempted.
					if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
					{
						MessageBox.Show("Please select a valid license file.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
						return;
					}

					result = licController.ActivateLicense(path, out outMessage);
				}

				if (!result)
				{
					// Shows the controller's message when it gave one, otherwise a generic failure
					// text. The window stays open for another try.
					MessageBox.Show(string.IsNullOrWhiteSpace(outMessage) ? "License activation failed." : outMessage,
						CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}

				MessageBox.Show("License activated successfully.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
				m_isLicActivated = true;
			}
			catch (Exception ex)
			{
				// Exceptions from either activation call are shown to the user instead of closing
				// the window.
				MessageBox.Show(ex.Message, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

        private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*",
                Title = "Select License File"
            };

            if (dlg.ShowDialog() == true)
            {
                // Browsing is the only way to set the path, since the offline handler keeps that
                // box read-only.
                LicenseFilePathTextBox.Text = dlg.FileName;
            }
        }

        private void GenerateFile_Click(object sender, RoutedEventArgs e)
        {
            try
			{
				var licController = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
				var request = new SubscriptionRequestModel
				{
					ModuleIndex = CToolDetails.ModuleId,
					ModelName = CToolDetails.ModuleName,
					pricingType = PricingType.general
				};

				List<SubscriptionRequestModel> requestList = new List<SubscriptionRequestModel>();
				requestList.Add(request);
				// Builds a request holding a single general-pricing entry for this module, then
				// tells the user to send the returned file name to support.
				string reqFilename = licController.GenerateCustomLicenceRequest(requestList);
				MessageBox.Show(@"Please share this file with our support team: Support@solrevo.example " + reqFilename, CToolDetails.ToolTitle,
				                MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception)
			{
			}
		}

        private void radiobuttonOffline_Checked(object sender, RoutedEventArgs e)
        {
            // In offline mode the key box is locked and Browse is enabled. The null checks let the
            // handler run before the named controls are assigned.
            if (radiobuttonOffline.IsChecked == true)
            {
                if (tbLicenseKey != null)
                    tbLicenseKey.IsReadOnly = true;
                if (LicenseFilePathTextBox != null)
                    LicenseFilePathTextBox.IsReadOnly = true;
                if (btnBrowseLicenseFile != null)
                    btnBrowseLicenseFile.IsEnabled = true;
            }
        }

        private void radiobuttonOnline_Checked(object sender, RoutedEventArgs e)
        {
            // Online mode unlocks the key box and disables Browse. The path box stays read-only in
            // both modes.
            if (radiobuttonOnline.IsChecked == true)
            {
                if (tbLicenseKey != null)
                    tbLicenseKey.IsReadOnly = false;
                if (LicenseFilePathTextBox != null)
                    LicenseFilePathTextBox.IsReadOnly = true;
                if (btnBrowseLicenseFile != null)
                    btnBrowseLicenseFile.IsEnabled = false;
            }
        }
    }
}
