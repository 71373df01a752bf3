/*
 * Copies items from the selected PST files into new PST files in a chosen folder. Item-type and
 * date-range filters are optional, demo mode caps each folder at 25 items, and the output can
 * optionally be split by size. The constructor reads the license state, lists the file names, sets
 * the destination to the desktop, wires the commands and loads the source folder trees in the
 * background. Export validates on the UI thread, then on the thread pool sends each source through
 * ExportSinglePst, CreateFilteredPst and CopyFolderRecursive into a temporary file that is renamed
 * or split. The created paths then replace the shown tree with the output trees.
 */
using IxsaTra.Commands;
using IxsaTra.Models;
using IxsaTra.ToolDetails;
using IxsaTra.Views;
using IxsaTra.loggers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Aspose.Email.Storage.Pst;
using Microsoft.Win32;
using LicenseApi;
using Aspose.Email.Mapi;

namespace IxsaTra.ViewModels
{
    /// <summary>
    /// Each settable property raises PropertyChanged through OnPropertyChanged, and the export
    /// pipeline stays private, so the view reaches it only through the four commands.
    /// </summary>
    public class ExportViewModel : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Source PST nodes chosen before the window opened. The constructor replaces null with an
        /// empty list, so this is never null afterwards. Both the tree loader and the background
        /// export read it, and both skip null entries and blank or missing paths.
        /// </summary>
        private readonly List<PstFolderNode> _selectedPstNodes;
        /// <summary>
        /// Owner for the date-range dialog, so the dialog opens centered on this window.
        /// </summary>
        private readonly Window _ownerWindow;

        private bool _isDateRange;
        private bool _isMail;
        private bool _isCalendar;
        private bool _isContact;
        private bool _isTask;
        private bool _isNote;
        private bool _isJournal;

        private DateTime? _startDate;
        private DateTime? _endDate;

        private bool _isExporting;
        /// <summary>
        /// Set in the constructor and read again at the start of each export. A Demo value turns on
        /// the 25-item cap and the confirmation prompt in ExportAsync.
        /// </summary>
        private ToolVersion _toolVersion;
        private bool _isSplitPst;
        /// <summary>
        /// Default split threshold. With the default unit it means 100 MB, which ConvertToBytes
        /// turns into 104,857,600 bytes.
        /// </summary>
        private double _splitSize = 100;
        private string _splitSizeUnit = "MB";
        private string _destinationPath = string.Empty;
        private DateRangeItem? _selectedDateRange;
        
        /// <summary>
        /// Starts as Upgrade and becomes Export only when the constructor finds a Full license.
        /// ExportAsync reads the license again but does not refresh this text.
        /// </summary>
        private string _exportButtonText = "Upgrade";
        private bool _isCategoriesEnabled;
        private int MaxItemsPerFolder =>
        _toolVersion == ToolVersion.Demo ? 25 : int.MaxValue;

        public bool IsExporting
        {
            get => _isExporting;
            set
            {
                if (_isExporting == value)
                {
                    return;
                }
                _isExporting = value;
                OnPropertyChanged(nameof(IsExporting));
            }
        }

        public string ExportButtonText
        {
            get => _exportButtonText;
            set
            {
                if (_exportButtonText != value)
                {
                    _exportButtonText = value;
                    OnPropertyChanged(nameof(ExportButtonText));
                }
            }
        }
        #endregion

        #region Properties

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsSplitPst
        {
            get => _isSplitPst;
            set
            {
                if (_isSplitPst == value)
                {
                    return;
                }
                _isSplitPst = value;
                OnPropertyChanged(nameof(IsSplitPst));
            }
        }

        /// <summary>
        /// Unlike most setters here, this one has no equality check, so every assignment raises a
        /// notification. ExportAsync rejects zero or negative values only when splitting is on.
        /// </summary>
        public double SplitSize
        {
            get => _splitSize;
            set
            {
                _splitSize = value;
                OnPropertyChanged(nameof(SplitSize));
            }
        }

        public string SplitSizeUnit
        {
            get => _splitSizeUnit;
            set
            {
                if (_splitSizeUnit == value)
                {
                    return;
                }
                _splitSizeUnit = value;
                OnPropertyChanged(nameof(SplitSizeUnit));
            }
        }

        public bool IsDateRange
        {
            get => _isDateRange;
            set
            {
                _isDateRange = value;
                OnPropertyChanged(nameof(IsDateRange));
            }
        }

        public bool IsMail
        {
            get => _isMail;
            set
            {
                _isMail = value;
                OnPropertyChanged(nameof(IsMail));
            }
        }

        public bool IsCalendar
        {
            get => _isCalendar;
            set
            {
                _isCalendar = value;
                OnPropertyChanged(nameof(IsCalendar));
            }
        }

        public bool IsContact
        {
            get => _isContact;
            set
            {
                _isContact = value;
                OnPropertyChanged(nameof(IsContact));
            }
        }

        public bool IsTask
        {
            get => _isTask;
            set
            {
                _isTask = value;
                OnPropertyChanged(nameof(IsTask));
            }
        }

        public bool IsNote
        {
            get => _isNote;
            set
            {
                _isNote = value;
                OnPropertyChanged(nameof(IsNote));
            }
        }

        public bool IsJournal
        {
            get => _isJournal;
            set
            {
                _isJournal = value;
                OnPropertyChanged(nameof(IsJournal));
            }
        }

        public DateTime? StartDate
        {
            get => _startDate;
            set
            {
                _startDate = value;
                OnPropertyChanged(nameof(StartDate));
            }
        }

        public DateTime? EndDate
        {
            get => _endDate;
            set
            {
                _endDate = value;
                OnPropertyChanged(nameof(EndDate));
            }
        }

