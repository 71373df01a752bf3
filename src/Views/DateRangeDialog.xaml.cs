/*
 * Modal dialog that returns a start and end date through properties once the user confirms with
 * both pickers filled.
 */
using System;
using System.Windows;
using IxsaTra.ToolDetails;

namespace IxsaTra.Views
{
    public partial class DateRangeDialog
    {
        /// <summary>
        /// Set only when OK succeeds, so read these only after ShowDialog returns true.
        /// </summary>
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }

        public DateRangeDialog()
        {
            InitializeComponent();
            Title = CToolDetails.ToolTitle;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // If either picker is empty, the dialog stays open.
            if (StartDatePicker.SelectedDate == null || EndDatePicker.SelectedDate == null)
            {
                MessageBox.Show("Please select start date and end date.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            StartDate = StartDatePicker.SelectedDate.Value;
            EndDate = EndDatePicker.SelectedDate.Value;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
