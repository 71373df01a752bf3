// Test scaffolding, not a stand-in: WPF cannot load on Linux, so these doubles give the view
// models the few WPF and Win32 types they call. Message boxes, file dialogs and the project's
// windows record how they were used and answer as the test sets.
using IxsaTra.Models;
using IxsaTra.ToolDetails;
using IxsaTra.ViewModels;
using LicenseApi;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK,
        OKCancel,
        YesNo
    }

    public enum MessageBoxImage
    {
        Error,
        Information,
        Question,
        Warning
    }

    public enum MessageBoxResult
    {
        OK,
        Cancel,
        Yes,
        No
    }

    public static class MessageBox
    {
        public static readonly List<string> Shown = new();

        /// <summary>
        /// The answer to every question; OK, Yes and Cancel stand for the button of that name.
        /// </summary>
        public static MessageBoxResult Answer { get; set; } = MessageBoxResult.OK;

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            lock (Shown)
            {
                Shown.Add(text);
            }

            return button == MessageBoxButton.OK ? MessageBoxResult.OK : Answer;
        }
    }

    public enum WindowStartupLocation
    {
        CenterOwner
    }

    public class Window
    {
        public static readonly List<Window> Opened = new();

        /// <summary>
        /// Runs while a window is shown modally, in place of the user; its result is ShowDialog's.
        /// </summary>
        public static Func<Window, bool?> OnShowDialog { get; set; } = _ => false;

        public Window? Owner { get; set; }
        public bool ShowInTaskbar { get; set; } = true;
        public object? DataContext { get; set; }
        public string Title { get; set; } = string.Empty;
        public WindowStartupLocation WindowStartupLocation { get; set; }
        public bool IsClosed { get; private set; }

        public bool? ShowDialog()
        {
            Opened.Add(this);
            return OnShowDialog(this);
        }

        public void Close()
        {
            IsClosed = true;
        }
    }

    public sealed class Application
    {
        public static Application Current { get; } = new();
        public Window? MainWindow { get; set; } = new();
        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        public Task InvokeAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }
}

namespace System.Windows.Media
{
    public class Brush
    {
    }

    public static class Brushes
    {
        public static readonly Brush Red = new();
        public static readonly Brush Green = new();
        public static readonly Brush Blue = new();
    }
}

namespace System.Windows.Input
{
    public static class CommandManager
    {
        public static event EventHandler? RequerySuggested;
    }
}

namespace System.Windows.Controls
{
    internal static class NamedInUsingLinesOnly
    {
    }
}

namespace System.Windows.Interop
{
    internal static class NamedInUsingLinesOnly
    {
    }
}

namespace Microsoft.Win32
{
    /// <summary>
    /// The file and folder dialogs: ShowDialog answers Result, with the names the test set.
    /// </summary>
    public abstract class FileDialogDouble
    {
        public static bool? Result { get; set; }
        public static string[] Names { get; set; } = Array.Empty<string>();

        public string Title { get; set; } = string.Empty;
        public string Filter { get; set; } = string.Empty;
        public string InitialDirectory { get; set; } = string.Empty;
        public bool Multiselect { get; set; }

        public bool? ShowDialog()
        {
            return Result;
        }
    }

    public sealed class OpenFileDialog : FileDialogDouble
    {
        public bool CheckFileExists { get; set; }
        public bool CheckPathExists { get; set; }
        public string[] FileNames => Names;
    }

    public sealed class OpenFolderDialog : FileDialogDouble
    {
        public string FolderName => Names.FirstOrDefault() ?? string.Empty;
    }

    public sealed class SaveFileDialog : FileDialogDouble
    {
        public string DefaultExt { get; set; } = string.Empty;
        public bool AddExtension { get; set; }
        public bool OverwritePrompt { get; set; }
        public string FileName { get; set; } = string.Empty;
    }
}

namespace IxsaTra.Views
{
    public sealed class AddFiles : System.Windows.Window
    {
    }

    public sealed class aboutus : System.Windows.Window
    {
    }

    public sealed class DateRangeDialog : System.Windows.Window
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// Joined to its view model as the real window is.
    /// </summary>
    public sealed class ExportFiles : System.Windows.Window
    {
        public ExportFiles(List<PstFolderNode> selectedPstNodes, ToolVersion toolVersion)
        {
            Title = CToolDetails.ToolTitle;
            DataContext = new ExportViewModel(selectedPstNodes, this);
        }
    }
}
