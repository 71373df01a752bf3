/*
 * Code-behind for a window that passes checkbox changes on listed PST items to its view model.
 * Each handler takes the item from the checkbox's DataContext and skips items whose file path is
 * blank. It then calls SetPstSelection with true or false when the window's DataContext is an
 * AddFilesViewModel. Exceptions are logged, not rethrown.
 */
using System.Windows.Controls;
using IxsaTra.Models;
using IxsaTra.ViewModels;

namespace IxsaTra.Views
{
    public partial class AddFiles
    {
        public AddFiles()
        {
            try
            {
                InitializeComponent();
                // Title comes from the shared tool details. If setup fails, the failure is logged
                // and the window still opens.
                Title = ToolDetails.CToolDetails.ToolTitle;
            }
            catch (System.Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 26, ".ctor");
            }
        }

        private void PstCheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The checkbox's DataContext is the row's item, not the window's view model.
                if (sender is CheckBox checkBox &&
                    checkBox.DataContext is PstFileItem pstItem &&
                    !string.IsNullOrWhiteSpace(pstItem.FilePath))
                {
                    if (DataContext is AddFilesViewModel vm)
                    {
                        vm.SetPstSelection(pstItem, true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 50, "PstCheckBox_Checked");
            }
        }

        /// <summary>
        /// Mirrors the Checked handler, passing false so the view model can drop the item from the
        /// selection.
        /// </summary>
        private void PstCheckBox_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox checkBox &&
                    checkBox.DataContext is PstFileItem pstItem &&
                    !string.IsNullOrWhiteSpace(pstItem.FilePath))
                {
                    if (DataContext is AddFilesViewModel vm)
                    {
                        vm.SetPstSelection(pstItem, false);
                    }
                }
            }
            catch (System.Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 74, "PstCheckBox_Unchecked");
            }
        }
    }
}