        public string DestinationPath
        {
            get => _destinationPath;
            set
            {
                _destinationPath = value;
                OnPropertyChanged(nameof(DestinationPath));
            }
        }

        /// <summary>
        /// Ranges added through AddDateRange. An item passes the date filter when its date falls
        /// inside any one of them, so overlapping ranges change nothing.
        /// </summary>
        public ObservableCollection<DateRangeItem> DateRanges { get; } = new();

        public DateRangeItem? SelectedDateRange
        {
            get => _selectedDateRange;
            set
            {
                if (_selectedDateRange == value)
                {
                    return;
                }
                _selectedDateRange = value;
                OnPropertyChanged(nameof(SelectedDateRange));
            }
        }
        
        /// <summary>
        /// File names only, filled once in the constructor; nothing in the class changes it
        /// afterwards.
        /// </summary>
        public ObservableCollection<string> SelectedPstNames { get; } = new();
        /// <summary>
        /// Holds the source PST trees after the background load at construction, and the trees of
        /// the created files after an export that made files. Both writers clear it first and fill
        /// it on the UI thread.
        /// </summary>
        public ObservableCollection<PstFolderNode> OutputFolderTree { get; } = new();

        /// <summary>
        /// Turning this on ticks every item type, so the filter starts out allowing everything.
        /// Turning it off leaves the type flags as they are and only stops ExportAsync from
        /// applying them.
        /// </summary>
        public bool IsCategoriesEnabled
        {
            get => _isCategoriesEnabled;
            set
            {
                if (_isCategoriesEnabled == value)
                {
                    return;
                }

                _isCategoriesEnabled = value;

                if (value)
                {
                    IsMail = true;
                    IsCalendar = true;
                    IsContact = true;
                    IsTask = true;
                    IsNote = true;
                    IsJournal = true;
                }

                OnPropertyChanged(nameof(IsCategoriesEnabled));
            }
        }
        #endregion


        #region Commands

