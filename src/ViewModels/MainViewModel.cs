/*
 * Loads PST files into a bindable folder tree, lists the messages of the chosen folder and shows
 * one message's headers, body and attachment names, using Aspose.Email's PersonalStorage for every
 * read. A file enters through AddRepairedPstAsync, which builds a PstFolderNode tree on a worker
 * thread, adds it to FolderTree on the dispatcher and then runs LoadFolderItemsAsync, which in
 * turn opens the first listed message through LoadSelectedMailAsync. Every read opens the PST,
 * works and closes it again, and the results are pushed into the bound collections only on the
 * dispatcher thread. Each top-level node's IsChecked stays in step with the IsAllPstSelected
 * header box through PstNode_PropertyChanged and the _isUpdatingPstSelection guard. The checked
 * top-level nodes feed Remove, Export and Save. Files flagged as temporary are tracked in a set
 * and deleted when removed or when CleanupTemporaryPstFiles runs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq; 
using System.Diagnostics;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Microsoft.Win32;
using IxsaTra.Commands;
using IxsaTra.Models;
using IxsaTra.Services;
using IxsaTra.loggers;
using IxsaTra.Views;
using IxsaTra.ToolDetails;
using LicenseApi;
using System.Windows.Controls;
using System;
using System.Windows.Interop;
namespace IxsaTra.ViewModels
{
    /// <summary>
    /// View model for the main window: every bindable scalar raises PropertyChanged itself, while
    /// the collections are ObservableCollections that notify on their own; because WPF requires
    /// bound collections to change on the UI thread, the async loaders touch them only inside
    /// Dispatcher.InvokeAsync.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor and handed to every AddFilesViewModel; nothing else in
        /// this class calls it.
        /// </summary>
        private readonly RepairPst _repairPst;
        /// <summary>
        /// Backing field for SelectedFolder; its PstPath is also the file that
        /// LoadSelectedMailAsync opens, because preview rows carry only an entry ID and no file
        /// path.
        /// </summary>
        private PstFolderNode? _selectedFolder;
        /// <summary>
        /// Backing field for the header checkbox; UpdateAllPstSelectionState writes it directly so
        /// that a recomputed value does not run the SetAllPstSelection cascade.
        /// </summary>
        private bool _isAllPstSelected;
        /// <summary>
        /// True only while SetAllPstSelection is looping; it stops the IsChecked change events
        /// raised inside that loop from recomputing the header state halfway through.
        /// </summary>
        private bool _isUpdatingPstSelection;
        /// <summary>
        /// Read by GetPreviewCancellationToken once per message in the preview loop, and cancelled,
        /// disposed and set to null by Cleanup; while it is null the preview loop runs with
        /// CancellationToken.None.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Message rows for the folder being previewed; LoadFolderItemsAsync replaces the whole
        /// contents on each load instead of merging.
        /// </summary>
        public ObservableCollection<PstPreviewItem> PreviewItems { get; } = new ObservableCollection<PstPreviewItem>();
        /// <summary>
        /// Item total of the whole PST that holds the selected folder, not of the folder alone; see
        /// UpdatePstStats.
        /// </summary>
        private int _selectedPstTotalItems;
        private int _selectedPstUnreadItems;
        /// <summary>
        /// Set by SetVersionStatus; SaveAction compares it with Licensed, and Download passes it to
        /// the export dialog.
        /// </summary>
        private LicenseApi.ToolVersion _toolVersion;
        private bool _isPstProcessing;
        /// <summary>
        /// Both labels start as "Upgrade" and change only when SetVersionStatus receives
        /// ToolVersion.Licensed.
        /// </summary>
        private string _exportButtonText = "Upgrade"; 
        private string _saveButtonText = "Upgrade";

        /// <summary>
        /// Bound button label; the setter notifies only when the text actually changes, so repeated
        /// SetVersionStatus calls cause no redundant binding updates.
        /// </summary>
        public string ExportButtonText
        {
            get => _exportButtonText;
            set
            {
                if (_exportButtonText != value)
                {
                    _exportButtonText = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Same change-only notification as ExportButtonText, driven by the same three-way branch
        /// in SetVersionStatus.
        /// </summary>
        public string SaveButtonText
        {
            get => _saveButtonText;
            set
            {
                if (_saveButtonText != value)
                {
                    _saveButtonText = value;
                    OnPropertyChanged();
                }
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName fills in the calling member, so the ExportButtonText
        /// setter raises "ExportButtonText"; calls from ordinary methods pass nameof(...)
        /// explicitly because the caller there is the method, not the property.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Two-way header "select all" box: the new value is stored and announced first, and only
        /// then pushed down to every PST root by SetAllPstSelection.
        /// </summary>
        public bool IsAllPstSelected
        {
            get => _isAllPstSelected;
            set
            {
                try
                {
                    if (_isAllPstSelected == value)
                        return;

                    _isAllPstSelected = value;
                    OnPropertyChanged(nameof(IsAllPstSelected));

                    // When a cascade is already running, the value is only stored, so the loop in
                    // SetAllPstSelection is never re-entered.
                    if (_isUpdatingPstSelection)
                        return;

                    SetAllPstSelection(value);
                }
                catch (Exception ex)
                {
                    // Any failure is logged and swallowed; the field and the notification may
                    // already reflect the new value even if not every root was updated.
                    CLogger.GetObject().WriteLog(ex.Message, 132, nameof(IsAllPstSelected));
                }
            }
        }

        private string _previewFolderTitle = "Preview Section";
        private string _versionStatusText = string.Empty;
        /// <summary>
        /// Red is the starting colour, the same one SetVersionStatus uses for the demo branch.
        /// </summary>
        private Brush _versionStatusBrush = Brushes.Red;

        /// <summary>
        /// Assigning a different node recomputes the counts before SelectedFolder is announced, so
        /// bindings that react to the selection already see current totals; assigning the same node
        /// again does nothing at all.
        /// </summary>
        public PstFolderNode? SelectedFolder
        {
            get => _selectedFolder;
            set
            {
                try
                {
                    if (_selectedFolder == value)
                        return;

                    _selectedFolder = value;
                    UpdatePstStats(value);
                    OnPropertyChanged(nameof(SelectedFolder));
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 162, nameof(SelectedFolder));
                }
            }
        }

        public int SelectedPstTotalItems
        {
            get => _selectedPstTotalItems;
            set
            {
                if (_selectedPstTotalItems != value)
                {
                    _selectedPstTotalItems = value;
                    OnPropertyChanged(nameof(SelectedPstTotalItems));
                }
            }
        }

        public int SelectedPstUnreadItems
        {
            get => _selectedPstUnreadItems;
            set
            {
                if (_selectedPstUnreadItems != value)
                {
                    _selectedPstUnreadItems = value;
                    OnPropertyChanged(nameof(SelectedPstUnreadItems));
                }
            }
        }

       
        /// <summary>
        /// The total covers the whole PST containing the node, while the unread count is the node's
        /// own. For example, with Inbox holding 10 items (3 unread) and Sent Items 5 under one
        /// root, selecting Inbox gives 15 plus the root node's own ItemCount as the total, and 3
        /// unread. A null node resets both to zero.
        /// </summary>
        private void UpdatePstStats(PstFolderNode? node)
        {
            if (node == null)
            {
                SelectedPstTotalItems = 0;
                SelectedPstUnreadItems = 0;
                return;
            }
            PstFolderNode pstRoot = node;
            // Climbs through the Parent links that LoadRepairedPstTreeAsync and CreateFolderNode
            // set; a node with no Parent is treated as the root itself, so its subtree alone is
            // summed.
            while (pstRoot.Parent != null)
            {
                pstRoot = pstRoot.Parent;
            }
            int totalItems = 0;
            CalculateTotalStats(pstRoot, ref totalItems);
            SelectedPstTotalItems = totalItems;
            SelectedPstUnreadItems = node.UnreadCount;
        }
        /// <summary>
        /// Depth-first walk that adds each node's ItemCount into the shared ref counter, recursing
        /// once per tree level; null children are skipped.
        /// </summary>
        private void CalculateTotalStats(PstFolderNode? node, ref int total)
        {
            if (node == null)
                return;
            total += node.ItemCount;
            foreach (var child in node.Children)
            {
                CalculateTotalStats(child, ref total);
            }
        }
        /// <summary>
        /// Entries are matched against a PST by RepairedPath, ignoring case, and removed by
        /// RemoveFile; this class never adds to it.
        /// </summary>
        public ObservableCollection<PstFileModel> RepairedFiles { get; } = new ObservableCollection<PstFileModel>();
        /// <summary>
        /// Top-level entries are one node per loaded PST, or per failed file, each with an empty
        /// FolderPath; folders hang below them as Children. Selection, removal and export look only
        /// at these top-level entries.
        /// </summary>
        public ObservableCollection<PstFolderNode> FolderTree { get; } = new ObservableCollection<PstFolderNode>();
        /// <summary>
        /// Paths compare case-insensitively to match Windows file-name rules; DeleteTemporaryPst
        /// deletes only files listed here.
        /// </summary>
        private readonly HashSet<string> _temporaryPstFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These setters raise no notification, so every method that assigns them calls
        /// OnPropertyChanged itself once the batch is done.
        /// </summary>
        public string SelectedMailSubject { get; private set; } = string.Empty;
        public string SelectedMailFrom { get; private set; } = string.Empty;
        public string SelectedMailTo { get; private set; } = string.Empty;
        public string SelectedMailCc { get; private set; } = string.Empty;
        public string SelectedMailDate { get; private set; } = string.Empty;
        public string SelectedMailBody { get; private set; } = string.Empty;
        /// <summary>
        /// Names only, taken from each attachment's long file name or display name; the attachments
        /// themselves are not loaded into the view model.
        /// </summary>
        public ObservableCollection<string> SelectedMailAttachments { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Commands are created once and never replaced, which lets the get-only ICommand
        /// properties bind directly; the license is applied before any command can open a PST.
        /// </summary>
        public MainViewModel()
        {
            try
            {
                _repairPst = new RepairPst();
                AddFilesCommand = new RelayCommand(_ => AddFiles());
                RemoveCommand = new RelayCommand(_ => RemoveFile());
                ExportCommand = new RelayCommand(_ => ExportSelectedPst());
                FolderSelectedCommand = new RelayCommand(parameter => FolderSelected(parameter));
                setAsposeLic();
                AboutCommand = new RelayCommand(About);
                DownloadCommand = new RelayCommand(_ => Download());
                SaveCommand = new RelayCommand(_ => SaveAction());
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The license text comes from Lib.AsposeLicense.Get, is encoded as UTF-8 bytes and passed
        /// as a MemoryStream to License.SetLicense for both Aspose.Email and Aspose.Imaging. Any
        /// failure is only logged, so construction continues and the libraries run unlicensed.
        /// </summary>
        private void setAsposeLic()
        {
            try {
                Aspose.Email.License emlApose = new Aspose.Email.License();
                string sLicense=Lib.AsposeLicense.Get();
                byte[] licenseBytes = Encoding.UTF8.GetBytes(sLicense);
                MemoryStream ms= new MemoryStream(Encoding.UTF8.GetBytes(sLicense));
                emlApose.SetLicense(ms);
                byte[] bytes = Encoding.UTF8.GetBytes(sLicense);

                using (var licenseStream = new MemoryStream(licenseBytes))
                {
                    new Aspose.Email.License().SetLicense(licenseStream);
                }

                using (var licenseStream = new MemoryStream(bytes))
                {
                    new Aspose.Imaging.License().SetLicense(licenseStream);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 279, nameof(setAsposeLic));
            }
        }

        /// <summary>
        /// Assigned in the constructor; the lambdas discard the command parameter except for
        /// FolderSelectedCommand and AboutCommand.
        /// </summary>
        public ICommand AddFilesCommand { get; }
        public ICommand RemoveCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand FolderSelectedCommand { get; }

        public ICommand DownloadCommand { get; }
        public ICommand SaveCommand { get; }

        /// <summary>
        /// For every version other than Licensed, the buy link is opened first and the same
        /// Download flow then runs, so the export dialog appears in both cases and receives
        /// _toolVersion to decide what it allows.
        /// </summary>
        private void SaveAction()
        {
            // UseShellExecute lets the link open in the system's default handler instead of being
            // started as a program file.
            if (_toolVersion != ToolVersion.Licensed)
            {
                // 🔹 Redirect to Buy Now page
                var psi = new ProcessStartInfo
                {
                    FileName = CToolDetails.BuyNowLink,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }

            // 🔹 Continue default Save flow
            Download();
        }
        /// <summary>
        /// Only checked PST root nodes are passed on; with none checked the user is told and no
        /// dialog opens.
        /// </summary>
        private void Download()
        {
            try
            {
                var selectedNodes = GetCheckedPstNodes();
                if (selectedNodes.Count == 0)
                {
                    MessageBox.Show("Please select at least one PST file.",
                                    CToolDetails.ToolTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                // Owner plus ShowDialog makes the export window modal over the main window, and
                // ShowInTaskbar false keeps it from getting its own taskbar button.
                var window = new ExportFiles(selectedNodes, _toolVersion)
                {
                    Owner = Application.Current.MainWindow,
                    ShowInTaskbar = false
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                // The whole exception, including its stack trace, is logged, while the user sees
                // only its message.
                CLogger.GetObject().WriteLog("Download failed: " + ex, 340, nameof(Download));

                MessageBox.Show("Unable to open Export window.\n\n" + ex.Message,
                                CToolDetails.ToolTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Opens the Add Files dialog with a fresh AddFilesViewModel that receives this instance
        /// and the shared RepairPst; ShowDialog blocks until the window closes.
        /// </summary>
        private void AddFiles()
        {
            try
            {
                var addFilesWindow = new AddFiles
                {
                    Owner = Application.Current.MainWindow,
                    ShowInTaskbar = false
                };

                var vm = new AddFilesViewModel(this, _repairPst);
                addFilesWindow.DataContext = vm;

                // The child view model has no reference to its window, so it raises RequestClose
                // and this handler closes the window; a failure while closing is logged rather
                // than rethrown.
                vm.RequestClose += () =>
                {
                    try
                    {
                        addFilesWindow.Close();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 380, nameof(AddFiles));
                    }
                };

                addFilesWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 391, nameof(AddFiles));

                MessageBox.Show(
                    "Unable to open Add Files window.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        public ICommand AboutCommand { get; }
        /// <summary>
        /// The command parameter is ignored; the About window is shown modally over the main
        /// window.
        /// </summary>
        private void About(object parameter)
        {
            var window = new aboutus
            {
                Owner = Application.Current.MainWindow,
                ShowInTaskbar = false
            };
            window.ShowDialog();
            
        }
        /// <summary>
        /// Tree selection entry point: anything other than a PstFolderNode is ignored. The folder
        /// load is started without being awaited, so the command returns at once and the rows
        /// arrive later; LoadFolderItemsAsync handles its own errors.
        /// </summary>
        private void FolderSelected(object parameter)
        {
            try
            {
                if (parameter is not PstFolderNode selectedNode)
                    return;

                SelectedFolder = selectedNode;
                LoadFolderItemsAsync(selectedNode);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 428, nameof(FolderSelected));
            }
        }
        /// <summary>
        /// Clears the list, opens the PST on a worker thread, resolves the folder, builds one row
        /// per message, swaps the rows into PreviewItems on the dispatcher and finally opens the
        /// first row, or clears the mail pane when the folder is empty. Each call opens and closes
        /// the file on its own.
        /// </summary>
        public async Task LoadFolderItemsAsync(PstFolderNode? selectedFolder)
        {
            try
            {
                if (selectedFolder == null)
                    return;

                // Callers other than FolderSelected also get SelectedFolder and the counts this
                // way; when FolderSelected has already set the same node, the setter's equality
                // check makes this a no-op.
                SelectedFolder = selectedFolder;
                PreviewFolderTitle = string.IsNullOrWhiteSpace(selectedFolder.FolderPath)
                    ? selectedFolder.Name
                    : selectedFolder.Name;
                string? pstPath = selectedFolder.PstPath;
                string? folderPath = selectedFolder.FolderPath;

                // These early returns happen before anything is cleared, so a missing or deleted
                // file leaves the previous rows on screen.
                if (string.IsNullOrWhiteSpace(pstPath))
                    return;

                if (!File.Exists(pstPath))
                    return;

                // The old rows are cleared right away so they disappear while the new file is
                // still being read.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        PreviewItems.Clear();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 482, nameof(LoadFolderItemsAsync));
                    }
                });
                // PST parsing runs on the thread pool to keep the UI responsive; the lambda
                // returns a plain list that is copied into the bound collection later on the UI
                // thread.
                List<PstPreviewItem> loadedItems = await Task.Run(() =>
                {
                    try
                    {
                        var items = new List<PstPreviewItem>();

                        using (PersonalStorage pst = PersonalStorage.FromFile(pstPath))
                        {
                            FolderInfo? rootFolder = pst.RootFolder;
                            if (rootFolder == null)
                                return items;

                            FolderInfo? folder;

                            // A PST root node has an empty FolderPath, so selecting a root shows
                            // the first folder with content rather than the root folder itself.
                            if (string.IsNullOrWhiteSpace(folderPath))
                            {
                                folder = FindFirstFolderWithItems(rootFolder);
                            }
                            else
                            {
                                // CreateFolderNode builds folder paths as backslash-joined display
                                // names, which is the form FindFolder splits apart again.
                                folder = FindFolder(rootFolder, folderPath);
                            }

                            if (folder == null)
                                return items;

                            int loadedCount = 0;

                            foreach (var messageInfo in folder.EnumerateMessages())
                            {
                                // Checked once per message; a cancellation leaves Task.Run as
                                // OperationCanceledException, the outer handler ends the load
                                // silently and the list stays empty after the earlier clear.
                                GetPreviewCancellationToken().ThrowIfCancellationRequested();

                                // A failure on one message is logged and that message skipped, so
                                // the remaining messages still load; CreatePreviewItem itself
                                // returns a blank row instead of throwing in most cases.
                                try
                                {
                                    var previewItem = CreatePreviewItem(messageInfo);
                                    items.Add(previewItem);
                                    loadedCount++;
                                }
                                catch (Exception ex)
                                {
                                    CLogger.GetObject().WriteLog(ex.Message, 555, nameof(LoadFolderItemsAsync));
                                }
                            }

                            return items;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 571, nameof(LoadFolderItemsAsync));
                        return new List<PstPreviewItem>();
                    }
                });
                // Cleared again before filling so that the collection holds only this call's rows,
                // even if another load ran on the UI thread between the two dispatcher calls.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        PreviewItems.Clear();

                        foreach (var item in loadedItems)
                        {
                            PreviewItems.Add(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 598, nameof(LoadFolderItemsAsync));
                    }
                });
                // LoadSelectedMailAsync reads SelectedFolder.PstPath, which was set at the top of
                // this method, so the first row opens from the file just listed.
                var firstPreviewItem = loadedItems.FirstOrDefault();
                if (firstPreviewItem != null)
                {
                    await LoadSelectedMailAsync(firstPreviewItem);
                }
                else
                {
                    ClearSelectedMailPreview();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 625, nameof(LoadFolderItemsAsync));
            }
        }

        private CancellationToken GetPreviewCancellationToken()
        {
            try
            {
                return _cancellationTokenSource?.Token ?? CancellationToken.None;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 643, nameof(GetPreviewCancellationToken));
                return CancellationToken.None;
            }
        }

        /// <summary>
        /// Depth-first search in the display order given by GetSortedFolders, returning the first
        /// folder whose ContentCount is above zero. For example, with the root and Inbox empty,
        /// Inbox\Projects holding 4 items and Drafts holding 2, it returns Inbox\Projects, because
        /// Inbox's subtree is searched before Drafts. It returns null when no folder has content
        /// and cannot be cancelled.
        /// </summary>
        private FolderInfo? FindFirstFolderWithItems(FolderInfo rootFolder)
        {
            try
            {
                if (rootFolder == null)
                    return null;

                try
                {
                    // A folder whose ContentCount cannot be read counts as empty, and the search
                    // moves on to its subfolders.
                    if (rootFolder.ContentCount > 0)
                        return rootFolder;
                }
                catch
                {
                }

                var subFolders = GetSortedFolders(rootFolder, CancellationToken.None);

                foreach (var subFolder in subFolders)
                {
                    try
                    {
                        var foundFolder = FindFirstFolderWithItems(subFolder);

                        if (foundFolder != null)
                            return foundFolder;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 693, nameof(FindFirstFolderWithItems));
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 705, nameof(FindFirstFolderWithItems));
                return null;
            }
        }

        /// <summary>
        /// Resets the mail pane; the text setters raise no notifications of their own, so each
        /// property is announced here explicitly after all values are cleared.
        /// </summary>
        private void ClearSelectedMailPreview()
        {
            try
            {
                SelectedMailSubject = string.Empty;
                SelectedMailFrom = string.Empty;
                SelectedMailTo = string.Empty;
                SelectedMailCc = string.Empty;
                SelectedMailDate = string.Empty;
                SelectedMailBody = string.Empty;
                SelectedMailAttachments.Clear();

                OnPropertyChanged(nameof(SelectedMailSubject));
                OnPropertyChanged(nameof(SelectedMailFrom));
                OnPropertyChanged(nameof(SelectedMailTo));
                OnPropertyChanged(nameof(SelectedMailCc));
                OnPropertyChanged(nameof(SelectedMailDate));
                OnPropertyChanged(nameof(SelectedMailBody));
                OnPropertyChanged(nameof(SelectedMailAttachments));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 763, nameof(ClearSelectedMailPreview));
            }
        }

        /// <summary>
        /// Walks from the root one path segment at a time, matching each segment against subfolder
        /// display names without regard to case and taking the first match among equal names. For
        /// example, "Inbox/Projects/" becomes "Inbox\Projects" and then the segments "Inbox" and
        /// "Projects". A missing segment or any error returns null, while a blank path returns the
        /// root.
        /// </summary>
        private FolderInfo? FindFolder(FolderInfo rootFolder, string folderPath)
        {
            try
            {
                if (rootFolder == null)
                    return null;

                if (string.IsNullOrWhiteSpace(folderPath))
                    return rootFolder;

                var normalizedPath = folderPath
                    .Replace('/', '\\')
                    .Trim('\\');

                var parts = normalizedPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 0)
                    return rootFolder;

                FolderInfo currentFolder = rootFolder;

                foreach (var part in parts)
                {
                    try
                    {
                        FolderInfo? nextFolder = null;
                        var subFolders = currentFolder.GetSubFolders();

                        foreach (FolderInfo subFolder in subFolders)
                        {
                            try
                            {
                                if (string.Equals(subFolder.DisplayName, part, StringComparison.OrdinalIgnoreCase))
                                {
                                    nextFolder = subFolder;
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(ex.Message, 809, nameof(FindFolder));
                            }
                        }

                        if (nextFolder == null)
                            return null;

                        currentFolder = nextFolder;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                return currentFolder;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a list row from the MessageInfo summary alone, without extracting the full
        /// message, which keeps listing large folders cheap. A null input or any failure returns a
        /// blank PstPreviewItem, which shows up as an empty row.
        /// </summary>
        private PstPreviewItem CreatePreviewItem(MessageInfo messageInfo)
        {
            try
            {
                if (messageInfo == null)
                    return new PstPreviewItem();

                string messageClass = messageInfo.MessageClass ?? string.Empty;

                bool hasAttachments = false;

                try
                {
                    if (messageInfo.Properties != null)
                    {
                        // Attachment detection falls through three checks: the PR_HASATTACH
                        // boolean, then bit 0x0010 of PR_MESSAGE_FLAGS, then the mere presence of
                        // PR_MESSAGE_ATTACHMENTS. For example, flags 0x0011 give 0x0011 & 0x0010 =
                        // 0x0010, which is non-zero, so the row is marked; flags 0x0001 give zero
                        // and the third check decides.
                        if (messageInfo.Properties.ContainsKey(MapiPropertyTag.PR_HASATTACH))
                        {
                            hasAttachments = messageInfo.Properties[MapiPropertyTag.PR_HASATTACH].GetBoolean();
                        }

                        if (!hasAttachments)
                        {
                            if (messageInfo.Properties.ContainsKey(MapiPropertyTag.PR_MESSAGE_FLAGS))
                            {
                                long flags = messageInfo.Properties[MapiPropertyTag.PR_MESSAGE_FLAGS].GetLong();
                                hasAttachments = (flags & 0x0010) != 0;
                            }
                        }

                        if (!hasAttachments)
                        {
                            if (messageInfo.Properties.ContainsKey(MapiPropertyTag.PR_MESSAGE_ATTACHMENTS))
                            {
                                hasAttachments = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 871, nameof(CreatePreviewItem));
                }

                // Both helpers return an empty string instead of throwing when the property is
                // missing or unreadable.
                string messageDate = GetMessageDateFromProperties(messageInfo.Properties);
                string messageSize = GetMessageSizeFromProperties(messageInfo.Properties);

                // EntryIdString is the key that LoadSelectedMailAsync later passes to
                // ExtractMessage; a row with an empty EntryId cannot be opened, because that
                // method returns early.
                return new PstPreviewItem
                {
                    EntryId = messageInfo.EntryIdString ?? string.Empty,
                    HasAttachments = hasAttachments,
                    AttachmentIcon = hasAttachments ? "/Assets/attachment.png" : string.Empty,
                    ItemType = GetItemType(messageClass),
                    Subject = messageInfo.Subject ?? string.Empty,
                    From = messageInfo.SenderRepresentativeName ?? string.Empty,
                    To = messageInfo.DisplayTo ?? string.Empty,
                    Date = messageDate,
                    Size = messageSize,
                    Cc = messageInfo.DisplayCC ?? string.Empty
                };
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("CreatePreviewItem failed: " + ex.Message, 922, nameof(CreatePreviewItem));
                return new PstPreviewItem();
            }
        }
        /// <summary>
        /// Reads PR_MESSAGE_SIZE and formats it; an empty string stands for a missing, negative or
        /// unreadable size.
        /// </summary>
        private string GetMessageSizeFromProperties(MapiPropertyCollection properties)
        {
            try
            {
                if (properties == null)
                    return string.Empty;

                if (!properties.ContainsKey(MapiPropertyTag.PR_MESSAGE_SIZE))
                    return string.Empty;

                long size = properties[MapiPropertyTag.PR_MESSAGE_SIZE].GetLong();

                if (size < 0)
                    return string.Empty;

                return FormatFileSize(size);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 965, nameof(GetMessageSizeFromProperties));
                return string.Empty;
            }
        }
        /// <summary>
        /// Uses 1024-based steps with at most two decimals, and the "0.##" format drops trailing
        /// zeros. For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 5242880 gives "5 MB".
        /// The decimal separator follows the current culture.
        /// </summary>
        private string FormatFileSize(long size)
        {
            try
            {
                if (size < 1024)
                    return $"{size} B";

                if (size < 1024 * 1024)
                    return $"{(size / 1024.0):0.##} KB";

                // 1024 * 1024 * 1024 is 1073741824, which still fits in an int, so this comparison
                // does not overflow.
                if (size < 1024 * 1024 * 1024)
                    return $"{(size / (1024.0 * 1024.0)):0.##} MB";

                return $"{(size / (1024.0 * 1024.0 * 1024.0)):0.##} GB";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1002, nameof(FormatFileSize));
                return string.Empty;
            }
        }
        /// <summary>
        /// Scans the properties in collection order and returns the text of the first property
        /// whose tag, masked to its low 16 bits, equals the value in the comment below; any
        /// property that throws is skipped, and in every other case the result is an empty string.
        /// </summary>
        private string GetBccFromProperties(MapiPropertyCollection properties)
        {
            try
            {
                if (properties == null)
                    return string.Empty;

                foreach (var keyValue in properties)
                {
                    try
                    {
                        long tag = keyValue.Key;
                        var prop = keyValue.Value;

                        if (prop == null)
                            continue;

                        // 0x0E02 = PR_DISPLAY_BCC
                        if ((tag & 0xFFFF) == 0x0E02)
                        {
                            return prop.ToString() ?? string.Empty;
                        }
                    }
                    catch
                    {
                    }
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// DeliveryTime is preferred and ClientSubmitTime is the fallback; DateTime.MinValue and
        /// MaxValue count as unset, and when both are unset the result is an empty string.
        /// </summary>
        private string GetMessageDate(MapiMessage message)
        {
            try
            {
                if (message == null)
                    return string.Empty;

                DateTime? messageDate = null;

                if (message.DeliveryTime != DateTime.MinValue &&
                    message.DeliveryTime != DateTime.MaxValue)
                {
                    messageDate = message.DeliveryTime;
                }
                else if (message.ClientSubmitTime != DateTime.MinValue &&
                         message.ClientSubmitTime != DateTime.MaxValue)
                {
                    messageDate = message.ClientSubmitTime;
                }

                if (!messageDate.HasValue)
                    return string.Empty;

                // Convert UTC time to PC local timezone
                return messageDate.Value
                    .ToLocalTime()
                    .ToString("dd/MM/yyyy HH:mm");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("GetMessageDate failed: " + ex.Message, 1088, nameof(GetMessageDate));
                return string.Empty;
            }
        }
        /// <summary>
        /// Same date rule as GetMessageDate, but for list rows: a MapiMessage is built from the
        /// summary properties so that its date accessors can be reused. An empty collection returns
        /// early without building anything. The '/' in the format is the culture's date separator,
        /// not a fixed slash.
        /// </summary>
        private string GetMessageDateFromProperties(MapiPropertyCollection properties)
        {
            try
            {
                if (properties == null || properties.Count == 0)
                    return string.Empty;

                var mapiMessage = MapiMessage.FromProperties(properties);

                DateTime? messageDate = null;

                if (mapiMessage.DeliveryTime != DateTime.MinValue &&
                    mapiMessage.DeliveryTime != DateTime.MaxValue)
                {
                    messageDate = mapiMessage.DeliveryTime;
                }
                else if (mapiMessage.ClientSubmitTime != DateTime.MinValue &&
                         mapiMessage.ClientSubmitTime != DateTime.MaxValue)
                {
                    messageDate = mapiMessage.ClientSubmitTime;
                }

                if (!messageDate.HasValue)
                    return string.Empty;

                return messageDate.Value
                    .ToLocalTime()
                    .ToString("dd/MM/yyyy HH:mm");
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("GetMessageDateFromProperties failed: " + ex.Message, 1130, nameof(GetMessageDateFromProperties));
                return string.Empty;
            }
        }
        /// <summary>
        /// Maps a message class to a display type by prefix, ignoring case. For example,
        /// "IPM.Schedule.Meeting.Request" gives Calendar and "IPM.Note.SMIME" gives Mail, while
        /// "REPORT.IPM.Note.NDR" gives Other because it does not start with any listed prefix. A
        /// blank class gives Unknown.
        /// </summary>
        private string GetItemType(string messageClass)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(messageClass))
                    return "Unknown";

                if (messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                    return "Calendar";

                if (messageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase))
                    return "Calendar";

                if (messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase))
                    return "Contact";

                if (messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase))
                    return "Task";

                if (messageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase))
                    return "Note";

                if (messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase))
                    return "Mail";

                if (messageClass.StartsWith("IPM.Post", StringComparison.OrdinalIgnoreCase))
                    return "Post";

                return "Other";
            }
            catch
            {
                return "Unknown";
            }
        }
        /// <summary>
        /// Builds the folder tree of one PST on a worker thread, then on the UI thread replaces any
        /// tree already loaded for the same path, recomputes the header checkbox and finally
        /// previews the new root. Cancellation is rethrown to the caller, while other failures are
        /// logged and leave FolderTree untouched.
        /// </summary>
        private async Task LoadRepairedPstTreeAsync(string repairedPath, CancellationToken token,bool isTemporaryPst)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(repairedPath))
                    return;

                if (!File.Exists(repairedPath))
                    return;

                PstFolderNode? pstNode = await Task.Run(() =>
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();

                        using (PersonalStorage pst = PersonalStorage.FromFile(repairedPath))
                        {
                            token.ThrowIfCancellationRequested();

                            FolderInfo? rootFolder = pst.RootFolder;

                            if (rootFolder == null)
                                return null;

                            PstFolderNode pstRoot = new PstFolderNode(
                                Path.GetFileName(repairedPath),
                                string.Empty,
                                repairedPath,
                                "PST");
                            pstRoot.IconPath = "/Assets/outlooknew.png";
                            pstRoot.IsTemporaryPst = isTemporaryPst;
                            // Recording the path here is what later allows RemoveFile and
                            // CleanupTemporaryPstFiles to delete the file; paths not in the set
                            // are never deleted.
                            if (isTemporaryPst &&
                                !string.IsNullOrWhiteSpace(repairedPath) &&
                                !_temporaryPstFiles.Contains(repairedPath))
                            {
                                _temporaryPstFiles.Add(repairedPath);
                            }
                            // Each new PST starts checked, so it is included in Save, Export and
                            // Remove right away, and the header state is recomputed once the node
                            // is in FolderTree.
                            pstRoot.IsChecked = true;
                            // Only root nodes get this handler, because only the roots' IsChecked
                            // feeds the header checkbox.
                            RegisterPstSelectionHandler(pstRoot);

                            var sortedRootFolders = GetSortedFolders(rootFolder, token);

                            foreach (FolderInfo subFolder in sortedRootFolders)
                            {
                                token.ThrowIfCancellationRequested();

                                // Top-level folders start with an empty parent path, so their
                                // FolderPath is just their display name, such as "Inbox".
                                PstFolderNode childNode = CreateFolderNode(subFolder, repairedPath, string.Empty, token);

                                if (childNode != null)
                                {
                                    // The Parent link lets UpdatePstStats climb to the PST root.
                                    childNode.Parent = pstRoot;
                                    pstRoot.Children.Add(childNode);
                                }
                            }

                            // A cancellation that arrives during the walk discards the finished
                            // tree instead of showing a partial or stale one.
                            token.ThrowIfCancellationRequested();

                            return pstRoot;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 1294, nameof(LoadRepairedPstTreeAsync));
                        return null;
                    }
                }, token);

                // A null result means the file had no root folder or failed to read, which has
                // already been logged.
                if (pstNode == null)
                    return;

                token.ThrowIfCancellationRequested();

                // RemoveTreeForPst runs first so that loading the same path again replaces its
                // tree instead of adding a duplicate.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        RemoveTreeForPst(repairedPath);
                        FolderTree.Add(pstNode);
                        UpdateAllPstSelectionState();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 1322, nameof(LoadRepairedPstTreeAsync));
                    }
                });

                // Makes the new PST the selected folder; because its FolderPath is empty, the list
                // shows its first folder that has items.
                await LoadFolderItemsAsync(pstNode);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1335, nameof(LoadRepairedPstTreeAsync));
            }
        }
        /// <summary>
        /// Sets IsChecked on every top-level node with an empty FolderPath, failed-file entries
        /// included. The guard flag is cleared in finally, so the header logic recovers even if the
        /// loop throws.
        /// </summary>
        private void SetAllPstSelection(bool isSelected)
        {
            try
            {
                _isUpdatingPstSelection = true;

                foreach (var folder in FolderTree)
                {
                    try
                    {
                        if (folder == null)
                            continue;

                        if (string.IsNullOrWhiteSpace(folder.FolderPath))
                        {
                            folder.IsChecked = isSelected;
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 1371, nameof(SetAllPstSelection));
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1381, nameof(SetAllPstSelection));
            }
            finally
            {
                _isUpdatingPstSelection = false;
            }
        }
        /// <summary>
        /// Recomputes the header checkbox from the PST roots, meaning top-level nodes with a
        /// PstPath and an empty FolderPath. For example, with three roots of which two are checked
        /// the header becomes false, and checking the third makes it true. The field is written
        /// directly so that SetAllPstSelection is not triggered.
        /// </summary>
        private void UpdateAllPstSelectionState()
        {
            try
            {
                if (_isUpdatingPstSelection)
                    return;

                var pstRootNodes = FolderTree
                    .Where(x => x != null &&
                                !string.IsNullOrWhiteSpace(x.PstPath) &&
                                string.IsNullOrWhiteSpace(x.FolderPath))
                    .ToList();

                // With no roots at all the header shows as checked; the notification here is
                // raised even if the value did not change.
                if (pstRootNodes.Count == 0)
                {
                    _isAllPstSelected = true;
                    OnPropertyChanged(nameof(IsAllPstSelected));
                    return;
                }

                bool isAllSelected = pstRootNodes.All(x => x.IsChecked);

                if (_isAllPstSelected != isAllSelected)
                {
                    _isAllPstSelected = isAllSelected;
                    OnPropertyChanged(nameof(IsAllPstSelected));
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1442, nameof(UpdateAllPstSelectionState));
            }
        }
        /// <summary>
        /// Detaching before attaching means a repeated call on the same node still leaves a single
        /// handler, since removing a handler that is not attached does nothing.
        /// </summary>
        private void RegisterPstSelectionHandler(PstFolderNode pstNode)
        {
            try
            {
                if (pstNode == null)
                    return;

                pstNode.PropertyChanged -= PstNode_PropertyChanged;
                pstNode.PropertyChanged += PstNode_PropertyChanged;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1468, nameof(RegisterPstSelectionHandler));
            }
        }
        /// <summary>
        /// Only IsChecked changes on root nodes, those with an empty FolderPath, can change the
        /// header state; every other property change is ignored.
        /// </summary>
        private void PstNode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName != nameof(PstFolderNode.IsChecked))
                    return;

                if (sender is not PstFolderNode node)
                    return;

                if (!string.IsNullOrWhiteSpace(node.FolderPath))
                    return;

                UpdateAllPstSelectionState();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1502, nameof(PstNode_PropertyChanged));
            }
        }
        /// <summary>
        /// Drops null and blank-named folders, then orders by GetFolderSortOrder rank and by name,
        /// ignoring case. For example, Zeta, Sent Items, Archive and Inbox come out as Inbox (1),
        /// Sent Items (3), Archive (50) and Zeta (50). Dropped folders and their subtrees appear
        /// neither in the tree nor in FindFirstFolderWithItems. Errors other than cancellation
        /// yield an empty list.
        /// </summary>
        private List<FolderInfo> GetSortedFolders(FolderInfo? parentFolder, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                if (parentFolder == null)
                    return new List<FolderInfo>();

                return parentFolder
                    .GetSubFolders()
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.DisplayName))
                    .ToList()
                    .OrderBy(x => GetFolderSortOrder(x.DisplayName))
                    .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1542, nameof(GetSortedFolders));
                return new List<FolderInfo>();
            }
        }
        /// <summary>
        /// Gives well-known folder names a fixed rank after trimming and lower-casing, so " INBOX "
        /// ranks 1; unknown names get 50 and sort after them, and blank names get 100.
        /// </summary>
        private int GetFolderSortOrder(string? folderName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderName))
                    return 100;

                switch (folderName.Trim().ToLowerInvariant())
                {
                    case "inbox":
                        return 1;

                    case "drafts":
                        return 2;

                    case "sent items":
                        return 3;

                    case "deleted items":
                        return 4;

                    case "outbox":
                        return 5;

                    case "junk email":
                        return 6;

                    case "calendar":
                        return 7;

                    case "contacts":
                        return 8;

                    case "tasks":
                        return 9;

                    case "notes":
                        return 10;

                    case "journal":
                        return 11;

                    default:
                        return 50;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1599, nameof(GetFolderSortOrder));
                return 100;
            }
        }
        /// <summary>
        /// Recursively turns a folder into a node carrying counts, an icon and sorted children; its
        /// path is the parent path plus a backslash and the name, giving "Inbox", then
        /// "Inbox\Projects". A blank name returns null, and the caller skips it. Other failures
        /// still return a bare node without counts or children, so the folder stays visible.
        /// </summary>
        private PstFolderNode CreateFolderNode(
            FolderInfo folder,
            string pstPath,
            string parentPath,
            CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                if (folder == null)
                    return null;

                string folderName = folder.DisplayName;

                if (string.IsNullOrWhiteSpace(folderName))
                    return null;

                string currentFolderPath = string.IsNullOrWhiteSpace(parentPath)
                    ? folderName
                    : parentPath + "\\" + folderName;

                PstFolderNode node = new PstFolderNode(
                    folderName,
                    currentFolderPath,
                    pstPath,
                    folderName);

                node.ItemCount = GetFolderItemCount(folder);
                node.UnreadCount = folder.ContentUnreadCount;
                node.IconPath = GetFolderIconPath(folderName);

                var sortedSubFolders = GetSortedFolders(folder, token);

                foreach (FolderInfo subFolder in sortedSubFolders)
                {
                    token.ThrowIfCancellationRequested();

                    PstFolderNode childNode = CreateFolderNode(
                        subFolder,
                        pstPath,
                        currentFolderPath,
                        token);

                    // Parent links make UpdatePstStats able to climb from any folder to the PST
                    // root.
                    if (childNode != null)
                    {
                        // Parent is set here for nodes created below another folder node, and in
                        // LoadRepairedPstTreeAsync for top-level folders. UpdatePstStats climbs
                        // these links to reach the top of the tree.
                        childNode.Parent = node;
                        node.Children.Add(childNode);
                    }
                }

                return node;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1677, nameof(CreateFolderNode));

                if (folder == null)
                    return null;

                string fallbackPath = string.IsNullOrWhiteSpace(parentPath)
                    ? folder.DisplayName
                    : parentPath + "\\" + folder.DisplayName;

                return new PstFolderNode(
                    folder.DisplayName,
                    fallbackPath,
                    pstPath,
                    folder.DisplayName)
                {
                    IconPath = GetFolderIconPath(folder.DisplayName)
                };
            }
        }
        /// <summary>
        /// Reads ContentCount, clamping negative values to zero; a null folder or a read failure
        /// gives 0.
        /// </summary>
        private int GetFolderItemCount(FolderInfo? folder)
        {
            try
            {
                if (folder == null)
                    return 0;

                return Math.Max(0, folder.ContentCount);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1729, nameof(GetFolderItemCount));
                return 0;
            }
        }
        /// <summary>
        /// Chooses an icon from the trimmed, lower-cased folder name; any name not listed,
        /// including "journal" and "search root", gets the generic folder icon, for example "INBOX
        /// " gives the inbox icon.
        /// </summary>
        private string GetFolderIconPath(string? folderName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderName))
                    return "/Assets/folder.png";

                switch (folderName.Trim().ToLowerInvariant())
                {
                    case "calendar":
                        return "/Assets/calendar.png";

                    case "contacts":
                        return "/Assets/contacts.png";

                    case "mail":
                        return "/Assets/mail.png";

                    case "deleted items":
                        return "/Assets/delete.png";

                    case "inbox":
                        return "/Assets/inbox.png";

                    case "journal":
                        return "/Assets/folder.png";

                    case "notes":
                        return "/Assets/notes.png";

                    case "tasks":
                        return "/Assets/task.png";

                    case "search root":
                        return "/Assets/folder.png";

                    default:
                        return "/Assets/folder.png";
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 1781, nameof(GetFolderIconPath));
                return "/Assets/folder.png";
            }
        }
        /// <summary>
        /// Removes every checked PST after a Yes/No confirmation: its RepairedFiles entry, its
        /// tree, the preview when the preview belongs to it, and, when flagged as temporary, the
        /// file itself. A failure on one PST is logged and the loop continues with the next.
        /// </summary>
        private void RemoveFile()
        {
            try
            {
                var selectedNodes = GetCheckedPstNodes();

                if (selectedNodes.Count == 0)
                {
                    MessageBox.Show("Please select at least one PST file.",
                                    CToolDetails.ToolTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                var result = MessageBox.Show(
                    "Are you sure you want to remove the selected PST file(s)?",
                    CToolDetails.ToolTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;

                foreach (var node in selectedNodes.ToList())
                {
                    try
                    {
                        if (node == null)
                            continue;

                        string pstPath = node.PstPath;

                        if (string.IsNullOrWhiteSpace(pstPath))
                            continue;

                        // Read before the node leaves the tree; DeleteTemporaryPst also requires
                        // the path to be in _temporaryPstFiles, so both conditions must hold for a
                        // file to be deleted.
                        bool isTemporaryPst = node.IsTemporaryPst;

                        // Remove only from repaired file collection
                        var repairedItem = RepairedFiles.FirstOrDefault(x =>
                            string.Equals(x.RepairedPath, pstPath, StringComparison.OrdinalIgnoreCase));

                        if (repairedItem != null)
                            RepairedFiles.Remove(repairedItem);

                        // Remove only this PST tree
                        RemoveTreeForPst(pstPath);

                        // Clear preview only if removed PST is currently selected
                        if (SelectedFolder != null &&
                            string.Equals(SelectedFolder.PstPath, pstPath, StringComparison.OrdinalIgnoreCase))
                        {
                            // Going through the setter also resets both counts to zero via
                            // UpdatePstStats; the mail fields are cleared and announced explicitly
                            // because their setters are silent.
                            SelectedFolder = null;
                            PreviewItems.Clear();
                            SelectedMailSubject = string.Empty;
                            SelectedMailFrom = string.Empty;
                            SelectedMailTo = string.Empty;
                            SelectedMailCc = string.Empty;
                            SelectedMailDate = string.Empty;
                            SelectedMailBody = string.Empty;
                            SelectedMailAttachments.Clear();
                            PreviewFolderTitle = string.Empty;

                            OnPropertyChanged(nameof(SelectedFolder));
                            OnPropertyChanged(nameof(PreviewItems));
                            OnPropertyChanged(nameof(SelectedMailSubject));
                            OnPropertyChanged(nameof(SelectedMailFrom));
                            OnPropertyChanged(nameof(SelectedMailTo));
                            OnPropertyChanged(nameof(SelectedMailCc));
                            OnPropertyChanged(nameof(SelectedMailDate));
                            OnPropertyChanged(nameof(SelectedMailBody));
                            OnPropertyChanged(nameof(SelectedMailAttachments));
                            OnPropertyChanged(nameof(PreviewFolderTitle));
                        }
                        // The file is deleted only after its tree and preview are gone, so nothing
                        // in this view model still points at it.
                        if (isTemporaryPst)
                        {
                            DeleteTemporaryPst(pstPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog("Remove PST item failed | " + ex.Message, 1937, nameof(RemoveFile));
                    }
                }

                OnPropertyChanged(nameof(FolderTree));
                OnPropertyChanged(nameof(RepairedFiles));
                OnPropertyChanged(nameof(PreviewItems));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("RemoveFile failed | " + ex.Message, 1957, nameof(RemoveFile));

                MessageBox.Show(
                    "Unable to remove selected PST files.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Returns the checked top-level nodes that have a PstPath and an empty FolderPath, in
        /// FolderTree order, without descending into folders; checked failed-file entries are
        /// included as well.
        /// </summary>
        private List<PstFolderNode> GetCheckedPstNodes()
        {
            try
            {
                var checkedNodes = new List<PstFolderNode>();

                foreach (var node in FolderTree)
                {
                    try
                    {
                        if (node == null)
                            continue;

                        if (!node.IsChecked)
                            continue;

                        if (string.IsNullOrWhiteSpace(node.PstPath))
                            continue;

                        // Only root PST node only
                        if (!string.IsNullOrWhiteSpace(node.FolderPath))
                            continue;

                        checkedNodes.Add(node);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2005, nameof(GetCheckedPstNodes));
                    }
                }

                return checkedNodes;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 2014, nameof(GetCheckedPstNodes));
                return new List<PstFolderNode>();
            }
        }
        /// <summary>
        /// Removes only the first top-level root whose PstPath matches, ignoring case; this is used
        /// both for removal and for replacing a tree before it is added again.
        /// </summary>
        private void RemoveTreeForPst(string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                    return;

                var treeRoot = FolderTree.FirstOrDefault(x =>
                    string.Equals(x.PstPath, pstPath, StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrWhiteSpace(x.FolderPath));

                if (treeRoot != null)
                    FolderTree.Remove(treeRoot);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("RemoveTreeForPst failed | " + ex.Message, 2051, nameof(RemoveTreeForPst));
            }
        }
        /// <summary>
        /// Exports each checked PST in turn, each with its own save dialog; cancelling a dialog
        /// skips only that file. Each file is copied next to the destination under a temporary
        /// name, validated, moved into place and validated again.
        /// </summary>
        private void ExportSelectedPst()
        {
            try
            {
                var selectedNodes = GetCheckedPstNodes();

                if (selectedNodes.Count == 0)
                {
                    MessageBox.Show("Please select at least one PST file.",
                                    "Export PST",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                    return;
                }

                foreach (var node in selectedNodes)
                {
                    try
                    {
                        string? sourcePath = node.PstPath;

                        if (string.IsNullOrWhiteSpace(sourcePath))
                            continue;

                        if (!File.Exists(sourcePath))
                        {
                            MessageBox.Show("Repaired PST file was not found.\n\n" + sourcePath,
                                            "Export PST",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error);
                            continue;
                        }

                        var dialog = new SaveFileDialog
                        {
                            Title = "Choose Export Destination",
                            Filter = "Outlook PST Files (*.pst)|*.pst",
                            DefaultExt = ".pst",
                            AddExtension = true,
                            FileName = Path.GetFileName(sourcePath),
                            OverwritePrompt = true
                        };

                        bool? result = dialog.ShowDialog();

                        if (result != true)
                            continue;

                        string destinationPath = dialog.FileName;

                        // Comparing without regard to case matches Windows path rules and blocks
                        // copying a file onto itself.
                        if (string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show("The export destination cannot be the same as the source PST file.",
                                            "Export PST",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Warning);
                            continue;
                        }

                        string destinationDir =
                            Path.GetDirectoryName(destinationPath) ?? string.Empty;

                        string destinationFileName =
                            Path.GetFileName(destinationPath);

                        // The temporary copy sits in the destination folder, so the later
                        // File.Move is a rename on the same volume. For example, "Backup.pst" is
                        // first written as "." followed by 32 hex digits, "_" and "Backup.pst".
                        string temporaryExportPath = Path.Combine(
                            destinationDir,
                            "." + Guid.NewGuid().ToString("N") + "_" + destinationFileName);

                        try
                        {
                            File.Copy(sourcePath, temporaryExportPath, overwrite: true);

                            // Validating the copy before touching the destination means an
                            // existing file at the destination is kept when validation fails.
                            if (!ValidateExportedPst(temporaryExportPath))
                            {
                                CLogger.GetObject().WriteLog(
                                    "TEMPORARY EXPORTED PST VALIDATION FAILED | " + temporaryExportPath,
                                    2187,
                                    nameof(ExportSelectedPst));

                                MessageBox.Show(
                                    "The repaired PST contains structural data that could not be safely validated for export.\n\nThe export was cancelled to prevent an invalid PST from being opened in Outlook.",
                                    "Export PST",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);

                                try
                                {
                                    if (File.Exists(temporaryExportPath))
                                        File.Delete(temporaryExportPath);
                                }
                                catch (Exception ex)
                                {
                                    CLogger.GetObject().WriteLog(
                                        "Temporary export cleanup failed: " + ex.Message,
                                        2212,
                                        nameof(ExportSelectedPst));
                                }

                                continue;
                            }

                            // The two-argument File.Move throws when the target exists, so the
                            // file the user agreed to overwrite in the save dialog is deleted
                            // first.
                            if (File.Exists(destinationPath))
                                File.Delete(destinationPath);

                            File.Move(temporaryExportPath, destinationPath);

                            // At this point the old destination file is already gone, so a failed
                            // second validation leaves nothing at the destination.
                            if (!ValidateExportedPst(destinationPath))
                            {
                                CLogger.GetObject().WriteLog(
                                    "FINAL EXPORTED PST VALIDATION FAILED | " + destinationPath,
                                    2238,
                                    nameof(ExportSelectedPst));

                                try
                                {
                                    if (File.Exists(destinationPath))
                                        File.Delete(destinationPath);
                                }
                                catch (Exception ex)
                                {
                                    CLogger.GetObject().WriteLog(
                                        "Unable to delete invalid exported PST: " + ex.Message,
                                        2254,
                                        nameof(ExportSelectedPst));
                                }

                                MessageBox.Show(
                                    "The exported PST failed final validation.\n\nThe invalid exported file has been removed.",
                                    "Export PST",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);

                                continue;
                            }
                            CLogger.GetObject().WriteLog(
                                "PST EXPORT SUCCESS | " + destinationPath,
                                2271,
                                nameof(ExportSelectedPst));

                            MessageBox.Show("PST exported successfully.\n\n" + destinationPath,
                                            "Export PST",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Information);
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST export validation/copy failed: " + ex,
                                2287,
                                nameof(ExportSelectedPst));

                            try
                            {
                                if (File.Exists(temporaryExportPath))
                                    File.Delete(temporaryExportPath);
                            }
                            catch (Exception cleanupEx)
                            {
                                CLogger.GetObject().WriteLog(
                                    "Temporary export cleanup failed: " + cleanupEx.Message,
                                    2304,
                                    nameof(ExportSelectedPst));
                            }

                            try
                            {
                                if (File.Exists(destinationPath) && File.Exists(temporaryExportPath))
                                {
                                }
                            }
                            catch (Exception cleanupEx)
                            {
                                CLogger.GetObject().WriteLog(
                                    "Final export cleanup check failed: " + cleanupEx.Message,
                                    2322,
                                    nameof(ExportSelectedPst));
                            }

                            MessageBox.Show(
                                "Unable to safely export this PST file.\n\n" + ex.Message,
                                "Export PST",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);

                            continue;
                        }

                        
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog("Unable to export PST file: " + ex, 2342, nameof(ExportSelectedPst));

                        MessageBox.Show("Unable to export PST file.\n\n" + ex.Message,
                                        "Export PST",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("ExportSelectedPst failed: " + ex, 2359, nameof(ExportSelectedPst));

                MessageBox.Show("Unable to export the selected PST file(s).\n\n" + ex.Message,
                                "Export PST",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Each guard returns without changes; the file is opened through the two-argument FromFile
        /// overload and closed by the using block, and any failure is only logged.
        /// </summary>
        private void SetExportedPstDisplayName(string pstPath, string displayName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                    return;

                if (!File.Exists(pstPath))
                    return;

                if (string.IsNullOrWhiteSpace(displayName))
                    return;

                using (var pst = PersonalStorage.FromFile(pstPath, true))
                {
                    if (pst.Store == null)
                        return;

                    // This changes PST display name/title visible in Outlook
                    pst.Store.ChangeDisplayName(displayName);


                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "Unable to change exported PST display name: " + ex.Message,
                    2407,
                    nameof(SetExportedPstDisplayName));
            }
        }
        /// <summary>
        /// Opens the full message behind a list row from the selected folder's PST, since rows keep
        /// only an entry ID. It uses the HTML body when present, falls back to the plain body, and
        /// collects attachment names before updating the pane on the UI thread.
        /// </summary>
        public async Task LoadSelectedMailAsync(PstPreviewItem? selectedItem)
        {
            try
            {
                if (selectedItem == null)
                    return;

                if (SelectedFolder == null)
                    return;

                string? pstPath = SelectedFolder.PstPath;

                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                    return;

                if (string.IsNullOrWhiteSpace(selectedItem.EntryId))
                    return;

                // The text setters do not notify, so the pane keeps showing the previous message's
                // text until the final notifications; the attachment list, an
                // ObservableCollection, empties at once.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        SelectedMailSubject = string.Empty;
                        SelectedMailFrom = string.Empty;
                        SelectedMailTo = string.Empty;
                        SelectedMailCc = string.Empty;
                        SelectedMailDate = string.Empty;
                        SelectedMailBody = string.Empty;
                        SelectedMailAttachments.Clear();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2456, nameof(LoadSelectedMailAsync));
                    }
                });

                // The UI update is awaited inside the using block, so the PST stays open until the
                // pane has been filled.
                await Task.Run(async () =>
                {
                    try
                    {
                        MapiMessage message;
                        string body;
                        List<string> attachmentNames;

                        using (PersonalStorage pst = PersonalStorage.FromFile(pstPath))
                        {
                            message = pst.ExtractMessage(selectedItem.EntryId);

                            body = message.BodyHtml;

                            if (string.IsNullOrWhiteSpace(body))
                            {
                                body = message.Body ?? string.Empty;
                            }

                            attachmentNames = new List<string>();

                            try
                            {
                                // A name falls back from LongFileName to DisplayName; attachments
                                // with neither are left out, and a failing attachment is logged
                                // and skipped.
                                foreach (MapiAttachment attachment in message.Attachments)
                                {
                                    try
                                    {
                                        string name = attachment.LongFileName;

                                        if (string.IsNullOrWhiteSpace(name))
                                        {
                                            name = attachment.DisplayName;
                                        }

                                        if (!string.IsNullOrWhiteSpace(name))
                                        {
                                            attachmentNames.Add(name);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        CLogger.GetObject().WriteLog(ex.Message, 2497, nameof(LoadSelectedMailAsync));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(ex.Message, 2504, nameof(LoadSelectedMailAsync));
                            }

                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                try
                                {
                                    SelectedMailSubject = message.Subject ?? string.Empty;
                                    SelectedMailFrom = BuildSenderText(message);
                                    SelectedMailTo = message.DisplayTo ?? string.Empty;
                                    SelectedMailCc = message.DisplayCc ?? string.Empty;

                                    SelectedMailDate = string.Empty;

                                    var messageDate = message.DeliveryTime;

                                    // The date comes from DeliveryTime only and stays empty when
                                    // that is MinValue or MaxValue; it is formatted with dashes
                                    // and seconds.
                                    if (messageDate != DateTime.MinValue &&
                                        messageDate != DateTime.MaxValue)
                                    {
                                        SelectedMailDate = messageDate.ToString("dd-MM-yyyy HH:mm:ss");
                                    }

                                    SelectedMailBody = body;

                                    SelectedMailAttachments.Clear();

                                    foreach (string fileName in attachmentNames)
                                    {
                                        SelectedMailAttachments.Add(fileName);
                                    }

                                    OnPropertyChanged(nameof(SelectedMailSubject));
                                    OnPropertyChanged(nameof(SelectedMailFrom));
                                    OnPropertyChanged(nameof(SelectedMailTo));
                                    OnPropertyChanged(nameof(SelectedMailCc));
                                    OnPropertyChanged(nameof(SelectedMailDate));
                                    OnPropertyChanged(nameof(SelectedMailBody));
                                }
                                catch (Exception ex)
                                {
                                    CLogger.GetObject().WriteLog(ex.Message, 2546, nameof(LoadSelectedMailAsync));
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2553, nameof(LoadSelectedMailAsync));
                    }
                });
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 2560, nameof(LoadSelectedMailAsync));
            }
        }
        /// <summary>
        /// Combines the sender's name and address: name N with address A gives "N &lt;A&gt;", an
        /// address alone gives the address, a name alone gives the name, and neither gives an empty
        /// string.
        /// </summary>
        private string BuildSenderText(MapiMessage message)
        {
            try
            {
                string name = message.SenderName ?? string.Empty;
                string address = message.SenderEmailAddress ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(name) &&
                    !string.IsNullOrWhiteSpace(address))
                {
                    return name + " <" + address + ">";
                }

                if (!string.IsNullOrWhiteSpace(address))
                    return address;

                return name;
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Cancels and disposes the preview token source, with each step guarded on its own so that
        /// a failing cancel still lets dispose run, then empties the list. Afterwards
        /// GetPreviewCancellationToken returns CancellationToken.None. Temporary files are handled
        /// separately by CleanupTemporaryPstFiles.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (_cancellationTokenSource != null)
                {
                    try
                    {
                        if (!_cancellationTokenSource.IsCancellationRequested)
                        {
                            _cancellationTokenSource.Cancel();
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2611, nameof(Cleanup));
                    }

                    try
                    {
                        _cancellationTokenSource.Dispose();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2621, nameof(Cleanup));
                    }

                    _cancellationTokenSource = null;
                }

                try
                {
                    PreviewItems.Clear();
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 2634, nameof(Cleanup));
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 2640, nameof(Cleanup));
            }
        }

        /// <summary>
        /// Public entry point for adding a PST. The local token source is never cancelled here, so
        /// the load runs to completion; any exception that reaches this method is logged and shown
        /// to the user.
        /// </summary>
        public async Task AddRepairedPstAsync(string repairedPath , bool isTemporaryPst = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(repairedPath))
                    return;

                if (!File.Exists(repairedPath))
                    return;

                using (var cts = new CancellationTokenSource())
                {
                    await LoadRepairedPstTreeAsync(repairedPath, cts.Token,isTemporaryPst);
                    // Raised after the tree has already been inserted on the dispatcher, for
                    // bindings that listen on the FolderTree property itself.
                    OnPropertyChanged(nameof(FolderTree));
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("AddRepairedPstAsync failed | " + ex.Message, 2673, nameof(AddRepairedPstAsync));

                MessageBox.Show("Unable to load PST.\n\n" + ex.Message,
                                CToolDetails.ToolTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }
        public string VersionStatusText
        {
            get => _versionStatusText;
            set
            {
                try
                {
                    if (_versionStatusText != value)
                    {
                        _versionStatusText = value;
                        OnPropertyChanged(nameof(VersionStatusText));
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 2702, nameof(VersionStatusText));
                }
            }
        }

        /// <summary>
        /// The comparison is by reference; the static Brushes members return the same cached
        /// instance each time, so setting the same colour again raises nothing.
        /// </summary>
        public Brush VersionStatusBrush
        {
            get => _versionStatusBrush;
            set
            {
                try
                {
                    if (_versionStatusBrush != value)
                    {
                        _versionStatusBrush = value;
                        OnPropertyChanged(nameof(VersionStatusBrush));
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 2725, nameof(VersionStatusBrush));
                }
            }
        }
        /// <summary>
        /// Opens the PST, reads the root's name, then reads the name of every top-level subfolder
        /// and the entry ID of every message in it. Any exception makes the result false, and only
        /// top-level folders' messages are read, so the run time grows with their message count.
        /// </summary>
        private bool ValidateExportedPst(string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                    return false;

                if (!File.Exists(pstPath))
                    return false;

                using (PersonalStorage pst = PersonalStorage.FromFile(pstPath, true))
                {
                    if (pst == null)
                        return false;

                    if (pst.RootFolder == null)
                        return false;

                    // trigger root metadata read
                    _ = pst.RootFolder.DisplayName;

                    foreach (FolderInfo folder in pst.RootFolder.GetSubFolders())
                    {
                        try
                        {
                            if (folder == null)
                                continue;

                            _ = folder.DisplayName;

                            foreach (MessageInfo messageInfo in folder.EnumerateMessages())
                            {
                                if (messageInfo == null)
                                    continue;

                                _ = messageInfo.EntryIdString;
                            }
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "Export PST folder validation failed: " + ex.Message,
                                2790,
                                nameof(ValidateExportedPst));

                            return false;
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "Export PST validation failed: " + ex.Message,
                    2805,
                    nameof(ValidateExportedPst));

                return false;
            }
        }
        /// <summary>
        /// Shows a file that could not be processed as a top-level node labelled "name - full
        /// path", for example "box.pst - D:\pst\box.pst", replacing any node for the same path. It
        /// gets no selection handler and no preview. If GetFullPath rejects the path, the raw path
        /// is used.
        /// </summary>
        public async Task AddFailedPstAsync(string failedPstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(failedPstPath))
                    return;

                string fullPath;

                try
                {
                    fullPath = Path.GetFullPath(failedPstPath);
                }
                catch
                {
                    fullPath = failedPstPath;
                }

                string fileName = Path.GetFileName(fullPath);

                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = fullPath;

                string displayName = fileName + " - " + fullPath;

                PstFolderNode failedNode = new PstFolderNode(
                    displayName,
                    string.Empty,
                    fullPath,
                    "FAILED");
                // The empty FolderPath and non-empty PstPath make this node count as a PST root
                // for select-all, checked lists, Remove and Export.
                failedNode.IconPath = "/Assets/outlooknew.png";

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        RemoveTreeForPst(fullPath);
                        FolderTree.Add(failedNode);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message, 2876, nameof(AddFailedPstAsync));
                    }
                });

                OnPropertyChanged(nameof(FolderTree));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 2889, nameof(AddFailedPstAsync));
            }
        }
        /// <summary>
        /// Header text above the message list; only this class can set it, and it is announced only
        /// when it changes.
        /// </summary>
        public string PreviewFolderTitle
        {
            get => _previewFolderTitle;
            private set
            {
                try
                {
                    if (_previewFolderTitle == value)
                        return;

                    _previewFolderTitle = value;
                    OnPropertyChanged(nameof(PreviewFolderTitle));
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 2920, nameof(PreviewFolderTitle));
                }
            }
        }
        /// <summary>
        /// Deletes a file only if it is tracked in _temporaryPstFiles; a file that is already gone
        /// is simply forgotten. On an IOException, which usually means the file is still in use, it
        /// forces a GC and waits for finalizers so that unreleased handles can close, then retries
        /// once.
        /// </summary>
        private void DeleteTemporaryPst(string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                    return;

                if (!_temporaryPstFiles.Contains(pstPath))
                    return;

                if (!File.Exists(pstPath))
                {
                    _temporaryPstFiles.Remove(pstPath);
                    return;
                }

                try
                {
                    File.Delete(pstPath);
                }
                catch (IOException)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    try
                    {
                        File.Delete(pstPath);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "Temporary PST delete retry failed | PST=" + pstPath + " | " + ex.Message,
                            2973,
                            nameof(DeleteTemporaryPst));

                        // A failed retry keeps the path in the set, so a later
                        // CleanupTemporaryPstFiles can try again.
                        return;
                    }
                }

                // The path leaves the set only once the file is confirmed gone; a non-IO failure
                // on the first delete goes to the outer catch and also keeps the path.
                if (!File.Exists(pstPath))
                {
                    _temporaryPstFiles.Remove(pstPath);

                    CLogger.GetObject().WriteLog(
                        "TEMPORARY PST DELETED | PST=" + pstPath,
                        2992,
                        nameof(DeleteTemporaryPst));
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "DeleteTemporaryPst failed | PST=" + pstPath + " | " + ex.Message,
                    3002,
                    nameof(DeleteTemporaryPst));
            }
        }
        /// <summary>
        /// Iterates over a copy because DeleteTemporaryPst removes entries from the set, and
        /// changing a HashSet during foreach throws InvalidOperationException.
        /// </summary>
        public void CleanupTemporaryPstFiles()
        {
            try
            {
                if (_temporaryPstFiles.Count == 0)
                    return;

                foreach (var pstPath in _temporaryPstFiles.ToList())
                {
                    try
                    {
                        DeleteTemporaryPst(pstPath);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "Temporary PST cleanup failed | PST=" + pstPath + " | " + ex.Message,
                            3037,
                            nameof(CleanupTemporaryPstFiles));
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "CleanupTemporaryPstFiles failed | " + ex.Message,
                    3050,
                    nameof(CleanupTemporaryPstFiles));
            }
        }
        /// <summary>
        /// Bound loader flag, set only by RunPstProcessingWithLoaderAsync.
        /// </summary>
        public bool IsPstProcessing
        {
            get => _isPstProcessing;
            private set
            {
                try
                {
                    if (_isPstProcessing == value)
                        return;

                    _isPstProcessing = value;
                    OnPropertyChanged(nameof(IsPstProcessing));
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, 3079, nameof(IsPstProcessing));
                }
            }
        }
        /// <summary>
        /// Shows the loader around an async action: the flag is set, Task.Yield returns control so
        /// the dispatcher can render the change, and the action then runs. The finally clears the
        /// flag even on cancellation, which is rethrown; other errors are logged and shown. A null
        /// action returns before the flag is set.
        /// </summary>
        public async Task RunPstProcessingWithLoaderAsync(Func<Task> processingAction)
        {
            try
            { 

                if (processingAction == null)
                    return;

                IsPstProcessing = true;

                // Give the UI time to show the loader
                await Task.Yield();

                await processingAction();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 3108, nameof(RunPstProcessingWithLoaderAsync));

                MessageBox.Show(
                    "Unable to process PST files.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                IsPstProcessing = false;
            }
        }
        /// <summary>
        /// Previews the first top-level entry, which may be a failed-file node; that is passed to
        /// LoadFolderItemsAsync just like a normal PST root.
        /// </summary>
        public async Task LoadInitialFolderPreviewAsync()
        {
            try
            {
                if (FolderTree == null || FolderTree.Count == 0)
                    return;

                var firstFolder = FolderTree.FirstOrDefault();

                if (firstFolder == null)
                    return;

                await LoadFolderItemsAsync(firstFolder);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog("LoadInitialFolderPreviewAsync failed: " + ex, 3146, nameof(LoadInitialFolderPreviewAsync));
            }
        }
        /// <summary>
        /// Stores the version for SaveAction and Download and sets the labels: Licensed gives green
        /// with Export and Save, Expired gives blue with Upgrade, and any other value gives the
        /// demo text in red with Upgrade.
        /// </summary>
        public void SetVersionStatus(LicenseApi.ToolVersion toolVersion)
        {
            try
            {
                _toolVersion = toolVersion;

                if (toolVersion == LicenseApi.ToolVersion.Licensed)
                {
                    VersionStatusText = "You are using Professional Version.";
                    VersionStatusBrush = Brushes.Green;
                    ExportButtonText = "Export";
                    SaveButtonText = "Save";
                }
                else if (toolVersion == LicenseApi.ToolVersion.Expired)
                {
                    VersionStatusText = "Your license has expired.";
                    VersionStatusBrush = Brushes.Blue;
                    ExportButtonText = "Upgrade";
                    SaveButtonText = "Upgrade";
                }
                else
                {
                    VersionStatusText = "You are using Demo Version.";
                    VersionStatusBrush = Brushes.Red;
                    ExportButtonText = "Upgrade";
                    SaveButtonText = "Upgrade";
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message, 3195, nameof(SetVersionStatus));
            }
        }
    }
}
