/*
 * Window code-behind for exporting selected PST folders. It hands the nodes and itself to an
 * ExportViewModel and filters split-size input so only digits get in. For the Demo version,
 * CreateExportAsync asks for confirmation and then builds a new Unicode PST on a worker thread.
 * That PST copies the source folder tree with at most 25 messages per folder. For any other
 * version it returns true without creating a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Aspose.Email.Storage.Pst;
using IxsaTra.Models;
using IxsaTra.ToolDetails;
using IxsaTra.ViewModels;
using LicenseApi;

namespace IxsaTra.Views
{
    public partial class ExportFiles
    {
        /// <summary>
        /// Read by CreateExportAsync to decide whether the limited demo copy runs.
        /// </summary>
        private readonly ToolVersion _toolVersion;

        public ExportFiles(List<PstFolderNode> selectedPstNodes, ToolVersion toolVersion)
        {
            try
            {
                InitializeComponent();
                _toolVersion = toolVersion;
                Title = CToolDetails.ToolTitle;
                // The view model gets this window as well as the selected nodes.
                DataContext = new ExportViewModel(selectedPstNodes, this);
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(
                    "ExportFiles initialization failed: " + ex.Message,
                    32,
                    ".ctor");

                MessageBox.Show(
                    "Unable to open Export window.\n\n" + ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // On any setup failure the window closes itself right after the error is shown.
                Close();
            }
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Keeps non-digit typing out. Pasting does not raise this event, so the paste handler
            // applies the same rule.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void SplitSizeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                // Pasted data with no text form, such as files, is refused outright.
                if (!e.DataObject.GetDataPresent(typeof(string)))
                {
                    e.CancelCommand();
                    return;
                }

                var pastedText = e.DataObject.GetData(typeof(string)) as string ?? string.Empty;
                // For example "120" is accepted and "12MB" is cancelled. An empty string passes,
                // because All is true on no characters.
                if (!pastedText.All(char.IsDigit))
                {
                    e.CancelCommand();
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("Split size paste validation failed: " + ex.Message, 75, nameof(SplitSizeTextBox_Pasting));
                // If validation itself throws, the paste is refused rather than let through.
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Returns false on blank paths, a missing source file or a target with no directory part.
        /// Otherwise any existing target is replaced by a fresh demo copy, and the result says
        /// whether the file exists afterwards.
        /// </summary>
        private async Task<bool> CreateDemoExportAsync(string sourcePstPath, string exportPstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePstPath) || string.IsNullOrWhiteSpace(exportPstPath))
                {
                    return false;
                }

                if (!File.Exists(sourcePstPath))
                {
                    return false;
                }

                var exportDirectory = Path.GetDirectoryName(exportPstPath);
                if (string.IsNullOrWhiteSpace(exportDirectory))
                {
                    return false;
                }

                // Creates the target folder chain. It does nothing when the folder already exists.
                Directory.CreateDirectory(exportDirectory);
                // An existing file is removed so PersonalStorage.Create starts a new store.
                if (File.Exists(exportPstPath))
                {
                    File.Delete(exportPstPath);
                }

                // The PST reading and writing run on the thread pool, keeping the window
                // responsive while the caller awaits.
                return await Task.Run(() =>
                {
                    try
                    {
                        using (var sourcePst = PersonalStorage.FromFile(sourcePstPath))
                        {
                            using (var exportPst = PersonalStorage.Create(exportPstPath, FileFormatVersion.Unicode))
                            {
                                var sourceRoot = sourcePst.RootFolder;
                                var targetRoot = exportPst.RootFolder;
                                if (sourceRoot == null || targetRoot == null)
                                {
                                    return false;
                                }

                                // Only the root's subfolders are copied, not the root's own
                                // messages. With CancellationToken.None this copy cannot be
                                // cancelled.
                                CopyDemoFolderRecursive(sourcePst, sourceRoot, targetRoot, CancellationToken.None);
                                return File.Exists(exportPstPath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the full exception, including its stack, and reports failure
                        // instead of throwing back to the UI.
                        loggers.CLogger.GetObject().WriteLog("CreateDemoExportAsync failed: " + ex, 140, "CreateDemoExportAsync");
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("CreateDemoExportAsync outer exception: " + ex.Message, 148, "CreateDemoExportAsync");
                return false;
            }
        }

        /// <summary>
        /// Depth-first copy. Each subfolder is created under the target, gets up to 25 of its
        /// messages and then has its own subfolders copied. Cancellation propagates, while other
        /// errors are logged.
        /// </summary>
        private void CopyDemoFolderRecursive(
            PersonalStorage sourcePst,
            FolderInfo sourceFolder,
            FolderInfo targetParent,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (sourceFolder == null || targetParent == null)
                {
                    return;
                }

                var subFolders = sourceFolder.GetSubFolders();
                for (var i = 0; i < subFolders.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var subFolder = subFolders[i];
                    if (subFolder == null)
                    {
                        continue;
                    }

                    // A subfolder with a blank display name is skipped together with its whole
                    // subtree.
                    var sourceName = subFolder.DisplayName ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(sourceName))
                    {
                        continue;
                    }

                    var targetFolder = targetParent.AddSubFolder(sourceName);
                    if (targetFolder == null)
                    {
                        continue;
                    }

                    var copiedCount = 0;
                    var messages = subFolder.EnumerateMessages();
                    foreach (var messageInfo in messages)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Only successful copies count toward the limit. For example, if 2 of the
                        // first 27 messages fail, 25 are copied and the loop breaks on the 28th.
                        if (copiedCount >= 25)
                        {
                            break;
                        }

                        try
                        {
                            var mapiMessage = sourcePst.ExtractMessage(messageInfo);
                            if (mapiMessage == null)
                            {
                                continue;
                            }

                            targetFolder.AddMessage(mapiMessage);
                            copiedCount++;
                        }
                        catch (Exception ex)
                        {
                            // A bad message is logged and skipped without stopping the folder.
                            loggers.CLogger.GetObject().WriteLog(
                                "Unable to export Demo message from folder '" + sourceName + "': " + ex.Message,
                                225,
                                "CopyDemoFolderRecursive");
                        }
                    }

                    // copiedCount is local, so each nested folder gets its own limit of 25.
                    CopyDemoFolderRecursive(sourcePst, subFolder, targetFolder, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation unwinds every recursion level instead of being logged
                // away.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error ends this level's remaining subfolders. The parent level then
                // carries on with its next sibling.
                loggers.CLogger.GetObject().WriteLog("CopyDemoFolderRecursive failed: " + ex.Message, 249, "CopyDemoFolderRecursive");
            }
        }

        private async Task<bool> CreateExportAsync(string repairedPath, string temporaryExportPath)
        {
            try
            {
                if (_toolVersion == ToolVersion.Demo)
                {
                    // Demo users must confirm the per-folder limit. Cancel returns false with no
                    // file written.
                    var demoConfirmation = MessageBox.Show(
                        "You are using the Demo version. Only 25 items per folder will be exported for each PST.\n\nDo you want to continue?",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information);

                    if (demoConfirmation != MessageBoxResult.OK)
                    {
                        return false;
                    }

                    return await CreateDemoExportAsync(repairedPath, temporaryExportPath);
                }

                // Non-demo versions report success here without writing anything.
                return true;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog("CreateExportAsync failed: " + ex, 284, "CreateExportAsync");
                return false;
            }
        }
    }
}
