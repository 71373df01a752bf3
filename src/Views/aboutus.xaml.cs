/*
 * About window that fills in the tool name, the home link and the contact details, and opens
 * clicked links with the system's default handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using IxsaTra.ToolDetails;

namespace IxsaTra.Views
{
	public partial class aboutus : Window
	{
		public aboutus()
		{
			InitializeComponent();
			Title = CToolDetails.ToolTitle;
			ToolName.Text = CToolDetails.ToolName + " v1.0.0.1";
			var homeUri = new Uri(CToolDetails.HomeLink.ToString());
			homeHyperlink.NavigateUri = homeUri;
			tbHome.Text = "www." + homeUri.Host.Replace("www.", "");
			saleslink.Text = CToolDetails.SalesLink;
			supportlink.Text = CToolDetails.SupportLink;
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// UseShellExecute makes the shell open the URL in the default browser instead of
			// treating it as an executable.
			Process.Start(new ProcessStartInfo
			{
				FileName = e.Uri.AbsoluteUri,
				UseShellExecute = true
			});
			// Marks navigation as done so the hyperlink does not also try to navigate itself.
			e.Handled = true;
		}

		private void Ok_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