        public ICommand AddDateRangeCommand { get; }
        public ICommand RemoveDateRangeCommand { get; }
        public ICommand BrowseDestinationCommand { get; }
        public ICommand ExportCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Failures inside the per-node loop are logged and skipped. Any other failure is logged
        /// and rethrown, so the caller never receives a half-built object.
        /// </summary>
        public ExportViewModel(List<PstFolderNode> selectedPstNodes, Window ownerWindow)
        {
            try
            {
                // Null is replaced here so the loops and Count checks below need no null test for
                // the list itself.
                _selectedPstNodes = selectedPstNodes ?? new List<PstFolderNode>();
                _ownerWindow = ownerWindow;

                // The license status chosen here only sets the button text. ExportAsync repeats
                // the same query, and that later query is what applies the demo cap and the module
                // checks.
                LicenseController licenseController = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                _toolVersion = licenseController.GetLicenceStatus(150000);
                if (_toolVersion == ToolVersion.Full)
                {
                    ExportButtonText = "Export";
                }
                else
                {
                    ExportButtonText = "Upgrade";
                }

                // Only the file name is listed. A blank PstPath adds no entry, while a file that
                // no longer exists is still listed here, unlike in the tree loader, which checks
                // for it.
                foreach (PstFolderNode node in _selectedPstNodes)
                {
                    try
                    {
                        if (node is null)
                        {
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(node.PstPath))
                        {
                            SelectedPstNames.Add(Path.GetFileName(node.PstPath));
                        }
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject()
                            .WriteLog(
                            "Selected PST initialization failed: " + ex,
                            300);
                    }
                }

                // Default destination. BrowseDestination falls back to the same folder when the
                // current path no longer exists.
                DestinationPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                // The date-range commands pass the command parameter through, which lets
                // RemoveDateRange act on a specific row. The other two commands ignore it.
                AddDateRangeCommand = new RelayCommand(AddDateRange);
                RemoveDateRangeCommand = new RelayCommand(RemoveDateRange);
                BrowseDestinationCommand = new RelayCommand(_ => BrowseDestination());
                // ExportAsync catches its own failures and resets IsExporting in its finally
                // block.
                ExportCommand = new RelayCommand(async _ => await ExportAsync());


                _ = LoadSelectedPstTreeAsync(); //_ because we do not need to wait for this because it is in background
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                    "ExportViewModel initialization failed: " + ex,
                    332);
                // Rethrown after logging so the code that creates this object sees the failure.
                throw;
            }
        }
        #endregion


        #region Private Methods

       
        /// <summary>
        /// Builds one tree per distinct, existing source PST on the thread pool, then swaps the
        /// trees into OutputFolderTree on the UI thread. The constructor does not await this, so
        /// every failure is logged instead of thrown, leaving the tree unchanged or partly filled.
        /// </summary>
        private async Task LoadSelectedPstTreeAsync()
        {
            try
            {
                if (_selectedPstNodes is null || _selectedPstNodes.Count == 0)
                {
                    return;
                }

                // Paths are compared without case, so the same file listed twice in different
                // casing is opened only once. Missing files are dropped before any work starts.
                List<string> pstFiles = _selectedPstNodes
                    .Where(x =>
                        x is not null &&
                        !string.IsNullOrWhiteSpace(x.PstPath) &&
                        File.Exists(x.PstPath))
                    .Select(x => x.PstPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (pstFiles.Count == 0)
                {
                    return;
                }

                // Opening PST files is kept off the UI thread. A PST that fails to load is logged
                // and left out, and the rest still load.
                List<PstFolderNode> nodes = await Task.Run(() =>
                {
                    try
                    {
                        List<PstFolderNode> loadedNodes = new();

                        foreach (string singlePstPath in pstFiles)
                        {
                            try
                            {
                                PstFolderNode? pstNode =
                                    BuildOutputPstTree(singlePstPath);

                                if (pstNode is not null)
                                {
                                    loadedNodes.Add(pstNode);
                                }
                            }
                            catch (Exception ex)
                            {
                                loggers.CLogger.GetObject()
                                    .WriteLog(
                                        "Selected PST Tree load failed: " +
                                        singlePstPath + " | " + ex,
                                        391,
                                        nameof(LoadSelectedPstTreeAsync));
                            }
                        }

                        return loadedNodes;
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject()
                            .WriteLog(
                                "Selected PST Tree creation failed: " + ex,
                                403,
                                nameof(LoadSelectedPstTreeAsync));

                        return new List<PstFolderNode>();
                    }
                });

                // A WPF-bound ObservableCollection must be changed on the dispatcher thread, hence
                // the switch back to it before Clear and Add.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        OutputFolderTree.Clear();

                        foreach (PstFolderNode node in nodes)
                        {
                            OutputFolderTree.Add(node);
                        }
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject()
                            .WriteLog(
                                "OutputFolderTree update failed: " + ex,
                                425,
                                nameof(LoadSelectedPstTreeAsync));
                    }
                });
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                        "LoadSelectedPstTreeAsync failed: " + ex,
                        433,
                        nameof(LoadSelectedPstTreeAsync));
            }
        }


        /// <summary>
        /// Opens the modal range dialog and adds one range when the user confirms; the parameter is
        /// not used.
        /// </summary>
        private void AddDateRange(object? parameter)
        {
            try
            {
                DateRangeDialog dialog = new()
                {
                    Owner = _ownerWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                // ShowDialog returns null or false when the dialog closes without confirming, and
                // anything but true adds nothing.
                bool? result = dialog.ShowDialog();

                if (result != true)
                {
                    return;
                }

                // The times of day are dropped here. IsDateAllowed later widens the end to the
                // last tick of its day, so a range with start day S and end day E covers S 00:00
                // through E 23:59:59.9999999.
                DateTime startDate = dialog.StartDate.Date;
                DateTime endDate = dialog.EndDate.Date;

                // Equal days are rejected, so the shortest range that can be added spans two
                // calendar days.
                if (endDate <= startDate)
                {
                    MessageBox.Show(
                        "End date must be greater than start date.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                DateRanges.Add(new DateRangeItem(startDate, endDate));
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                    "AddDateRange failed: " + ex,
                    477,
                    nameof(AddDateRange));

                MessageBox.Show(
                    "Unable to add date range.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Removes the range passed as the command parameter, or the selected range when no
        /// DateRangeItem was passed.
        /// </summary>
        private void RemoveDateRange(object? parameter)
        {
            try
            {
                // The as cast yields null for any other parameter type, which then falls back to
                // the selection.
                DateRangeItem? range = parameter as DateRangeItem ?? SelectedDateRange;

                if (range is null)
                {
                    MessageBox.Show(
                        "Please select a date range to remove.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                DateRanges.Remove(range);
                // Cleared so the selection does not keep pointing at a removed item.
                SelectedDateRange = null;

                // The collection raises its own change event on Remove. This call also notifies
                // bindings on the DateRanges property itself, which still holds the same
                // collection instance.
                OnPropertyChanged(nameof(DateRanges));
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                    "RemoveDateRange failed: " + ex,
                    521,
                    nameof(RemoveDateRange));

                MessageBox.Show(
                    "Unable to remove the selected date range.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the user pick a folder. Cancelling leaves DestinationPath unchanged, and a failure
        /// is only logged.
        /// </summary>
        private void BrowseDestination()
        {
            try
            {
                OpenFolderDialog dialog = new()
                {
                    Title = "Select Export Destination",
                    InitialDirectory = Directory.Exists(DestinationPath)
                        ? DestinationPath
                        : Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                bool? result = dialog.ShowDialog();

                if (result == true)
                {
                    // The chosen folder replaces the destination. ExportAsync still checks that
                    // the folder exists before it exports.
                    DestinationPath = dialog.FolderName;
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                    "BrowseDestination failed: " + ex,
                    558,
                    nameof(BrowseDestination));
            }
        }

        /// <summary>
        /// Checks the license, the inputs and demo consent on the UI thread, then runs the whole
        /// export on the thread pool. It then shows the created files in the tree and reports how
        /// many were made. Any exception is logged and shown in a message box, and the running flag
        /// is reset in finally.
        /// </summary>
        private async Task ExportAsync()
        {
            // This blocks a second export while one runs. It stands outside the try, so the
            // finally of the call that returns here does not clear the running export's flag.
            if (IsExporting)
            {
                return;
            }

            try
            {
                // The license is read again here, so a change made while the window is open takes
                // effect on the next export, and the refreshed _toolVersion decides demo mode
                // below.
                LicenseController licenseController = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                ToolVersion toolVersion = licenseController.GetLicenceStatus(150000);
                _toolVersion = toolVersion;

                if (toolVersion == ToolVersion.Full)
                {
                   // Only a Full license checks the module status. A Demo run skips this check and
                   // continues with the item cap instead.
                   ModuleStatus status = licenseController.GetModuleStatus(CToolDetails.ModuleId, CToolDetails.ModuleName);

                    if (status == ModuleStatus.Expired)
                    {
                        MessageBox.Show(
                           "Your Solrevo PST Repair license is no longer valid. Please renew your license to continue using the Software.",
                           CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }

                    // A Trial module status also stops the export here, the same as Expired, but
                    // with a different message.
                    if (status == ModuleStatus.Trial)
                    {
                        MessageBox.Show(
                            "Renew now to restore full access and continue repair PST file(s) without interruption.",
                            CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;

                    }
                }

                // Validation runs in this order and stops at the first failure, each with its own
                // message: selection, destination, split size, at least one date range, then the
                // order of each range.
                if (_selectedPstNodes is null || _selectedPstNodes.Count == 0)
                {
                    MessageBox.Show(
                        "No PST file is selected.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The folder's existence is checked only here. The background steps read
                // DestinationPath directly while they run.
                if (string.IsNullOrWhiteSpace(DestinationPath) || !Directory.Exists(DestinationPath))
                {
                    MessageBox.Show(
                        "Please select a valid destination folder.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }


                // Only the sign is checked here. A unit that ConvertToBytes does not know still
                // passes, and later makes SplitPstBySize log an invalid size and return no files.
                if (IsSplitPst && SplitSize <= 0)
                {
                    MessageBox.Show(
                        "Please enter a valid split size.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                if (IsDateRange && DateRanges.Count == 0)
                {
                    MessageBox.Show(
                        "Please add at least one date range.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Ranges from AddDateRange already meet this rule, so this only matters for ranges
                // put into the public collection some other way.
                if (IsDateRange &&
                    DateRanges.Any(x => x.EndDate <= x.StartDate))
                {
                    MessageBox.Show(
                        "Every end date must be greater than its start date.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // If the category switch is on but every type is unticked, this stays false and
                // all item types are exported rather than none.
                bool categoryFilterEnabled =
                    IsCategoriesEnabled &&
                    (IsMail || IsCalendar || IsContact || IsTask || IsNote || IsJournal);

                // Demo mode follows the license read at the start of this call.
                bool isDemo = _toolVersion == ToolVersion.Demo;

                if (isDemo)
                {
                    MessageBoxResult result = MessageBox.Show(
                        "You are using the Demo version. Only 25 items per folder will be exported for each PST.\n\nDo you want to continue?",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information);

                    if (result != MessageBoxResult.OK)
                    {
                        return;
                    }
                }

                // Set only after every check and the demo prompt have passed, so an early return
                // leaves it false and the finally block resets a flag that is already false.
                IsExporting = true;

                // Debug log for Split settings
                loggers.CLogger.GetObject()
                    .WriteLog(
                     $"EXPORT SETTINGS: " +
                     $"IsSplitPst={IsSplitPst}, " +
                     $"SplitSize={SplitSize}, " +
                     $"SplitSizeUnit={SplitSizeUnit}",
                     731,
                     nameof(ExportAsync));

                // Split variables
                bool useSplitPst = IsSplitPst;
                double splitSize = SplitSize;
                string splitSizeUnit = SplitSizeUnit;

                // The split settings are copied into locals before Task.Run, so the background
                // work uses the values from when Export was pressed. The date filter and
                // DestinationPath, by contrast, are read from the properties while the work runs.
                List<string> createdFiles = await Task.Run(() =>
                    ExportAllPstFiles(
                        categoryFilterEnabled,
                        isDemo,
                        useSplitPst,
                        splitSize,
                        splitSizeUnit));

                // Counts files, not sources: one PST split into three parts adds three.
                int exportedFileCount = createdFiles.Count;
         
                if (createdFiles.Count > 0)
                {
                    // Awaited before the summary, so the tree already shows the created files when
                    // the message appears.
                    await LoadOutputFolderTreeAsync(createdFiles);
                    MessageBox.Show(
                        "PST export completed successfully.\n\n" +
                        $"Created files: {exportedFileCount}",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        "No PST file was created.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }                  
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                    "ExportAsync failed: " + ex,
                    770,
                    nameof(ExportAsync));

                MessageBox.Show(
                    "Unable to export PST.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path that got past the guard above, including early returns and
                // exceptions.
                IsExporting = false;
            }
        }
        /// <summary>
        /// Exports each selected PST in list order and gathers every file created. A failing source
        /// is logged and skipped, so a partial result is still returned. Duplicate paths are not
        /// merged here: a file listed twice is exported twice, under two names from
        /// GetRepairedPstName.
        /// </summary>
        private List<string> ExportAllPstFiles(
            bool categoryFilterEnabled,
            bool isDemo,
            bool isSplitPst,
            double splitSize,
            string splitSizeUnit)
        {
            try
            {
                List<string> createdFiles = new();

                foreach (PstFolderNode selectedNode in _selectedPstNodes)
                {
                    try
                    {
                        // Null, blank and missing sources are skipped without a log entry.
                        if (selectedNode is null ||
                            string.IsNullOrWhiteSpace(selectedNode.PstPath))
                        {
                            continue;
                        }

                        if (!File.Exists(selectedNode.PstPath))
                        {
                            continue;
                        }

                        List<string> exportedFiles = ExportSinglePst(
                            selectedNode.PstPath,                            
                            categoryFilterEnabled,
                            isDemo,
                            isSplitPst,
                            splitSize,
                            splitSizeUnit);

                     // ExportSinglePst returns an empty list on failure, so such a source adds
                     // nothing.
                     if (exportedFiles != null && exportedFiles.Count > 0)
                     {
                            createdFiles.AddRange(exportedFiles);
                     }
                     
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject()
                            .WriteLog(
                                "PST export failed: " +
                                selectedNode?.PstPath +
                                " | " + ex,
                                829,
                                nameof(ExportAllPstFiles));
                    }
                }

                return createdFiles;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                    "ExportAllPstFiles failed: " + ex,
                    841,
                    nameof(ExportAllPstFiles));

                return new List<string>();
            }
        }

        /// <summary>
        /// Filters one source into a temporary PST in DestinationPath, then either renames it to
        /// the final name or splits it into parts and deletes it. Returns the created paths, or an
        /// empty list if any step throws.
        /// </summary>
        private List<string> ExportSinglePst(
            string sourcePstPath,            
            bool categoryFilterEnabled,
            bool isDemo,
            bool isSplitPst,
            double splitSize,
            string splitSizeUnit)
        {
            try
            {
                string sourceName = Path.GetFileNameWithoutExtension(sourcePstPath);
                // For source Inbox.pst at 14:05:09 this is Inbox.repaired140509.pst. In split mode
                // only its stem is used, as the prefix of the part files.
                string repairedPstName = GetRepairedPstName(sourcePstPath);

                // A new GUID on each call keeps temporary names from colliding with each other or
                // with output files. For source Inbox.pst the name has the form .<32 hex
                // digits>_Inbox_filtered.pst.
                string tempFilteredPstPath = Path.Combine(
                    DestinationPath,
                    "." + Guid.NewGuid().ToString("N") + "_" + sourceName + "_filtered.pst");

                // Makes sure the create step finds no file at that path.
                if (File.Exists(tempFilteredPstPath))
                {
                    File.Delete(tempFilteredPstPath);
                }

                // Throws after deleting its partial file if the copy fails, which sends this
                // method to its catch and an empty result.
                CreateFilteredPst(
                    sourcePstPath,
                    tempFilteredPstPath,
                    categoryFilterEnabled,
                    isDemo);

                // Without splitting, the temporary file itself becomes the output, so no second
                // copy is written.
                if (!isSplitPst)
                {
                    string outputPath = Path.Combine(DestinationPath, repairedPstName);

                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }

                    // Any file with the final name was deleted just before, because File.Move
                    // throws when the target already exists.
                    File.Move(tempFilteredPstPath, outputPath);

                    try
                    {
                        // The store still carries the temporary file's name. Reopening the moved
                        // file renames the store to the final file's stem. A failure here is only
                        // logged, and the file is still returned.
                        using (PersonalStorage outputPst = PersonalStorage.FromFile(outputPath, true))
                        {
                            outputPst.Store.ChangeDisplayName(
                                Path.GetFileNameWithoutExtension(outputPath));
                        }
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject()
                            .WriteLog(
                                "PST display name update failed: " +
                                outputPath + " | " + ex,
                                919,
                                nameof(ExportSinglePst));
                    }

                    return new List<string> { outputPath };
                }

                // The parts use the final name's stem as their prefix, so for
                // Inbox.repaired140509.pst they match Inbox.repaired140509_part*.pst.
                List<string> splitFiles = SplitPstBySize(
                    tempFilteredPstPath,
                    Path.GetFileNameWithoutExtension(repairedPstName),
                    splitSize,
                    splitSizeUnit);

                // The temporary file is removed whether or not any parts were made; an empty part
                // list means this source produced nothing.
                TryDeleteFile(tempFilteredPstPath);

                return splitFiles;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                    "ExportSinglePst failed: " + ex,
                    945,
                    nameof(ExportSinglePst));

                return new List<string>();
            }
        }

        /// <summary>
        /// Writes a new Unicode-format PST at outputPath holding a filtered copy of sourcePath's
        /// folders. On failure the partial file is deleted and the exception is rethrown for
        /// ExportSinglePst to catch.
        /// </summary>
        private void CreateFilteredPst(
            string sourcePath,
            string outputPath,
            bool categoryFilterEnabled,            
            bool isDemo)
        {
            try
            {
                // Both stores are disposed before ExportSinglePst moves or splits the output file.
                using (PersonalStorage sourcePst = PersonalStorage.FromFile(sourcePath))
                using (PersonalStorage targetPst = PersonalStorage.Create(
                    outputPath,
                    FileFormatVersion.Unicode))
                {
                    // Named after the temporary file for now; ExportSinglePst renames the store
                    // only when the output is not split.
                    targetPst.Store.ChangeDisplayName(Path.GetFileNameWithoutExtension(outputPath));

                    // Copying starts at the source root, whose own messages are not copied; its
                    // subfolders are recreated under the target root.
                    CopyFolderRecursive(
                        sourcePst,
                        sourcePst.RootFolder,
                        targetPst.RootFolder,                       
                        categoryFilterEnabled,
                       isDemo);
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                    "CreateFilteredPst failed: " + ex,
                    984,
                    nameof(CreateFilteredPst));

                TryDeleteFile(outputPath);
                throw;
            }
        }

        /// <summary>
        /// Copies sourceFolder's subfolders depth-first into targetParent, each with its filtered
        /// messages. A message that fails is skipped, and a folder that fails is skipped along with
        /// everything under it. Any other failure ends this level's loop with a log entry.
        /// </summary>
        private void CopyFolderRecursive(
            PersonalStorage sourcePst,
            FolderInfo? sourceFolder,
            FolderInfo? targetParent,
            bool categoryFilterEnabled,
            bool isDemo)
        {
            try
            {
                if (sourceFolder == null || targetParent == null)
                {
                    return;
                }

                // Only messages in subfolders, at any depth, pass through here, never those in the
                // starting folder itself.
                foreach (FolderInfo childFolder in sourceFolder.GetSubFolders())
                {
                    try
                    {
                        if (childFolder == null)
                        {
                            continue;
                        }

                        // The folder is created with the source's name and container class even
                        // when every message in it is filtered out, so the output keeps the
                        // source's folder layout.
                        FolderInfo createdFolder = targetParent.AddSubFolder(
                            childFolder.DisplayName,
                            childFolder.ContainerClass);

                        // Counts messages actually added to this folder. It restarts for each
                        // folder, so the demo cap is 25 per folder, not per file.
                        int msgCount = 0;

                        foreach (MessageInfo messageInfo in childFolder.EnumerateMessages())
                        {
                            try
                            {
                                // Filtered-out and failed messages do not advance the count.
                                // Example: of 40 messages with 10 filtered out, 25 are copied and
                                // the rest are never read.
                                if (isDemo && msgCount >= 25)
                                {
                                    break;
                                }

                                // Each message is read in full from the source before any filter
                                // runs, since the filters need its type and dates.
                                MapiMessage? message = sourcePst.ExtractMessage(messageInfo);

                                if (message == null)
                                {
                                    continue;
                                }

                                if (categoryFilterEnabled &&
                                    !IsCategoryAllowed(message))
                                {
                                    continue;
                                }

                                // IsDateRange is read from the property on the worker thread, once
                                // for every message.
                                if (IsDateRange &&
                                    !IsDateAllowed(message))
                                {
                                    continue;
                                }

                                // The target folder takes the converted item. A message that
                                // cannot be converted is skipped and does not count toward the
                                // cap.
                                IMapiMessageItem? item = message.ToMapiMessageItem();
                                if (item == null)
                                {
                                    continue;
                                }

                                createdFolder.AddMapiMessageItem(item);
                                msgCount++;
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject()
                                    .WriteLog(
                                            "Message export skipped: " + ex.Message,
                                            1073,
                                            nameof(CopyFolderRecursive));
                            }
                        }

                        // Recurses into the source child and the new target folder, so the output
                        // nesting mirrors the source and the recursion depth equals the folder
                        // depth.
                        CopyFolderRecursive(
                            sourcePst,
                            childFolder,
                            createdFolder,                           
                            categoryFilterEnabled,
                            isDemo);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject()
                            .WriteLog(
                                "Folder export skipped: " + ex.Message,
                                1088,
                                nameof(CopyFolderRecursive));
                    }
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                    "CopyFolderRecursive failed: " + ex,
                    1096,
                    nameof(CopyFolderRecursive));
            }
        }

        /// <summary>
        /// Maps the message's item type to its tick box. Any type outside these six is dropped
        /// whenever the category filter is active.
        /// </summary>
        private bool IsCategoryAllowed(MapiMessage message)
        {
            if (message == null)
            {
                return false;
            }

            return message.SupportedType switch
            {
                MapiItemType.Message => IsMail,
                MapiItemType.Calendar => IsCalendar,
                MapiItemType.Contact => IsContact,
                MapiItemType.Task => IsTask,
                MapiItemType.StickyNote => IsNote,
                MapiItemType.Journal => IsJournal,
                _ => false
            };
        }

        /// <summary>
        /// An item passes if its date lies inside at least one range. Items with no usable date are
        /// dropped whenever the date filter is on.
        /// </summary>
        private bool IsDateAllowed(MapiMessage message)
        {
            try
            {
                DateTime itemDate = GetItemDate(message);

                if (itemDate == DateTime.MinValue)
                {
                    return false;
                }

                // A copy is read, since the list may change on the UI thread while this runs.
                foreach (DateRangeItem range in DateRanges.ToArray())
                {
                    var startDate = range.StartDate.Date;
                    // Widens the end to the last tick of that day, so the end day is included.
                    // Example: end day E becomes E 23:59:59.9999999, and an item delivered at E
                    // 18:30 passes.
                    var endDate = range.EndDate.Date.AddDays(1).AddTicks(-1);

                    if (itemDate >= startDate && itemDate <= endDate)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                    .WriteLog(
                        "IsDateAllowed failed: " + ex.Message,
                        1157,
                        nameof(IsDateAllowed));
                return false;
            }
        }
        /// <summary>
        /// Takes the delivery time, else the client submit time, else MinValue, which IsDateAllowed
        /// treats as no date.
        /// </summary>
        private DateTime GetItemDate(MapiMessage message)
        {
            try
            {
                if (message == null)
                {
                    return DateTime.MinValue;
                }

                // The checks below treat DateTime.MinValue as an unset value.
                DateTime deliveryTime = message.DeliveryTime;
                DateTime submitTime = message.ClientSubmitTime;

                if (deliveryTime != DateTime.MinValue)
                {
                    return deliveryTime;
                }

                if (submitTime != DateTime.MinValue)
                {
                    return submitTime;
                }

                return DateTime.MinValue;
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                    .WriteLog(
                        "GetItemDate failed: " + ex.Message,
                        1195,
                        nameof(GetItemDate));
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Splits the filtered PST by the given size into parts in DestinationPath, named with the
        /// sourceName_part prefix, and returns their paths sorted by name. A missing source, an
        /// invalid size or any failure is logged and gives an empty list.
        /// </summary>
        private List<string> SplitPstBySize(
            string sourcePstPath,
            string sourceName,
            double splitSize,
            string splitSizeUnit)
        {
            List<string> files = new();

            try
            {
                if (string.IsNullOrWhiteSpace(sourcePstPath) || !File.Exists(sourcePstPath))
                {
                    CLogger.GetObject().WriteLog(
                        "SplitPstBySize: source PST not found: " + sourcePstPath,
                        1213,
                        nameof(SplitPstBySize));
                    return files;
                }

                // Zero covers both a non-positive value and an unknown unit. A size too large for
                // a long throws in ConvertToBytes and lands in the catch below.
                long splitSizeBytes = ConvertToBytes(splitSize, splitSizeUnit);
                if (splitSizeBytes <= 0)
                {
                    CLogger.GetObject().WriteLog(
                        "SplitPstBySize: invalid split size.",
                        1227,
                        nameof(SplitPstBySize));
                    return files;
                }

                // Creates the folder if it is missing and does nothing when it exists.
                Directory.CreateDirectory(DestinationPath);

                // Old parts with the same prefix are deleted first, because the result list is
                // later built from the same pattern. A part that cannot be deleted is logged and
                // may still appear in that list.
                foreach (string oldFile in Directory.GetFiles(
                    DestinationPath,
                    sourceName + "_part*.pst"))
                {
                    try
                    {
                        File.Delete(oldFile);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "Unable to delete old split file: " + oldFile + " | " + ex.Message,
                            1246,
                            nameof(SplitPstBySize));
                    }
                }

                FileInfo sourceFileInfo = new FileInfo(sourcePstPath);

                // A file at or below the limit is copied as a single part1 instead of going
                // through SplitInto. Example: an 80 MB filtered file with a 100 MB limit gives one
                // file, name_part1.pst.
                if (sourceFileInfo.Length <= splitSizeBytes)
                {
                    string singleSplitFile = Path.Combine(
                        DestinationPath,
                        sourceName + "_part1.pst");

                    // Overwrites any file of that name; ExportSinglePst still deletes the
                    // temporary source afterwards.
                    File.Copy(sourcePstPath, singleSplitFile, true);

                    if (File.Exists(singleSplitFile) && new FileInfo(singleSplitFile).Length > 0)
                    {
                        files.Add(singleSplitFile);
                    }

                    return files;
                }

                // The library writes the parts into DestinationPath with the given prefix and does
                // not return their names, so they are found by the search below.
                using (PersonalStorage sourcePst = PersonalStorage.FromFile(sourcePstPath))
                {
                    sourcePst.SplitInto(
                        splitSizeBytes,
                        sourceName + "_part",
                        DestinationPath);
                }

                // Zero-length files and files whose length cannot be read are left out, and the
                // rest are ordered by path text.
                files = Directory.GetFiles(
                        DestinationPath,
                        sourceName + "_part*.pst",
                        SearchOption.TopDirectoryOnly)
                    .Where(File.Exists)
                    .Where(path =>
                    {
                        try
                        {
                            return new FileInfo(path).Length > 0;
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .OrderBy(path => path)
                    .ToList();

                // Logs each part's size in MB. A failure here is ignored and does not drop the
                // part from the result.
                foreach (string file in files)
                {
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        double sizeMb = info.Length / (1024.0 * 1024.0);

                        CLogger.GetObject().WriteLog(
                            $"Split output: {Path.GetFileName(file)} | {sizeMb:F2} MB",
                            1324,
                            nameof(SplitPstBySize));
                    }
                    catch
                    {
                    }
                }

                // An empty result is logged but still returned, so the caller counts zero files
                // for this source.
                if (files.Count == 0)
                {
                    CLogger.GetObject().WriteLog(
                        "SplitPstBySize: Aspose did not create any PST parts.",
                        1336,
                        nameof(SplitPstBySize));
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "SplitPstBySize failed: " + ex,
                    1342,
                    nameof(SplitPstBySize));
            }

            return files;
        }

        /// <summary>
        /// Returns the byte count for a size in MB or GB, using steps of 1024, and matches the unit
        /// without regard to case. A non-positive value, or a null or unknown unit, gives 0.
        /// Example: 1.5 GB is 1,610,612,736 bytes.
        /// </summary>
        private long ConvertToBytes(double value, string unit)
        {
            if (value <= 0)
            {
                return 0;
            }

            // The checked cast throws OverflowException for a product beyond the range of long
            // instead of wrapping, and fractional bytes are truncated.
            return unit?.ToUpperInvariant() switch
            {
                "GB" => checked((long)(value * 1024d * 1024d * 1024d)),
                "MB" => checked((long)(value * 1024d * 1024d)),
                _ => 0
            };
        }

        /// <summary>
        /// Deletes a file if it exists and only logs a failure, so cleanup inside a catch block
        /// cannot replace the exception being handled.
        /// </summary>
        private void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                        "Temporary file cleanup failed: " + ex.Message,
                        1387,
                        nameof(TryDeleteFile));
            }
        }
       
        /// <summary>
        /// Raises PropertyChanged for one name. A handler that throws is logged and swallowed, so
        /// the setter's assignment still stands.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                    .WriteLog(
                        "Property notification failed: " + ex.Message,
                        1405,
                        nameof(OnPropertyChanged));
            }
        }
        
        /// <summary>
        /// Same flow as LoadSelectedPstTreeAsync, but for created files. It drops blank, missing
        /// and duplicate paths, builds the trees on the thread pool and replaces OutputFolderTree
        /// on the UI thread, logging failures rather than throwing.
        /// </summary>
        private async Task LoadOutputFolderTreeAsync(List<string> outputFiles)
        {
            try
            {
                if (outputFiles is null || outputFiles.Count == 0)
                {
                    return;
                }

                // Paths are compared without case, as in LoadSelectedPstTreeAsync.
                List<string> validFiles = outputFiles
                    .Where(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (validFiles.Count == 0)
                {
                    return;
                }

                List<PstFolderNode> outputNodes = await Task.Run(() =>
                {
                    try
                    {
                        List<PstFolderNode> treeNodes = new();

                        foreach (string outputFile in validFiles)
                        {
                            try
                            {
                                PstFolderNode? outputNode =
                                    BuildOutputPstTree(outputFile);

                                if (outputNode is not null)
                                {
                                    treeNodes.Add(outputNode);
                                }
                            }
                            catch (Exception ex)
                            {
                                loggers.CLogger.GetObject()
                                    .WriteLog(
                                        "Output PST Tree loading failed: " +
                                        outputFile + " | " + ex,
                                        1473,
                                        nameof(LoadOutputFolderTreeAsync));
                            }
                        }

                        return treeNodes;
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject()
                            .WriteLog(
                                "Output Tree creation failed: " + ex,
                                1485,
                                nameof(LoadOutputFolderTreeAsync));

                        return new List<PstFolderNode>();
                    }
                });

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        OutputFolderTree.Clear();

                        foreach (PstFolderNode node in outputNodes)
                        {
                            OutputFolderTree.Add(node);
                        }
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject()
                            .WriteLog(
                                "OutputFolderTree update failed: " + ex,
                                1507,
                                nameof(LoadOutputFolderTreeAsync));
                    }
                });
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                        "LoadOutputFolderTreeAsync failed: " + ex,
                        1515,
                        nameof(LoadOutputFolderTreeAsync));
            }
        }

        /// <summary>
        /// Builds a display tree for one PST file: a node for the file with folder nodes under it.
        /// Returns null for a blank or missing path, a missing root folder or any failure.
        /// </summary>
        private PstFolderNode BuildOutputPstTree(string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                {
                    return null;
                }

                using PersonalStorage pst = PersonalStorage.FromFile(pstPath);
                // The store is disposed when this method returns; the nodes hold only names and
                // paths, not open folders.
                FolderInfo rootFolder = pst.RootFolder;

                if (rootFolder is null)
                {
                    return null;
                }

                // The file node has an empty folder path, so its children's paths start at their
                // own names.
                PstFolderNode pstNode = new PstFolderNode(
                    Path.GetFileName(pstPath),
                    string.Empty,
                    pstPath,
                    "PST");

                // The root folder gets no node of its own; its subfolders appear directly under
                // the file node.
                foreach (FolderInfo childFolder in rootFolder.GetSubFolders())
                {
                    try
                    {
                        PstFolderNode? folderNode = BuildOutputFolderNode(childFolder, pstPath, string.Empty);

                        if (folderNode is not null)
                        {
                            pstNode.Children.Add(folderNode);
                        }                        
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject()
                            .WriteLog(
                                "Output folder loading failed: " + ex.Message,
                                1573,
                                nameof(BuildOutputPstTree));
                    }
                }

                return pstNode;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                        "BuildOutputPstTree failed: " + ex,
                        1583,
                        nameof(BuildOutputPstTree));

                return null;
            }
        }
        
        /// <summary>
        /// Builds a node for one folder and, recursively, for its subfolders, each with a path of
        /// display names joined by backslashes. A subfolder that fails is logged and left out, and
        /// its siblings still appear.
        /// </summary>
        private PstFolderNode BuildOutputFolderNode(
            FolderInfo folder,
            string pstPath,
            string parentPath)
        {
            try
            {
                if (folder is null)
                {
                    return null;
                }

                string fullPath;

                // Example: folder Projects under Inbox gets Inbox\Projects, while a top-level
                // folder gets just its own name.
                if (string.IsNullOrWhiteSpace(parentPath))
                {
                    fullPath = folder.DisplayName;
                }
                else
                {
                    fullPath = parentPath + "\\" + folder.DisplayName;
                }

                PstFolderNode node = new PstFolderNode(
                    folder.DisplayName,
                    fullPath,
                    pstPath,
                    folder.DisplayName);

                foreach (FolderInfo subFolder in folder.GetSubFolders())
                {
                    try
                    {
                        PstFolderNode? childNode = BuildOutputFolderNode(
                            subFolder,
                            pstPath,
                            fullPath);

                        if (childNode is not null)
                        {
                            node.Children.Add(childNode);
                        }                        
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject()
                            .WriteLog(
                                "Output child folder loading failed: " + ex.Message,
                                1642,
                                nameof(BuildOutputFolderNode));
                    }
                }

                return node;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                        "BuildOutputFolderNode failed: " + ex,
                        1652,
                        nameof(BuildOutputFolderNode));

                return null;
            }
        }        
       
        /// <summary>
        /// Builds the output file name for one source under DestinationPath, adding a copy number
        /// when the name is taken. Failures are logged and rethrown, so ExportSinglePst gives up on
        /// that source.
        /// </summary>
        private string GetRepairedPstName(string sourcePstPath)
        {
            try
            {
                string sourceName = Path.GetFileNameWithoutExtension(sourcePstPath);
                // The suffix is the local time of day to the second. Example: source "Inbox.pst"
                // at 14:05:09 becomes "Inbox.repaired140509.pst".
                string timeSuffix = DateTime.Now.ToString("HHmmss");
                string repairedName = sourceName + ".repaired" + timeSuffix;

                // A name the destination already holds, as a whole file or as parts, gets a number,
                // so a second source of the same name in the same second does not replace the first.
                for (int copy = 2; Directory.EnumerateFiles(DestinationPath, repairedName + "*.pst").Any(); copy++)
                {
                    repairedName = sourceName + ".repaired" + timeSuffix + "_" + copy;
                }

                // Example: if Inbox.repaired140509.pst already exists, the loop tries _2, then _3,
                // and the first free stem gives Inbox.repaired140509_2.pst or a later number.
                return repairedName + ".pst";
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(
                        "GetRepairedPstName failed: " + ex,
                        1680,
                        nameof(GetRepairedPstName));

                throw;
            }
        }

        #endregion

        #region Range Item

        /// <summary>
        /// One inclusive date span. Both values are stored as given, and AddDateRange passes them
        /// in with the time of day removed.
        /// </summary>
        public class DateRangeItem
        {
            public DateTime StartDate { get; }
            public DateTime EndDate { get; }

            public DateRangeItem(DateTime startDate, DateTime endDate)
            {
                StartDate = startDate;
                EndDate = endDate;
            }
        }

        #endregion
    }
}
