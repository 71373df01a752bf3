/*
 * Holds the state and commands for a window where the user collects PST files into a list, ticks
 * some of them, and sends them to be scanned and repaired. Files come from a multi-select file
 * dialog, a recursive search of one drive or every ready fixed or removable drive, a fixed set of
 * folders under the user profile, or a profile service; every route skips paths already listed,
 * comparing case-insensitively. Selection is kept in two places, each item's IsSelected and the
 * _selectedPstFiles set, and SetPstSelection and SetAllPstSelection keep them in step while
 * IsAllPstSelected mirrors whether every item is ticked. RepairSelectedFiles closes the window
 * and, inside MainViewModel's loader, scans every chosen file, repairs only those whose scan
 * fails, records outputs in _repairedFiles and reports each healthy, repaired or failed path back
 * to MainViewModel. Slow disk and PST work runs inside Task.Run, and the results are added to the
 * list only after the await returns.
 */
using Microsoft.Win32;
using IxsaTra.Commands;
using IxsaTra.Models;
using IxsaTra.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace IxsaTra.ViewModels
{
    public class AddFilesViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for CommonPath; holds the deepest folder shared by every listed file, or
        /// empty, and is written only through the property by UpdateCommonPath.
        /// </summary>
        private string _commonPath;

        /// <summary>
        /// Re-entry guard that is true while SetAllPstSelection or UpdateAllPstSelectionState is
        /// writing selection state; while it is set, the IsAllPstSelected setter does not fan out
        /// to every item and UpdateAllPstSelectionState returns at once.
        /// </summary>
        private bool _isUpdatingAllSelection;

        /// <summary>
        /// Written directly by SetAllPstSelection and UpdateAllPstSelectionState so that they skip
        /// the property setter and its call back into SetAllPstSelection.
        /// </summary>
        private bool _isAllPstSelected;

        /// <summary>
        /// Receives every result: RunPstProcessingWithLoaderAsync wraps the repair run, and
        /// AddRepairedPstAsync and AddFailedPstAsync take each processed path.
        /// </summary>
        private readonly MainViewModel _mainViewModel;

        /// <summary>
        /// Backs RepairedPath; it starts empty rather than null, so bindings read an empty string
        /// before any assignment.
        /// </summary>
        private string _repairedPath = string.Empty;

        /// <summary>
        /// Starts empty and is replaced in the constructor by InitializeStoragePath; if it stays
        /// empty, RepairSingleFileAsync writes into a Repaired folder beside each source file.
        /// </summary>
        private string _storagePath = string.Empty;

        /// <summary>
        /// Starts as Full and is overwritten with the license status that each
        /// RepairSingleFileAsync call reads.
        /// </summary>
        private LicenseApi.ToolVersion _toolVersion = LicenseApi.ToolVersion.Full;

        /// <summary>
        /// Every call in this class passes nameof explicitly. Calls that pass nameof(PstFiles)
        /// follow a change to an item's Remark; they raise a change for the property while the same
        /// collection instance stays in place.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setter compares with ordinal string equality and raises PropertyChanged only when
        /// the value really changes, so assigning the same path twice notifies once.
        /// </summary>
        public string CommonPath
        {
            get => _commonPath;

            set
            {
                if (_commonPath != value)
                {
                    _commonPath = value;
                    OnPropertyChanged(nameof(CommonPath));
                }
            }
        }

        /// <summary>
        /// Created once in the constructor and never replaced, so a view bound to it keeps the same
        /// instance; this class adds entries to it but never removes or clears any.
        /// </summary>
        public ObservableCollection<PstFileItem> PstFiles { get; }

        /// <summary>
        /// All seven commands are built once in the constructor; each wraps one private method, and
        /// BrowseCommand hands its parameter to ExecuteBrowseCommand, which does not read it.
        /// </summary>
        public ICommand BrowseCommand { get; }

        public ICommand RepairCommand { get; }

        public ICommand PreviewCommand { get; }

        public ICommand CancelCommand { get; }

        public ICommand SearchSelectedDriveCommand { get; }

        public ICommand SearchCommand { get; }

        public ICommand BrowseStoragePathCommand { get; }

        /// <summary>
        /// Order matters here: the collections must exist before LoadAvailableDrives fills
        /// AvailableDrives and picks SelectedDrive, and before any command can run. An exception is
        /// logged and rethrown, so a failed construction never yields a half-built view model.
        /// </summary>
        public AddFilesViewModel(MainViewModel mainViewModel, RepairPst repairPst)
        {
            try
            {
                _mainViewModel = mainViewModel;

                // Kept for RepairSingleFileAsync, which calls RepairAsync on it for each file the
                // scan marks as corrupt.
                _repairPst = repairPst;

                PstFiles = new ObservableCollection<PstFileItem>();

                AvailableDrives = new ObservableCollection<string>();

                // The two entries are the only values HandleProfileSelection recognises; their
                // order sets the order shown in a bound list.
                ProfileOptions = new ObservableCollection<string>
{
    ProfileNewOutlook,
    ProfileOutlook
};

                // This goes through the setter: the value differs from null, so it notifies and
                // calls HandleProfileSelection, which returns at once because _isConfiguredProfile
                // is still false, so no profile search runs during construction.
                SelectedProfileOption = ProfileNewOutlook;

                // The field already defaults to false, so this assignment changes nothing and
                // raises no event.
                IsSearching = false;

                BrowseCommand =
                    new RelayCommand(ExecuteBrowseCommand);

                RepairCommand = new RelayCommand(_ =>
                {
                    RepairSelectedFiles();
                });

                PreviewCommand = new RelayCommand(_ =>
                {
                    PreviewRepairedFiles();
                });

                CancelCommand = new RelayCommand(_ =>
                {
                    CloseWindow();
                });

                SearchSelectedDriveCommand = new RelayCommand(_ =>
                {
                    SearchSelectedDriveAutomatically();
                });

                SearchCommand = new RelayCommand(_ =>
                {
                    StartSearch();
                });

                BrowseStoragePathCommand = new RelayCommand(_ =>
                {
                    BrowseStoragePath();
                });

                // Both calls catch and report their own exceptions, so a drive or folder problem
                // here leaves the window usable instead of reaching the catch below.
                LoadAvailableDrives();

                InitializeStoragePath();
            }
            catch (Exception ex)
            {
                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        ex.Message,
                        173,
                        ".ctor"
                    );

                // A bare throw keeps the original stack trace for whoever constructs the view
                // model.
                throw;
            }
        }

        /// <summary>
        /// Opens a multi-select dialog limited to .pst files and passes each chosen path through
        /// AddPstFile, which checks it again; CommonPath is recomputed once after the whole batch
        /// instead of once per file.
        /// </summary>
        private void ExecuteBrowseCommand(object parameter)
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Title = "Select PST Files",
                    Filter = "Outlook PST Files (*.pst)|*.pst",
                    Multiselect = true,
                    CheckFileExists = true,
                    CheckPathExists = true
                };

                // ShowDialog returns a nullable bool, so comparing with true treats both Cancel
                // (false) and no result (null) as a cancel, and the list and CommonPath stay
                // untouched.
                if (openFileDialog.ShowDialog() != true)
                {
                    return;
                }

                foreach (var fileName in openFileDialog.FileNames)
                {
                    AddPstFile(fileName);
                }

                // Runs even when every chosen file was a duplicate; the result is then the same as
                // before.
                UpdateCommonPath();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to select PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies its filters in order (blank path, missing file, wrong extension, already listed)
        /// and returns quietly at the first one that fails, so the caller's loop goes on with the
        /// next file. Only an unexpected error shows a message, which names the file.
        /// </summary>
        private void AddPstFile(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return;
                }

                if (!File.Exists(filePath))
                {
                    return;
                }

                // For a name without an extension GetExtension returns an empty string, which
                // fails the .pst test, so such files are skipped.
                var extension = Path.GetExtension(filePath);

                if (!extension.Equals(".pst", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The incoming string is compared with stored FullName values, so the two must be
                // in the same full-path form to count as a duplicate; letter case is ignored.
                bool alreadyExists = PstFiles.Any(x =>
                    string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

                if (alreadyExists)
                {
                    return;
                }

                // FileInfo supplies the name, normalised full path and length; a file deleted
                // between the existence check and this line throws and lands in the catch below.
                var fileInfo = new FileInfo(filePath);

                // New entries start unticked and are not added to _selectedPstFiles, so they take
                // no part in a repair until the user selects them.
                PstFiles.Add(new PstFileItem
                {
                    IsSelected = false,
                    FileName = fileInfo.Name,
                    FilePath = fileInfo.FullName,
                    Size = FormatFileSize(fileInfo.Length),
                    Remark = string.Empty
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to add PST file.\n\n"
                    + filePath
                    + "\n\n"
                    + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Turns a byte count into text with two decimals and the largest unit below 1024 of it; F2
        /// uses the current culture, so the decimal separator may be a comma.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            try
            {
                // Values below 1024, negative ones included, are printed as whole bytes, so -5
                // gives "-5 B" and 1023 gives "1023 B".
                if (bytes < 1024)
                {
                    return bytes + " B";
                }

                // The limits are exclusive: exactly 1024 bytes gives "1.00 KB", and 1536 gives
                // 1536 / 1024.0 = 1.5, which prints as "1.50 KB".
                if (bytes < 1024 * 1024)
                {
                    return (bytes / 1024.0).ToString("F2") + " KB";
                }

                // 1024 * 1024 * 1024 is 1073741824, which still fits in an int; the long argument
                // is compared against it with no overflow.
                if (bytes < 1024 * 1024 * 1024)
                {
                    return (bytes / (1024.0 * 1024.0)).ToString("F2") + " MB";
                }

                // Gigabytes is the largest unit, so 5368709120 bytes gives 5368709120 / 1073741824
                // = 5, printed as "5.00 GB", and larger files still print in GB.
                return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("F2") + " GB";
            }
            catch
            {
                // Only a formatting failure gets here; it falls back to a zero size so that adding
                // an item never fails because of its size text.
                return "0 B";
            }
        }

        /// <summary>
        /// Recomputes CommonPath from every listed file; an empty list clears it, and any failure
        /// clears it and shows a message.
        /// </summary>
        private void UpdateCommonPath()
        {
            try
            {
                if (PstFiles.Count == 0)
                {
                    CommonPath = string.Empty;
                    return;
                }

                // Gathers each file's parent folder without blanks or case-insensitive repeats;
                // for C:\A\x.pst, C:\a\y.pst and C:\A\B\z.pst this gives C:\A and C:\A\B.
                string[] directories = PstFiles
                    .Select(x => Path.GetDirectoryName(x.FilePath))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // When every file sits in one folder that folder is used as is, skipping the walk
                // up the tree.
                if (directories.Length == 1)
                {
                    CommonPath = directories[0];
                    return;
                }

                // Two or more folders go through GetCommonDirectory; for C:\A and C:\A\B the
                // result is C:\A, and for folders on different drives it is empty.
                CommonPath = GetCommonDirectory(directories);
            }
            catch (Exception ex)
            {
                CommonPath = string.Empty;

                MessageBox.Show(
                    "Unable to determine common path.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Finds the deepest folder that every path starts with by walking the first path up one
        /// parent at a time. The prefix ends at a separator, so C:\Mail and C:\Mailbox give C:\.
        /// </summary>
        private string GetCommonDirectory(string[] directories)
        {
            try
            {
                if (directories == null || directories.Length == 0)
                {
                    return string.Empty;
                }

                // The first folder is the starting candidate; it only ever moves up the tree, so
                // each later path can shorten it but never lengthen it again.
                string current = directories[0];

                // The candidate carries over from path to path, so after the loop it is a prefix
                // of every folder, not only of the last one compared.
                foreach (string path in directories.Skip(1))
                {
                    // A separator is added to both sides so that a folder equal to the candidate
                    // matches and a sibling that merely shares the same leading characters does
                    // not. TrimEnd keeps a root such as C:\ from turning into C:\\, which would
                    // match nothing. Trace: candidate C:\Data\Old against C:\Data\New fails, the
                    // parent C:\Data then matches, and the loop stops.
                    while (!(path + Path.DirectorySeparatorChar).StartsWith(
                        current.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // GetDirectoryName returns null for a root such as C:\, which ends the
                        // walk in the check below.
                        string parent = Path.GetDirectoryName(current);

                        // Reaching a root without a match, or a parent that does not shrink the
                        // path, means the folders share no common directory, as with C:\ and D:\,
                        // so an empty result is returned.
                        if (string.IsNullOrEmpty(parent)
                            || parent.Equals(current, StringComparison.OrdinalIgnoreCase))
                        {
                            return string.Empty;
                        }

                        current = parent;
                    }
                }

                // With a single folder in the array the loop never runs and that folder is
                // returned unchanged.
                return current;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Filled only by LoadAvailableDrives during construction, so a drive attached while the
        /// window is open does not appear in it.
        /// </summary>
        public ObservableCollection<string> AvailableDrives { get; }

        private string _selectedDrive;
        /// <summary>
        /// Changing the selection starts no search by itself; SearchSelectedDriveCommand or
        /// SearchCommand has to be invoked.
        /// </summary>
        public string SelectedDrive
        {
            get => _selectedDrive;
            set
            {
                if (_selectedDrive != value)
                {
                    _selectedDrive = value;
                    OnPropertyChanged(nameof(SelectedDrive));
                }
            }
        }

        /// <summary>
        /// Being async void, this method is the last place an exception can be caught before it
        /// would reach the dispatcher, hence the catch-all.
        /// </summary>
        private async void StartSearch()
        {
            try
            {
                // The selected-drive mode is checked first, so if both flags are true only the
                // chosen drive is searched.
                if (IsSearchSelectedDrive)
                {
                    if (string.IsNullOrWhiteSpace(SelectedDrive))
                    {
                        MessageBox.Show(
                            "Please select a drive.",
                            ToolDetails.CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }

                    // SearchSelectedDriveAsync reports its own errors, so in normal use nothing
                    // comes back here except the completed task.
                    await SearchSelectedDriveAsync();

                    return;
                }

                // The all-drives search rebuilds its own drive list and ignores SelectedDrive.
                if (IsSearchAllDrive)
                {
                    await SearchAllDrivesAsync();

                    return;
                }

                // Neither flag set means no search mode was chosen; the user is asked to pick one
                // and nothing runs.
                MessageBox.Show(
                    "Please select Search Selected Drive or Search All Drive.",
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        ex.Message,
                        417,
                        "StartSearch"
                    );

                MessageBox.Show(
                    "Unable to search PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs a search of SelectedDrive with no mode check; unlike StartSearch it returns
        /// silently when no drive is chosen or its root does not exist.
        /// </summary>
        private async void SearchSelectedDriveAutomatically()
        {
            try
            {
                // An empty or whitespace selection stops here before any disk access.
                if (string.IsNullOrWhiteSpace(SelectedDrive))
                {
                    return;
                }

                // A drive listed at startup may since have been removed, so its root is checked
                // again.
                if (!Directory.Exists(SelectedDrive))
                {
                    return;
                }

                await SearchSelectedDriveAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to search the selected drive.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Searches one drive root in the background and adds what it finds; IsSearching stays true
        /// for the whole await and is reset in finally even when the search fails.
        /// </summary>
        private async Task SearchSelectedDriveAsync()
        {
            try
            {
                IsSearching = true;

                // The selection is copied into a local before Task.Run, so changing SelectedDrive
                // during the search does not change the root being walked.
                string drive = SelectedDrive;

                // FindPstFiles reads no view-model state, so it can run on a worker thread; only
                // its returned list comes back.
                List<string> foundPstFiles =
                    await Task.Run(() =>
                        FindPstFiles(drive)
                    );

                // Adding happens after the await, outside Task.Run, so PstFiles is changed by this
                // method and not by the worker.
                AddFoundPstFiles(foundPstFiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to search PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Resetting in finally means an error above cannot leave the view showing a search
                // in progress.
                IsSearching = false;
            }
        }

        /// <summary>
        /// Lets the user pick the folder where repaired files are written; the choice is not
        /// created or checked here, since RepairSingleFileAsync creates the folder before each
        /// repair.
        /// </summary>
        private void BrowseStoragePath()
        {
            try
            {
                var folderDialog = new OpenFolderDialog
                {
                    Title = "Select Storage Path",
                    Multiselect = false
                };

                // The dialog opens in the current folder only if it still exists; otherwise the
                // dialog's default start folder is used.
                if (!string.IsNullOrWhiteSpace(StoragePath)
                    && Directory.Exists(StoragePath))
                {
                    folderDialog.InitialDirectory = StoragePath;
                }

                // Cancel, or a dialog that returns no folder, leaves StoragePath unchanged.
                if (folderDialog.ShowDialog() == true
                    && !string.IsNullOrWhiteSpace(folderDialog.FolderName))
                {
                    StoragePath = folderDialog.FolderName;
                }
            }
            catch (Exception ex)
            {
                loggers
                     .CLogger
                     .GetObject()
                     .WriteLog(
                         ex.Message,
                         506,
                         "BrowseStoragePath"
                     );

                MessageBox.Show(
                    "Unable to select storage path.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks the tree under the root and returns every file whose extension is .pst in any
        /// case; any failure of the walk as a whole returns an empty list and drops files already
        /// gathered.
        /// </summary>
        private List<string> FindPstFiles(string rootDirectory)
        {
            try
            {
                var results = new List<string>();

                // Inaccessible folders are skipped rather than ending the walk, and entries marked
                // System or ReparsePoint are skipped, so junctions and symbolic links are not
                // followed into other trees.
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    ReturnSpecialDirectories = false,
                    AttributesToSkip =
                        FileAttributes.System |
                        FileAttributes.ReparsePoint
                };

                // EnumerateFiles yields lazily, so access errors not covered by IgnoreInaccessible
                // are raised during this loop and reach the outer catch.
                foreach (string filePath in
                    Directory.EnumerateFiles(
                        rootDirectory,
                        "*.pst",
                        options))
                {
                    try
                    {
                        string extension =
                            Path.GetExtension(filePath);

                        // The extension is checked again after the wildcard, so only names ending
                        // exactly in .pst, in any case, are kept.
                        if (extension.Equals(
                            ".pst",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            results.Add(filePath);
                        }
                    }
                    catch
                    {
                    }
                }

                return results;
            }
            catch
            {
                // An empty list here is indistinguishable from a drive with no PST files; callers
                // treat both the same.
                return new List<string>();
            }
        }

        /// <summary>
        /// Adds search results to PstFiles, skipping files that no longer exist and paths already
        /// listed; a failure on one file is dropped silently so the rest of the batch still goes
        /// in.
        /// </summary>
        private void AddFoundPstFiles(List<string> pstPaths)
        {
            try
            {
                // A null or empty result returns before UpdateCommonPath, so CommonPath only
                // changes when something may have been added.
                if (pstPaths == null
                    || pstPaths.Count == 0)
                {
                    return;
                }

                foreach (string filePath in pstPaths)
                {
                    try
                    {
                        // Files can disappear between the background search and this loop, so each
                        // one is checked again.
                        if (!File.Exists(filePath))
                        {
                            continue;
                        }

                        // The same case-insensitive duplicate test as in AddPstFile, so a file
                        // already added from the dialog is not listed twice when a search finds
                        // it.
                        bool alreadyExists =
                            PstFiles.Any(x =>
                                string.Equals(
                                    x.FilePath,
                                    filePath,
                                    StringComparison.OrdinalIgnoreCase));

                        if (alreadyExists)
                        {
                            continue;
                        }

                        var fileInfo =
                            new FileInfo(filePath);

                        // Remark is not assigned here, unlike AddPstFile, so it keeps whatever
                        // default PstFileItem gives it.
                        PstFiles.Add(new PstFileItem
                        {
                            IsSelected = false,
                            FileName = fileInfo.Name,
                            FilePath = fileInfo.FullName,
                            Size = FormatFileSize(fileInfo.Length)
                        });
                    }
                    catch
                    {
                    }
                }

                // One recompute after the whole batch, not per file.
                UpdateCommonPath();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to add PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills AvailableDrives with the roots of ready fixed and removable drives and selects the
        /// first; network, optical and other drive types are left out.
        /// </summary>
        private void LoadAvailableDrives()
        {
            try
            {
                AvailableDrives.Clear();

                foreach (DriveInfo drive
                    in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Reading IsReady or DriveType can throw for some drives; the inner catch
                        // drops that drive and the loop moves on.
                        if (!drive.IsReady)
                        {
                            continue;
                        }

                        // A drive must be Fixed or Removable; any other type is skipped.
                        if (drive.DriveType !=
                                DriveType.Fixed &&
                            drive.DriveType !=
                                DriveType.Removable)
                        {
                            continue;
                        }

                        AvailableDrives.Add(
                            drive.RootDirectory.FullName);
                    }
                    catch
                    {
                    }
                }

                // With no usable drives SelectedDrive stays null, and StartSearch then asks the
                // user to pick a drive.
                if (AvailableDrives.Count > 0)
                {
                    SelectedDrive =
                        AvailableDrives[0];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                   "Unable to load available drives.\n\n" + ex.Message,
                   ToolDetails.CToolDetails.ToolTitle,
                   MessageBoxButton.OK,
                   MessageBoxImage.Error);
            }
        }

        private bool _isSearchSelectedDrive;
        /// <summary>
        /// Set by the view for the selected-drive mode; it is independent of IsSearchAllDrive and
        /// nothing here clears the other flag, so StartSearch's check order decides when both are
        /// true.
        /// </summary>
        public bool IsSearchSelectedDrive
        {
            get => _isSearchSelectedDrive;
            set
            {
                try
                {
                    if (_isSearchSelectedDrive != value)
                    {
                        _isSearchSelectedDrive = value;
                        OnPropertyChanged(nameof(IsSearchSelectedDrive));
                    }
                }
                catch (Exception ex)
                {
                    loggers
                       .CLogger
                       .GetObject()
                       .WriteLog(
                           ex.Message,
                           675,
                           "IsSearchSelectedDrive"
                       );
                }
            }
        }

        private bool _isSearchAllDrive;
        /// <summary>
        /// Set by the view for the all-drives mode; StartSearch reads it only when
        /// IsSearchSelectedDrive is false.
        /// </summary>
        public bool IsSearchAllDrive
        {
            get => _isSearchAllDrive;
            set
            {
                try
                {
                    if (_isSearchAllDrive != value)
                    {
                        _isSearchAllDrive = value;
                        OnPropertyChanged(nameof(IsSearchAllDrive));
                    }
                }
                catch (Exception ex)
                {
                    loggers
                       .CLogger
                       .GetObject()
                       .WriteLog(
                           ex.Message,
                           699,
                           "IsSearchAllDrive"
                       );
                }
            }
        }

        /// <summary>
        /// An async void wrapper around SearchAllDrivesAsync that shows any escaping error in a
        /// message box.
        /// </summary>
        private async void SearchAllDrivesAutomatically()
        {
            try
            {
                await SearchAllDrivesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to search all drives.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a fresh drive list, then searches the drives one after another, each on its own
        /// Task.Run, and adds all results in one batch, so the list shows nothing new until every
        /// drive is done.
        /// </summary>
        private async Task SearchAllDrivesAsync()
        {
            try
            {
                IsSearching = true;

                // The drive list is read again here instead of using AvailableDrives, so a drive
                // that has become ready since the window opened is included.
                List<string> availableDrives =
                await Task.Run(() =>
                    GetAvailableDrivePaths()
                );

                // No usable drive gives a warning and an early return; finally still resets
                // IsSearching.
                if (availableDrives.Count == 0)
                {
                    MessageBox.Show(
                        "No available drives were found.",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                var allPstFiles =
                    new List<string>();

                // The drives are awaited one at a time, so at most one drive walk is running at
                // any moment.
                foreach (string drive in availableDrives)
                {
                    try
                    {
                        // The lambda captures the loop variable; a foreach variable is fresh on
                        // each pass, so every task sees its own drive.
                        List<string> driveFiles =
                        await Task.Run(() =>
                            FindPstFiles(drive)
                        );

                        if (driveFiles.Count > 0)
                        {
                            allPstFiles.AddRange(
                                driveFiles);
                        }
                    }
                    catch
                    {
                        // Ignore inaccessible drives.
                    }
                }

                // A single call after every drive has been walked, so duplicates across drives are
                // filtered in one pass.
                AddFoundPstFiles(
                    allPstFiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to search all drives.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Resetting in finally means the empty-drive return above also clears the
                // searching state.
                IsSearching = false;
            }
        }

        /// <summary>
        /// Applies the same ready and Fixed-or-Removable filter as LoadAvailableDrives but returns
        /// a new list and touches no bound collection, which lets it run inside Task.Run.
        /// </summary>
        private List<string> GetAvailableDrivePaths()
        {
            try
            {
                var drivePaths = new List<string>();

                foreach (DriveInfo drive
                    in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (!drive.IsReady)
                        {
                            continue;
                        }

                        if (drive.DriveType !=
                                DriveType.Fixed &&
                            drive.DriveType !=
                                DriveType.Removable)
                        {
                            continue;
                        }

                        drivePaths.Add(
                            drive.RootDirectory.FullName);
                    }
                    catch
                    {
                    }
                }

                return drivePaths;
            }
            catch
            {
                return new List<string>();
            }
        }

        private bool _isSearching;
        /// <summary>
        /// True around both drive searches only; the profile loads do not set it.
        /// </summary>
        public bool IsSearching
        {
            get => _isSearching;
            set
            {
                if (_isSearching != value)
                {
                    _isSearching = value;
                    OnPropertyChanged(
                        nameof(IsSearching));
                }
            }
        }

        /// <summary>
        /// Turning this on resets the profile choice to ProfileNewOutlook. The setter on
        /// SelectedProfileOption runs a load only when the value changes, so when that option is
        /// already selected the load is started here instead.
        /// </summary>
        private bool _isConfiguredProfile;
        /// <summary>
        /// Turning it off changes nothing else: files already loaded stay in the list and the
        /// profile choice is kept.
        /// </summary>
        public bool IsConfiguredProfile
        {
            get => _isConfiguredProfile;
            set
            {
                if (_isConfiguredProfile != value)
                {
                    _isConfiguredProfile = value;

                    OnPropertyChanged(
                        nameof(IsConfiguredProfile));

                    if (value)
                    {
                        if (SelectedProfileOption == ProfileNewOutlook)
                        {
                            HandleProfileSelection();
                        }
                        else
                        {
                            SelectedProfileOption =
                                ProfileNewOutlook;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The option strings are both what ProfileOptions shows and what HandleProfileSelection
        /// compares against, ignoring case.
        /// </summary>
        private const string ProfileNewOutlook =
            "New Outlook Profile for pstfiles-iter1";

        private const string ProfileOutlook =
            "Outlook-Profile";

        public ObservableCollection<string> ProfileOptions { get; }

        private string _selectedProfileOption;
        /// <summary>
        /// A new non-blank value starts a profile load when IsConfiguredProfile is on; picking the
        /// already selected option again does nothing because the value has not changed.
        /// </summary>
        public string SelectedProfileOption
        {
            get => _selectedProfileOption;
            set
            {
                if (_selectedProfileOption != value)
                {
                    _selectedProfileOption = value;

                    OnPropertyChanged(
                        nameof(SelectedProfileOption));

                    // Null or whitespace is stored and announced but starts no load.
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        HandleProfileSelection();
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches to a loader by the selected option; an unknown option does nothing. Loads
        /// only add files and never clear the list, so switching between the options keeps piling
        /// entries up.
        /// </summary>
        private async void HandleProfileSelection()
        {
            try
            {
                // Reads the field, not the property; IsConfiguredProfile assigns the field before
                // calling here, so the check passes on that path.
                if (!_isConfiguredProfile)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(
                        SelectedProfileOption))
                {
                    return;
                }

                // Each loader reports its own errors, so the catch below mostly covers failures
                // before the await.
                if (SelectedProfileOption.Equals(
                        ProfileNewOutlook,
                        StringComparison.OrdinalIgnoreCase))
                {
                    await LoadNewOutlookPstFilesAsync();
                    return;
                }

                if (SelectedProfileOption.Equals(
                        ProfileOutlook,
                        StringComparison.OrdinalIgnoreCase))
                {
                    await LoadOutlookProfileAsync();
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to load configured profile.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates a COM object from its ProgID with late binding, turns each item of its Profiles
        /// collection into a string with Convert.ToString and keeps the non-blank ones; any failure
        /// is wrapped in an InvalidOperationException that carries the original as its inner
        /// exception.
        /// </summary>
        private List<string> GetRedemptionProfiles(
    OutlookProfileService profileService)
        {
            try
            {
                var profiles = new List<string>();

                Type redemptionType =
                    Type.GetTypeFromProgID(
                        "Redemption.RDOSession");

                // Type.GetTypeFromProgID returns null when the ProgID is not registered on this
                // machine, so this is the check for the component being installed.
                if (redemptionType == null)
                {
                    throw new InvalidOperationException(
                        "Redemption.RDOSession is not installed or registered.");
                }

                // The object is dynamic, so Profiles is bound at run time and a missing member
                // throws only on first access.
                dynamic session =
                    Activator.CreateInstance(redemptionType);

                try
                {
                    dynamic rdoProfiles =
                        session.Profiles;

                    // The cast to IEnumerable lets foreach walk the COM collection without a
                    // compile-time type for it.
                    foreach (dynamic profileObject
                        in (System.Collections.IEnumerable)rdoProfiles)
                    {
                        string profileName =
                            Convert.ToString(profileObject);

                        if (!string.IsNullOrWhiteSpace(
                            profileName))
                        {
                            profiles.Add(profileName);
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // FinalReleaseComObject drops every runtime reference to the COM object at
                        // once, so it is freed even when enumeration failed; errors from the
                        // release are ignored so they cannot hide the result or the original
                        // exception.
                        Marshal.FinalReleaseComObject(
                            session);
                    }
                    catch
                    {
                    }
                }

                return profiles;
            }
            catch (Exception ex)
            {
                // Wrapping keeps one message for the caller while the inner exception keeps the
                // COM detail.
                throw new InvalidOperationException(
                    "Unable to retrieve Outlook profiles.",
                    ex);
            }
        }

        /// <summary>
        /// Adds files returned by the profile service; unlike the other add paths it neither checks
        /// that each file exists nor recomputes CommonPath, and it takes the name and size from the
        /// service data rather than from disk.
        /// </summary>
        private void AddProfilePstFiles(
    List<OutlookPstInfo> pstFiles)
        {
            try
            {
                // An empty or null result is reported to the user, unlike the drive searches,
                // which stay silent when nothing is found.
                if (pstFiles == null
                    || pstFiles.Count == 0)
                {
                    MessageBox.Show(
                        "No PST files were found in the configured Outlook profile.",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                foreach (OutlookPstInfo pstFile
                    in pstFiles)
                {
                    if (pstFile == null)
                    {
                        continue;
                    }

                    // Null entries are skipped above, and duplicates are filtered with the same
                    // case-insensitive path test as the other add paths.
                    bool alreadyExists =
                        PstFiles.Any(x =>
                            string.Equals(
                                x.FilePath,
                                pstFile.FilePath,
                                StringComparison.OrdinalIgnoreCase));

                    if (alreadyExists)
                    {
                        continue;
                    }

                    // The size comes from the FileSize the service reports, formatted like every
                    // other entry.
                    PstFiles.Add(new PstFileItem
                    {
                        IsSelected = false,
                        FileName = pstFile.FileName,
                        FilePath = pstFile.FilePath,
                        Size =
                            FormatFileSize(
                                pstFile.FileSize)
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to add profile PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Searches the profile folders on a worker thread and adds the results afterwards;
        /// IsSearching is not changed during this load.
        /// </summary>
        private async Task LoadNewOutlookPstFilesAsync()
        {
            try
            {
                List<string> foundPstFiles =
                await Task.Run(() =>
                    FindNewOutlookPstFiles()
                );

                AddFoundPstFiles(
                    foundPstFiles
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to find New Outlook PST files." +
                        "\n\n" +
                        ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Searches a fixed list of folders under the user profile and returns the unique .pst
        /// paths it finds, in the order they were first seen.
        /// </summary>
        private List<string> FindNewOutlookPstFiles()
        {
            try
            {
                var pstFiles = new List<string>();

                string profilePath =
                Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile
                );

                // GetFolderPath returns an empty string when the folder cannot be resolved, and
                // then nothing is searched.
                if (string.IsNullOrWhiteSpace(
                    profilePath))
                {
                    return pstFiles;
                }

                // Several entries are nested inside others in this list, and FindPstFiles
                // recurses, so the same file can be found from more than one entry; the sets below
                // remove those repeats.
                var searchLocations =
                new List<string>
                {
                Path.Combine(
                    profilePath,
                    "Documents"
                ),

                Path.Combine(
                    profilePath,
                    "OneDrive",
                    "Documents"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Microsoft",
                    "Outlook"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Roaming",
                    "Microsoft",
                    "Outlook"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Packages",
                    "Microsoft.OutlookForWindows_8wekyb3d8bbwe"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Packages",
                    "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                    "LocalCache"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Packages",
                    "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                    "LocalState"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Packages",
                    "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                    "LocalState",
                    "AppData"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Packages",
                    "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                    "AC"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Packages",
                    "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                    "AC",
                    "MicrosoftEdge"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Packages",
                    "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                    "LocalState",
                    "Indexed"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Packages",
                    "Microsoft.OutlookForWindows_8wekyb3d8bbwe",
                    "LocalState",
                    "RoamingState"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Microsoft",
                    "Office"
                ),

                Path.Combine(
                    profilePath,
                    "AppData",
                    "Local",
                    "Microsoft",
                    "Office",
                    "Outlook"
                )
                };

                // Stops the same folder from being walked twice when two entries resolve to one
                // full path.
                var processedLocations =
                new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase
                );

                // Removes files that overlapping searches find again; for example, a file under
                // the LocalState subfolder is found by the search of its parent package folder and
                // again by the search of LocalState, and only the first survives.
                var foundFiles =
                new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase
                );

                foreach (string searchLocation
                    in searchLocations)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(
                            searchLocation))
                        {
                            continue;
                        }

                        if (!Directory.Exists(
                            searchLocation))
                        {
                            continue;
                        }

                        // GetFullPath normalises the spelling, so equivalent forms of one folder
                        // collapse to a single set entry.
                        string normalizedLocation =
                        Path.GetFullPath(
                            searchLocation
                        );

                        // HashSet.Add returns false for an entry already present, which is the
                        // skip signal here.
                        if (!processedLocations.Add(
                            normalizedLocation))
                        {
                            continue;
                        }

                        // Each folder is walked in full on this worker thread; a failing walk
                        // gives an empty list rather than an exception.
                        List<string> pstPaths =
                        FindPstFiles(
                            normalizedLocation
                        );

                        foreach (string pstPath
                            in pstPaths)
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(
                                    pstPath))
                                {
                                    continue;
                                }

                                if (!File.Exists(
                                    pstPath))
                                {
                                    continue;
                                }

                                string extension =
                                Path.GetExtension(
                                    pstPath
                                );

                                if (!extension.Equals(
                                    ".pst",
                                    StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // The path goes into the ordered result list only on its first
                                // appearance, so the order follows the order of the search
                                // folders.
                                if (foundFiles.Add(
                                    pstPath))
                                {
                                    pstFiles.Add(
                                        pstPath
                                    );
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return pstFiles;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to find PST files for New Outlook Profile." +
                        "\n\n" +
                        ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // The empty list lets LoadNewOutlookPstFilesAsync carry on, and AddFoundPstFiles
                // then adds nothing.
                return new List<string>();
            }
        }

        /// <summary>
        /// Reads the profile's PST files on a worker thread through OutlookProfileService and
        /// passes them to AddProfilePstFiles, which warns when none came back.
        /// </summary>
        private async Task LoadOutlookProfileAsync()
        {
            try
            {
                var profileService =
                    new OutlookProfileService();

                List<OutlookPstInfo> pstFiles =
                    await Task.Run(() =>
                        profileService
                            .GetPstFilesFromCurrentProfile()
                    );

                AddProfilePstFiles(pstFiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to load Outlook profile.\n\n" +
                    ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Chosen files are those whose path is in _selectedPstFiles, not those with IsSelected,
        /// taken in list order. The window closes first, then inside MainViewModel's loader every
        /// file is scanned, healthy ones are reported at once, and only corrupt ones are repaired
        /// in a second pass.
        /// </summary>
        private async void RepairSelectedFiles()
        {
            try
            {
                // Matching is by path against the set, so only items ticked through
                // SetPstSelection or SetAllPstSelection take part.
                var selectedFiles =
                    PstFiles
                        .Where(x =>
                            !string.IsNullOrWhiteSpace(
                                x.FilePath)
                            && _selectedPstFiles.Contains(
                                x.FilePath))
                        .ToList();

                if (selectedFiles.Count == 0)
                {
                    MessageBox.Show(
                        "Please select at least one PST file.",
                        ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // The window closes before processing starts, so results reach the user through
                // MainViewModel rather than through this window's list.
                CloseWindow();

                // Everything inside this lambda runs under RunPstProcessingWithLoaderAsync; an
                // exception it rethrows reaches the catches at the end of this method.
                await _mainViewModel.RunPstProcessingWithLoaderAsync(async () =>
                {
                    try
                    {
                        // CancellationToken.None is never cancelled, so the
                        // ThrowIfCancellationRequested calls below never throw; the separate catch
                        // blocks still keep a cancellation apart from ordinary failures.
                        var cancellationToken = CancellationToken.None;

                        var corruptFiles = new List<PstFileItem>();

                        foreach (var file in selectedFiles)
                        {
                            try
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                if (file == null ||
                                    string.IsNullOrWhiteSpace(file.FilePath) ||
                                    !File.Exists(file.FilePath))
                                {
                                    continue;
                                }

                                // The scan returns false both for files it cannot open and for
                                // files whose walk throws, so any read error sends the file to the
                                // repair pass.
                                bool isPstHealthy =
                                    await ScanPstHealthAsync(
                                        file.FilePath,
                                        cancellationToken
                                    );

                                // A healthy file is not repaired; its own path is reported with
                                // false, while repaired outputs below are reported with true.
                                if (isPstHealthy)
                                {
                                    file.Remark = "Healthy";
                                    OnPropertyChanged(nameof(PstFiles));

                                    // Reported during the scan pass, so healthy files reach
                                    // MainViewModel before any repair starts.
                                    await _mainViewModel.AddRepairedPstAsync(
                                        file.FilePath,
                                        false
                                    );

                                    continue;
                                }

                                // Corrupt files are only queued here; the repair runs after every
                                // file has been scanned.
                                file.Remark = "Corrupt";
                                corruptFiles.Add(file);
                                OnPropertyChanged(nameof(PstFiles));
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception scanEx)
                            {
                                loggers
                                .CLogger
                                .GetObject()
                                .WriteLog(
                                    "PST scan failed: " +
                                    file?.FilePath + " | " +
                                    scanEx.Message,
                                    1344,
                                    "RepairSelectedFiles"
                                );

                                // A scan that throws is treated like a failed scan, so the file
                                // still gets a repair attempt.
                                if (file != null)
                                {
                                    file.Remark = "Corrupt";
                                    corruptFiles.Add(file);
                                    OnPropertyChanged(nameof(PstFiles));
                                }
                            }
                        }

                        // Counts failures in the repair pass only; scan errors are not counted.
                        int failedFileCount = 0;

                        string lastFailedFile = string.Empty;

                        foreach (var file in corruptFiles)
                        {
                            try
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                // This remark shows during the repair. RepairSingleFileAsync
                                // replaces it with Success or a Failed message, except when its
                                // license check returns early; then the remark stays
                                // "Repairing..." and neither branch below runs, so the file is
                                // neither reported nor counted.
                                file.Remark = "Repairing...";
                                OnPropertyChanged(nameof(PstFiles));

                                await RepairSingleFileAsync(file);

                                // The test reads the remark that RepairSingleFileAsync left
                                // behind, so changing those remark texts changes how results are
                                // routed here.
                                if (file.Remark.StartsWith(
                                    "Success",
                                    StringComparison.OrdinalIgnoreCase))
                                {
                                    // _repairedFiles is filled by RepairSingleFileAsync only on
                                    // success; a missing entry, blank path or vanished output
                                    // means nothing is reported for this file.
                                    if (!_repairedFiles.TryGetValue(
                                        file.FilePath,
                                        out string repairedPstPath))
                                    {
                                        continue;
                                    }

                                    if (string.IsNullOrWhiteSpace(
                                        repairedPstPath))
                                    {
                                        continue;
                                    }

                                    if (!File.Exists(
                                        repairedPstPath))
                                    {
                                        continue;
                                    }

                                    // The repaired output path, not the source, is what
                                    // MainViewModel receives.
                                    await _mainViewModel.AddRepairedPstAsync(
                                        repairedPstPath,
                                        true
                                    );
                                }
                                else if (file.Remark.StartsWith(
                                    "Failed",
                                    StringComparison.OrdinalIgnoreCase))
                                {
                                    // lastFailedFile keeps only the last failed path; it is used
                                    // only to decide whether to show the one-file notice below.
                                    failedFileCount++;
                                    lastFailedFile = file.FilePath;

                                    // Failures are reported by their source path, since no output
                                    // exists.
                                    await _mainViewModel.AddFailedPstAsync(
                                        file.FilePath
                                    );
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception fileEx)
                            {
                                // RepairSingleFileAsync catches its own exceptions, so this mostly
                                // handles a failure while reporting to MainViewModel; the file is
                                // then marked failed and counted.
                                if (file != null)
                                {
                                    failedFileCount++;
                                    lastFailedFile = file.FilePath;
                                    file.Remark =
                                        "Failed: Please share this file to our customer support: support@vendor.example";
                                    OnPropertyChanged(nameof(PstFiles));

                                    // The failure report has its own try so that an error while
                                    // reporting still reaches the log line below.
                                    try
                                    {
                                        await _mainViewModel.AddFailedPstAsync(
                                            file.FilePath);
                                    }
                                    catch (Exception addFailedEx)
                                    {
                                        loggers
                                            .CLogger
                                            .GetObject()
                                            .WriteLog(
                                                addFailedEx.Message,
                                                1434,
                                                "RepairSelectedFiles"
                                            );
                                    }
                                }

                                loggers
                                    .CLogger
                                    .GetObject()
                                    .WriteLog(
                                        "PST repair failed: " +
                                        fileEx.Message,
                                        1442,
                                        "RepairSelectedFiles"
                                    );
                            }
                        }

                        // Exactly one failure shows the notice; with none or with two or more,
                        // nothing is shown.
                        if (failedFileCount == 1
                            && !string.IsNullOrWhiteSpace(lastFailedFile))
                        {
                            MessageBox.Show(
                                "Please share this file to our customer support: support@vendor.example",
                                ToolDetails.CToolDetails.ToolTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown past RunPstProcessingWithLoaderAsync to the
                        // empty catch below, so it ends without a message.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        loggers
                            .CLogger
                            .GetObject()
                            .WriteLog(
                                "PST scan/repair operation failed: " +
                                ex.Message,
                                1467,
                                "RepairSelectedFiles"
                            );

                        MessageBox.Show(
                            "Unable to process PST files.\n\n"
                            + ex.Message,
                            ToolDetails.CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        "RepairSelectedFiles failed: " +
                        ex.Message,
                        1487,
                        "RepairSelectedFiles"
                    );

                MessageBox.Show(
                    "Unable to process PST files.\n\n" + ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the license, validates the source, works out the output folder, runs the repair
        /// and records the outcome in the item's Remark; it never throws, so the caller learns the
        /// result only from Remark and _repairedFiles.
        /// </summary>
        private async Task RepairSingleFileAsync(PstFileItem file)
        {
            try
            {
                if (file == null)
                {
                    return;
                }

                // A new controller and license read are made for every file, so a status change
                // between files takes effect at once.
                var licenseController = new LicenseApi.LicenseController(ToolDetails.CToolDetails.ToolId, ToolDetails.CToolDetails.ToolName);
                var toolStatus = licenseController.GetLicenceStatus(150000);
                _toolVersion = toolStatus;

                // The module check runs only for a Demo status; any other status goes straight to
                // the repair.
                if (toolStatus == LicenseApi.ToolVersion.Demo)
                {
                    var moduleStatus = licenseController.GetModuleStatus(ToolDetails.CToolDetails.ModuleId, ToolDetails.CToolDetails.ModuleName);

                    switch (moduleStatus)
                    {

                        // Both cases show a message and return without changing Remark; other
                        // module statuses carry on to the repair.
                        case LicenseApi.ModuleStatus.Invalid:
                            MessageBox.Show("Your Solrevo PST Repair license is no longer valid. Please renew your license to continue using the Software.", ToolDetails.CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                            return;

                        case LicenseApi.ModuleStatus.DemoExpired:
                            MessageBox.Show("Renew now to restore full access and continue repair PST file(s) without interruption.", ToolDetails.CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                            return;
                    }
                }

                // The source path is checked again here because the file may have been moved after
                // the scan.
                if (string.IsNullOrWhiteSpace(file.FilePath))
                {
                    file.Remark =
                        "Failed: Please share this file to our customer support: support@vendor.example";

                    OnPropertyChanged(nameof(PstFiles));

                    return;
                }

                if (!File.Exists(file.FilePath))
                {
                    file.Remark =
                        "Failed: Please share this file to our customer support: support@vendor.example";

                    OnPropertyChanged(nameof(PstFiles));

                    return;
                }

                // Worked example: with StoragePath empty, a source D:\Mail\a.pst gives
                // D:\Mail\Repaired; with StoragePath set, that folder is used for every file.
                string outputFolder;

                if (!string.IsNullOrWhiteSpace(
                        StoragePath))
                {
                    // Trimmed only for the folder that is created; the value passed to RepairAsync
                    // below is not trimmed.
                    outputFolder =
                        StoragePath.Trim();
                }
                else
                {
                    // GetDirectoryName can return null, which gives a relative "Repaired" folder
                    // under the process's current directory.
                    outputFolder =
                        Path.Combine(
                            Path.GetDirectoryName(
                                file.FilePath)
                            ?? string.Empty,
                            "Repaired"
                        );
                }

                // CreateDirectory creates any missing parents and does nothing if the folder
                // already exists.
                Directory.CreateDirectory(
                    outputFolder
                );

                // The fourth argument is the raw StoragePath, or null when it is blank.
                var repairResult =
                    await _repairPst.RepairAsync(
                        file.FilePath,
                        outputFolder,
                        CancellationToken.None,
                        string.IsNullOrWhiteSpace(StoragePath)
                            ? null
                            : StoragePath
                    );

                // A repair counts as a success only if the result says so and its output path is
                // non-blank and exists on disk; each gap gives the same Failed remark.
                if (!repairResult.IsSuccess)
                {
                    file.Remark =
                        "Failed: Please share this file to our customer support: support@vendor.example";

                    OnPropertyChanged(nameof(PstFiles));

                    return;
                }

                string repairedPath =
                    repairResult.RepairedPstPath;

                if (string.IsNullOrWhiteSpace(
                    repairedPath))
                {
                    file.Remark =
                        "Failed: Please share this file to our customer support: support@vendor.example";

                    OnPropertyChanged(nameof(PstFiles));

                    return;
                }

                if (!File.Exists(repairedPath))
                {
                    file.Remark =
                        "Failed: Please share this file to our customer support: support@vendor.example";

                    OnPropertyChanged(nameof(PstFiles));

                    return;
                }

                // This exact text is what RepairSelectedFiles and PreviewRepairedFilesCoreAsync
                // test for.
                file.Remark = "Success";

                // Keyed case-insensitively by source path; repairing the same source again
                // replaces the earlier output path.
                _repairedFiles[file.FilePath] =
                    repairedPath;

                OnPropertyChanged(nameof(PstFiles));
            }
            catch (Exception ex)
            {
                // Any exception, including one from the license calls or CreateDirectory, marks
                // the file as failed and is logged rather than rethrown.
                file.Remark =
                    "Failed: Please share this file to our customer support: support@vendor.example";

                OnPropertyChanged(nameof(PstFiles));

                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        ex.Message,
                        1651,
                        "RepairSingleFileAsync"
                    );
            }
        }

        /// <summary>
        /// An async void wrapper that logs anything escaping PreviewRepairedFilesCoreAsync, whose
        /// own catch already logs and shows errors.
        /// </summary>
        private async void PreviewRepairedFiles()
        {
            try
            {
                await PreviewRepairedFilesCoreAsync();
            }
            catch (Exception ex)
            {
                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        ex.Message,
                        1668,
                        "PreviewRepairedFiles"
                    );
            }
        }

        /// <summary>
        /// Reports ticked items to MainViewModel: successful ones by their repaired path, failed
        /// ones by their source path; then it closes the window even if some reports failed.
        /// </summary>
        private async Task PreviewRepairedFilesCoreAsync()
        {
            try
            {
                // Selection here is by IsSelected, not by _selectedPstFiles, and a remark must
                // equal "Success", ignoring case.
                var succeededFiles = PstFiles
                    .Where(x =>
                        x.IsSelected &&
                        string.Equals(
                            x.Remark,
                            "Success",
                            StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Both lists are built before either loop, so an item whose remark changes to
                // Failed in the first loop is not reported again in the second.
                var failedFiles = PstFiles
                    .Where(x =>
                        x.IsSelected &&
                        !string.IsNullOrWhiteSpace(x.Remark) &&
                        x.Remark.StartsWith(
                            "Failed",
                            StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var file in succeededFiles)
                {
                    try
                    {
                        // Remarks changed in this loop raise no change of their own; the single
                        // notification after the loops covers them.
                        if (!_repairedFiles.TryGetValue(
                            file.FilePath,
                            out string repairedPath))
                        {
                            file.Remark =
                            "Failed: Repaired file path not available.";
                            continue;
                        }

                        if (!File.Exists(repairedPath))
                        {
                            file.Remark =
                            "Failed: Repaired PST file not found.";
                            continue;
                        }

                        // Reported with false here, unlike the repair run, which reports repaired
                        // outputs with true.
                        await _mainViewModel.AddRepairedPstAsync(
                        repairedPath,
                        false
                        );
                    }
                    catch (Exception ex)
                    {
                        file.Remark =
                        "Failed: " + ex.Message;

                        loggers
                            .CLogger
                            .GetObject()
                            .WriteLog(
                                ex.Message,
                                1731,
                                "PreviewRepairedFilesCoreAsync"
                            );
                    }
                }

                // Each failure report has its own try, so one failing report does not stop the
                // rest.
                foreach (var file in failedFiles)
                {
                    try
                    {
                        await _mainViewModel.AddFailedPstAsync(
                        file.FilePath
                        );
                    }
                    catch (Exception ex)
                    {
                        loggers
                            .CLogger
                            .GetObject()
                            .WriteLog(
                                ex.Message,
                                1748,
                                "PreviewRepairedFilesCoreAsync"
                            );
                    }
                }

                // One notification covers every remark changed above.
                OnPropertyChanged(nameof(PstFiles));

                // Runs only if nothing above threw; otherwise the error is shown and the window
                // stays open.
                CloseWindow();
            }
            catch (Exception ex)
            {
                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        ex.Message,
                        1764,
                        "PreviewRepairedFilesCoreAsync"
                    );

                MessageBox.Show(
                    "Unable to load repaired PST files.\n\n" +
                    ex.Message,
                    ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Raises RequestClose for the view to act on; with no subscriber nothing happens, and a
        /// handler's exception is logged rather than passed on.
        /// </summary>
        private void CloseWindow()
        {
            try
            {
                RequestClose?.Invoke();
            }
            catch (Exception ex)
            {
                loggers
                .CLogger
                .GetObject()
                .WriteLog(
                    ex.Message,
                    1783,
                    "CloseWindow"
                );
            }
        }

        /// <summary>
        /// Keeps the item's IsSelected and the _selectedPstFiles set in step, then recomputes
        /// IsAllPstSelected.
        /// </summary>
        public void SetPstSelection(
    PstFileItem file,
    bool selected)
        {
            try
            {
                // Items without a path cannot be stored in the set, so they cannot be ticked
                // through this method.
                if (file == null ||
                    string.IsNullOrWhiteSpace(file.FilePath))
                {
                    return;
                }

                // Adding a path already in the set, or removing one that is absent, changes
                // nothing, so repeated calls are harmless.
                file.IsSelected = selected;

                if (selected)
                {
                    _selectedPstFiles.Add(file.FilePath);
                }
                else
                {
                    _selectedPstFiles.Remove(file.FilePath);
                }

                // Without this call the select-all box would not follow single ticks.
                UpdateAllPstSelectionState();
            }
            catch (Exception ex)
            {
                 loggers
                .CLogger
                .GetObject()
                .WriteLog(
                    ex.Message,
                    1814,
                    "SetPstSelection"
                );
            }
        }

        /// <summary>
        /// Ticks or unticks every item with a path and mirrors each change in the set. Worked
        /// example: with three listed files, passing true leaves three paths in the set and
        /// IsAllPstSelected true.
        /// </summary>
        public void SetAllPstSelection(
    bool selected)
        {
            try
            {
                // The guard stays on for the whole loop so that UpdateAllPstSelectionState and the
                // IsAllPstSelected setter do not react to each single item.
                _isUpdatingAllSelection = true;

                foreach (var file in PstFiles)
                {
                    if (file == null ||
                        string.IsNullOrWhiteSpace(file.FilePath))
                    {
                        continue;
                    }

                    file.IsSelected = selected;

                    if (selected)
                    {
                        _selectedPstFiles.Add(file.FilePath);
                    }
                    else
                    {
                        _selectedPstFiles.Remove(file.FilePath);
                    }
                }

                // Written to the field, not the property, so the setter cannot call back into this
                // method.
                _isAllPstSelected = selected;

                OnPropertyChanged(
                    nameof(IsAllPstSelected)
                );

                OnPropertyChanged(
                    nameof(PstFiles)
                );
            }
            catch (Exception ex)
            {
                  loggers
                .CLogger
                .GetObject()
                .WriteLog(
                    ex.Message,
                    1852,
                    "SetAllPstSelection"
                );
            }
            finally
            {
                // Reset in finally so that an error in the loop does not leave every later
                // selection change ignored.
                _isUpdatingAllSelection = false;
            }
        }

        /// <summary>
        /// Set by the view, typically from a select-all box; a real change is applied to every item
        /// unless a guarded update is in progress. SetAllPstSelection raises the notification a
        /// second time for the same value.
        /// </summary>
        public bool IsAllPstSelected
        {
            get => _isAllPstSelected;

            set
            {
                try
                {
                    if (_isAllPstSelected == value)
                    {
                        return;
                    }

                    _isAllPstSelected = value;

                    OnPropertyChanged(
                        nameof(IsAllPstSelected)
                    );

                    // During SetAllPstSelection or UpdateAllPstSelectionState only the field and
                    // notification change, which keeps the update from spreading to every item
                    // again.
                    if (!_isUpdatingAllSelection)
                    {
                        SetAllPstSelection(value);
                    }
                }
                catch (Exception ex)
                {
                    loggers
                        .CLogger
                        .GetObject()
                        .WriteLog(
                            ex.Message,
                            121,
                            "IsAllPstSelected"
                        );
                }
            }
        }

        /// <summary>
        /// Sets IsAllPstSelected to whether every item with a path is ticked, without touching the
        /// items themselves.
        /// </summary>
        private void UpdateAllPstSelectionState()
        {
            try
            {
                // A bulk update in progress will set the flag itself, so recomputing here is
                // skipped.
                if (_isUpdatingAllSelection)
                {
                    return;
                }

                var selectableFiles =
                    PstFiles
                        .Where(x =>
                            x != null &&
                            !string.IsNullOrWhiteSpace(
                                x.FilePath))
                        .ToList();

                // An empty list gives false, so the select-all box is off with no files; for
                // example, two of three ticked also gives false.
                bool allSelected =
                    selectableFiles.Count > 0 &&
                    selectableFiles.All(
                        x => x.IsSelected);

                // The guard is on around the notification so that any setter call it triggers does
                // not call SetAllPstSelection.
                _isUpdatingAllSelection = true;

                _isAllPstSelected =
                    allSelected;

                OnPropertyChanged(
                    nameof(IsAllPstSelected)
                );
            }
            catch (Exception ex)
            {
                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        ex.Message,
                        1887,
                        "UpdateAllPstSelectionState"
                    );
            }
            finally
            {
                _isUpdatingAllSelection = false;
            }
        }

        /// <summary>
        /// Maps each successfully repaired source path to its output path, case-insensitively;
        /// filled by RepairSingleFileAsync, read by RepairSelectedFiles and
        /// PreviewRepairedFilesCoreAsync, and never emptied.
        /// </summary>
        private readonly Dictionary<string, string>
        _repairedFiles =
            new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase
            );

        /// <summary>
        /// Paths the user ticked, case-insensitively; this set, not IsSelected, decides which files
        /// RepairSelectedFiles processes.
        /// </summary>
        private readonly HashSet<string>
            _selectedPstFiles =
                new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase
                );

        /// <summary>
        /// Raised by CloseWindow; the view that owns the window is expected to subscribe and close
        /// it.
        /// </summary>
        public event Action RequestClose;

        /// <summary>
        /// Rebuilds a repaired PST with at most 25 messages per folder and puts it in place of the
        /// original; returns true only if the swap completed, and false with the original left in
        /// place for most failures.
        /// </summary>
        private async Task<bool> ApplyDemoMessageLimitAsync(
    string repairedPath)
        {
            string limitedPath = null;

            string backupPath = null;

            try
            {
                if (string.IsNullOrWhiteSpace(repairedPath) ||
                    !File.Exists(repairedPath))
                {
                    return false;
                }

                // Temporary names are the repaired path plus a suffix; for out.pst they are
                // out.pst.demo.tmp.pst for the cut copy and out.pst.demo.full.tmp.pst for the
                // backup.
                limitedPath =
                    repairedPath +
                    ".demo.tmp.pst";

                backupPath =
                    repairedPath +
                    ".demo.full.tmp.pst";

                // Files left over from an earlier run are deleted first, so Create and the later
                // moves do not meet an existing file.
                if (File.Exists(limitedPath))
                {
                    File.Delete(limitedPath);
                }

                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }

                // The copy runs on a worker thread; the source is opened without write access and
                // the target is created in Unicode format.
                await Task.Run(() =>
                {
                    try
                    {
                        using (var sourceStorage =
                            Aspose.Email.Storage.Pst.PersonalStorage.FromFile(
                                repairedPath,
                                false))
                        {
                            using (var targetStorage =
                                Aspose.Email.Storage.Pst.PersonalStorage.Create(
                                    limitedPath,
                                    Aspose.Email.Storage.Pst.FileFormatVersion.Unicode))
                            {
                                targetStorage.RootFolder
                                    .ChangeDisplayName(
                                        sourceStorage.RootFolder.DisplayName
                                    );

                                // The limit applies to each folder separately, so a tree of four
                                // folders can hold up to 100 messages in total.
                                CopyDemoFolder(
                                    sourceStorage.RootFolder,
                                    targetStorage.RootFolder,
                                    25
                                );
                            }
                        }
                    }
                    catch
                    {
                        // A half-written copy is deleted before rethrowing, and the outer catch
                        // then logs and returns false.
                        if (File.Exists(limitedPath))
                        {
                            File.Delete(limitedPath);
                        }

                        throw;
                    }
                });

                bool limitedFileIsValid;

                // The copy is reopened as a check; a file that opens and has a root folder counts
                // as valid.
                try
                {
                    using (var limitedStorage =
                        Aspose.Email.Storage.Pst.PersonalStorage.FromFile(
                            limitedPath,
                            false))
                    {
                        limitedFileIsValid =
                            limitedStorage.RootFolder != null;
                    }
                }
                catch
                {
                    limitedFileIsValid = false;
                }

                // An invalid copy is discarded and the repaired file is left untouched.
                if (!limitedFileIsValid)
                {
                    if (File.Exists(limitedPath))
                    {
                        File.Delete(limitedPath);
                    }

                    return false;
                }

                // The full file is moved aside before the copy takes its name; the overwrite flag
                // replaces any leftover backup.
                File.Move(
                    repairedPath,
                    backupPath,
                    true
                );

                try
                {
                    // If this second move succeeds, the backup is no longer needed and is deleted
                    // below.
                    File.Move(
                        limitedPath,
                        repairedPath,
                        true
                    );

                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }

                    return true;
                }
                catch
                {
                    // Restores the original: whatever now sits at the repaired path is deleted and
                    // the backup is moved back before rethrowing.
                    if (File.Exists(repairedPath))
                    {
                        File.Delete(repairedPath);
                    }

                    if (File.Exists(backupPath))
                    {
                        File.Move(
                            backupPath,
                            repairedPath,
                            true
                        );
                    }

                    throw;
                }
            }
            catch (Exception ex)
            {
                // The outer catch removes the cut copy once more; the backup is left alone, so a
                // failed restore does not lose the full file.
                if (File.Exists(repairedPath + ".demo.tmp.pst"))
                {
                    try
                    {
                        File.Delete(
                            repairedPath + ".demo.tmp.pst"
                        );
                    }
                    catch
                    {
                    }
                }

                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        "Demo PST limit failed: " + ex,
                        2035,
                        "ApplyDemoMessageLimitAsync"
                    );

                return false;
            }
        }
        /// <summary>
        /// Copies up to messageLimit messages from one folder and then repeats this for each
        /// subfolder, depth first; every error is logged and swallowed, so a partial copy can still
        /// be returned to the caller.
        /// </summary>
        private void CopyDemoFolder(
    Aspose.Email.Storage.Pst.FolderInfo sourceFolder,
    Aspose.Email.Storage.Pst.FolderInfo targetFolder,
    int messageLimit)
        {
            try
            {
                if (sourceFolder == null ||
                    targetFolder == null)
                {
                    return;
                }

                // The count is local to this call, so each folder gets its own full allowance.
                int copiedMessageCount = 0;

                foreach (var message in
                    sourceFolder.EnumerateMapiMessages())
                {
                    try
                    {
                        // The limit is checked at the start of each pass, so with a limit of 25
                        // the loop stops when the 26th message is reached.
                        if (copiedMessageCount >=
                            messageLimit)
                        {
                            break;
                        }

                        if (message == null)
                        {
                            continue;
                        }

                        // A message that fails to copy goes to the catch before the counter is
                        // incremented, so it does not use up the allowance.
                        targetFolder.AddMessage(
                            message);

                        copiedMessageCount++;
                    }
                    catch (Exception ex)
                    {
                        loggers
                            .CLogger
                            .GetObject()
                            .WriteLog(
                                "Demo message copy failed: " +
                                ex.Message,
                                2078,
                                "CopyDemoFolder");
                    }
                }

                var childFolders =
                    sourceFolder.GetSubFolders();

                foreach (var childFolder
                    in childFolders)
                {
                    try
                    {
                        if (childFolder == null)
                        {
                            continue;
                        }

                        Aspose.Email.Storage.Pst
                            .FolderInfo targetChildFolder;

                        // A missing subfolder may either throw or come back as null; both cases
                        // lead to creating it below.
                        try
                        {
                            targetChildFolder =
                                targetFolder.GetSubFolder(
                                    childFolder.DisplayName);
                        }
                        catch
                        {
                            targetChildFolder = null;
                        }

                        // Reusing an existing subfolder with the same display name keeps
                        // same-named folders merged instead of duplicated.
                        if (targetChildFolder == null)
                        {
                            string containerClass =
                                childFolder.ContainerClass;

                            if (string.IsNullOrWhiteSpace(
                                    containerClass))
                            {
                                targetChildFolder =
                                    targetFolder.AddSubFolder(
                                        childFolder.DisplayName);
                            }
                            else
                            {
                                targetChildFolder =
                                    targetFolder.AddSubFolder(
                                        childFolder.DisplayName,
                                        containerClass);
                            }
                        }

                        // The recursion passes the same limit, so every level is capped alike.
                        CopyDemoFolder(
                            childFolder,
                            targetChildFolder,
                            messageLimit);
                    }
                    catch (Exception ex)
                    {
                        loggers
                            .CLogger
                            .GetObject()
                            .WriteLog(
                                "Demo folder copy failed: " +
                                ex.Message,
                                2138,
                                "CopyDemoFolder");
                    }
                }
            }
            catch (Exception ex)
            {
                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        "Demo folder processing failed: " +
                        ex.Message,
                        2149,
                        "CopyDemoFolder");
            }
        }

        /// <summary>
        /// Injected through the constructor; RepairSingleFileAsync uses it for the repair itself.
        /// </summary>
        private readonly RepairPst _repairPst;

        /// <summary>
        /// Raises PropertyChanged only on a real change of value.
        /// </summary>
        public string RepairedPath
        {
            get => _repairedPath;

            set
            {
                if (_repairedPath != value)
                {
                    _repairedPath = value;
                    OnPropertyChanged(nameof(RepairedPath));
                }
            }
        }

        /// <summary>
        /// Sets StoragePath to a folder under the user's roaming application data and creates it,
        /// so repairs have a default output folder; on failure StoragePath stays empty and each
        /// repair falls back to a Repaired folder beside its source.
        /// </summary>
        private void InitializeStoragePath()
        {
            try
            {
                string folderPath =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData
                    ),
                    "BRASATRO",
                    "Solrevo PST repair"
                );

                // Creating the folder up front lets BrowseStoragePath open the dialog in it, since
                // that method uses the path only if it exists.
                Directory.CreateDirectory(
                    folderPath
                );

                StoragePath = folderPath;
            }
            catch (Exception ex)
            {
                loggers
                    .CLogger
                    .GetObject()
                    .WriteLog(
                        ex.Message,
                        2180,
                        "InitializeStoragePath"
                    );
            }
        }

        /// <summary>
        /// Set by InitializeStoragePath and BrowseStoragePath; when empty, repairs go to a Repaired
        /// folder beside each source, and the value is trimmed only where it is used as the output
        /// folder.
        /// </summary>
        public string StoragePath
        {
            get => _storagePath;

            set
            {
                try
                {
                    if (_storagePath != value)
                    {
                        _storagePath = value;
                        OnPropertyChanged(
                            nameof(StoragePath)
                        );
                    }
                }
                catch (Exception ex)
                {
                    loggers
                        .CLogger
                        .GetObject()
                        .WriteLog(
                            ex.Message,
                            91,
                            "StoragePath"
                        );
                }
            }
        }

        /// <summary>
        /// A file counts as healthy only if it opens, has a root folder and its whole folder tree
        /// can be walked without an exception; a blank or missing path, or any other error, gives
        /// false. Only cancellation leaves as an exception.
        /// </summary>
        private async Task<bool> ScanPstHealthAsync(
    string pstPath,
    CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    return false;
                }

                if (!File.Exists(pstPath))
                {
                    return false;
                }

                // The token is also given to Task.Run, so a token already cancelled gives a
                // cancelled task without running the walk.
                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        using (var pst =
                            Aspose.Email.Storage.Pst.PersonalStorage.FromFile(
                                pstPath,
                                false))
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // A file that opens but has no root folder is treated as not healthy.
                            if (pst == null ||
                                pst.RootFolder == null)
                            {
                                return false;
                            }

                            ScanPstFolderHealth(
                                pst.RootFolder,
                                cancellationToken
                            );

                            return true;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        loggers
                            .CLogger
                                .GetObject();

                        return false;
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                loggers
                        .CLogger
                            .GetObject();

                return false;
            }
        }

        /// <summary>
        /// Walks a folder and all its subfolders depth first, touching every message entry; any
        /// read error propagates to ScanPstHealthAsync, which turns it into a corrupt result.
        /// </summary>
        private void ScanPstFolderHealth(
    Aspose.Email.Storage.Pst.FolderInfo folder,
    CancellationToken cancellationToken)
        {
            try
            {
                if (folder == null)
                {
                    return;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The value is discarded; the read is there so that a folder whose properties
                // cannot be read throws.
                string displayName = folder.DisplayName;

                var messages = folder.EnumerateMessages();

                foreach (var message in messages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (message == null)
                    {
                        continue;
                    }

                    // The discard reads each message's EntryId, so an entry that cannot be read
                    // throws and the file is judged corrupt.
                    _ = message.EntryId;
                }

                var subFolders =
                    folder.GetSubFolders();

                // Cancellation is checked before each subfolder as well as each message, so a deep
                // tree can be stopped between folders.
                foreach (var subFolder in subFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (subFolder == null)
                    {
                        continue;
                    }

                    ScanPstFolderHealth(
                        subFolder,
                        cancellationToken
                    );
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw;
            }
        }
    }
}
