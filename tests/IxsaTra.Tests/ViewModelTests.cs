/*
 * Drives the view models end to end without a real UI. Each test writes PST mailboxes with Aspose
 * into a temporary home folder, then steps through the main window, Add Files and Export flows by
 * executing commands and answering dialogs through the static hooks on MessageBox, Window and
 * FileDialogDouble. Those hooks and the HOME variable are process-wide, so the constructor resets
 * them before each test builds its own MainViewModel. Background work is awaited by polling flags
 * such as IsPstProcessing or IsExporting. Output is checked by reopening the written PST files and
 * counting the items in each folder.
 */
using System.Windows;
using System.Windows.Media;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using IxsaTra.Models;
using IxsaTra.ToolDetails;
using IxsaTra.ViewModels;
using IxsaTra.Views;
using LicenseApi;
using Microsoft.Win32;
using Xunit;

namespace IxsaTra.Tests
{
    /// <summary>
    /// The jobs that run in the view models, joined as MainViewModel joins them, over the WPF
    /// doubles in WpfDoubles.cs. The licence stand-in gives the demo.
    /// </summary>
    public sealed class ViewModelTests : IDisposable
    {
        /// <summary>
        /// Fixed UTC noon on 1 January 2024; Inbox mail n is dated January.AddDays(n - 1), so
        /// "Inbox 5" falls on 5 January, which the date-range test relies on.
        /// </summary>
        private static readonly DateTime January = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own home folder, and
        /// Dispose removes it.
        /// </summary>
        private readonly string _home = Directory.CreateTempSubdirectory("IxsaTraHome").FullName;
        /// <summary>
        /// Source mailboxes are written here; the drive search scans this folder, so only files
        /// placed under it can be found.
        /// </summary>
        private readonly string _mail;
        private readonly MainViewModel _main;

        public ViewModelTests()
        {
            // Desktop, Documents and the default storage path all lie under HOME.
            Environment.SetEnvironmentVariable("HOME", _home);
            // With XDG_CONFIG_HOME cleared, .NET on Unix resolves the application data folder to
            // HOME/.config, which is created next so the path exists.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.CreateDirectory(Path.Combine(_home, ".config"));
            _mail = Directory.CreateDirectory(Path.Combine(_home, "mail")).FullName;
            // MessageBox and Window keep static state across tests, so the recorded messages, the
            // answer and the opened windows are reset before each one.
            MessageBox.Shown.Clear();
            MessageBox.Answer = MessageBoxResult.OK;
            Window.Opened.Clear();
            // By default every modal window is confirmed; single tests replace this hook to fill
            // in a dialog before confirming it.
            Window.OnShowDialog = _ => true;
            _main = new MainViewModel();
        }

        public void Dispose()
        {
            // The recursive delete removes the source mailboxes, the repaired copies and the
            // exports in one step.
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// Inbox: 30 mails dated 1 to 30 January 2024, each even one with an attachment. Sent
        /// Items: 3 mails in February. Calendar: one appointment. Contacts: one contact.
        /// </summary>
        private string WriteMailbox(string name, int attachmentBytes = 100)
        {
            string path = Path.Combine(_mail, name + ".pst");
            // Disposing the storage closes the file, so later steps can copy, break or reopen it.
            using (PersonalStorage pst = PersonalStorage.Create(path, FileFormatVersion.Unicode))
            {
                FolderInfo inbox = pst.RootFolder.AddSubFolder("Inbox");
                for (int day = 1; day <= 30; day++)
                {
                    MapiMessage mail = Item("IPM.Note", "Inbox " + day, January.AddDays(day - 1));
                    // Only even days get an attachment, so 15 of the 30 mails carry one: "Inbox 2"
                    // has file2.bin and "Inbox 1" has none, which the preview test checks.
                    if (day % 2 == 0)
                    {
                        // The attachment is attachmentBytes zero bytes; the split test passes
                        // 100,000, giving 1,500,000 bytes of attachments across the Inbox.
                        mail.Attachments.Add("file" + day + ".bin", new byte[attachmentBytes]);
                    }

                    inbox.AddMessage(mail);
                }

                FolderInfo sent = pst.RootFolder.AddSubFolder("Sent Items");
                for (int day = 1; day <= 3; day++)
                {
                    // AddMonths(1) dates these mails 1 to 3 February, outside any January range,
                    // so a January date filter must leave Sent Items empty.
                    sent.AddMessage(Item("IPM.Note", "Sent " + day, January.AddMonths(1).AddDays(day - 1)));
                }

                // Each folder gets a container class and each item a matching message class, which
                // lets the export's category switches tell calendar and contact items apart from
                // mail.
                pst.RootFolder.AddSubFolder("Calendar", "IPF.Appointment").AddMessage(Item("IPM.Appointment", "Meeting", January));
                pst.RootFolder.AddSubFolder("Contacts", "IPF.Contact").AddMessage(Item("IPM.Contact", "Ann", January));
            }

            return path;
        }

        private static MapiMessage Item(string messageClass, string subject, DateTime date)
        {
            var item = new MapiMessage("sender@mail.example", "reader@mail.example", subject, "Body of " + subject);
            // Delivery and submit times are set to the same date, so whichever time the code
            // reads, an item sorts and filters the same way.
            item.Properties.Set(MapiProperty.FromString(PstTags.MessageClass, messageClass));
            item.Properties.Set(MapiProperty.FromTime(PstTags.MessageDeliveryTime, date));
            item.Properties.Set(MapiProperty.FromTime(PstTags.ClientSubmitTime, date));
            return item;
        }

        private static void BreakHeaderCrc(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            // Zeroes the four bytes at offsets 4 to 7 and leaves the rest of the file as written;
            // tests use such a file to force the repair path.
            Array.Clear(file, 4, 4);
            File.WriteAllBytes(path, file);
        }

        /// <summary>
        /// The items in Inbox, Sent Items, Calendar and Contacts.
        /// </summary>
        private static int[] Counts(string path)
        {
            using PersonalStorage pst = PersonalStorage.FromFile(path);
            // The order is fixed, so an expected array such as { 25, 3, 1, 1 } reads as Inbox,
            // Sent Items, Calendar, Contacts.
            return new[] { "Inbox", "Sent Items", "Calendar", "Contacts" }
                .Select(name => pst.RootFolder.GetSubFolder(name).EnumerateMessages().Count()).ToArray();
        }

        private static async Task WaitFor(Func<bool> done)
        {
            // Polls every 100 ms for up to 1200 rounds, about two minutes, then asserts, so a
            // stuck job fails the test instead of hanging it.
            for (int i = 0; i < 1200 && !done(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(done());
        }

        private AddFilesViewModel OpenAddFiles(params string[] picked)
        {
            // Both values must be set before Browse runs, because the OpenFileDialog double
            // answers with Result and returns Names as its FileNames.
            FileDialogDouble.Result = true;
            FileDialogDouble.Names = picked;
            _main.AddFilesCommand.Execute(null);
            // Assert.Single requires that the Add Files window is the only window opened so far.
            AddFiles window = Assert.IsType<AddFiles>(Assert.Single(Window.Opened));
            AddFilesViewModel addFiles = Assert.IsType<AddFilesViewModel>(window.DataContext);
            addFiles.BrowseCommand.Execute(null);
            return addFiles;
        }

        /// <summary>
        /// Add Files: picks the files, ticks them as their check boxes do, and repairs them.
        /// </summary>
        private async Task<AddFilesViewModel> AddAndRepair(params string[] sources)
        {
            AddFilesViewModel addFiles = OpenAddFiles(sources);
            foreach (PstFileItem file in addFiles.PstFiles)
            {
                // Each file is ticked through SetPstSelection, the same path the check boxes take.
                addFiles.SetPstSelection(file, true);
            }

            addFiles.RepairCommand.Execute(null);
            // The tree gains one root per source, so waiting for the matching count as well as the
            // cleared flag ensures every file has been loaded.
            await WaitFor(() => !_main.IsPstProcessing && _main.FolderTree.Count == sources.Length);
            return addFiles;
        }

        private async Task<ExportViewModel> OpenExport(params string[] sources)
        {
            foreach (string source in sources)
            {
                // AddRepairedPstAsync puts each source straight into the tree, so export tests
                // skip the Add Files window and the repair step.
                await _main.AddRepairedPstAsync(source);
            }

            _main.DownloadCommand.Execute(null);
            // The export window is the most recently opened one, so Last() picks it.
            ExportFiles window = Assert.IsType<ExportFiles>(Window.Opened.Last());
            return Assert.IsType<ExportViewModel>(window.DataContext);
        }

        private async Task<string[]> Export(ExportViewModel export)
        {
            export.DestinationPath = Directory.CreateDirectory(Path.Combine(_home, "export")).FullName;
            export.ExportCommand.Execute(null);
            await WaitFor(() => !export.IsExporting);
            // Ordinal sorting makes the output order stable, e.g. "first..." before "second...",
            // so tests can index the written files.
            return Directory.GetFiles(export.DestinationPath).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public async Task AddFilesTakesThePickedPstFilesAndSearchFindsOneInASubfolder()
        {
            string first = WriteMailbox("first");
            string second = WriteMailbox("second");
            string text = Path.Combine(_mail, "notes.txt");
            File.WriteAllText(text, "not a PST");
            string nested = Path.Combine(Directory.CreateDirectory(Path.Combine(_mail, "older")).FullName, "third.pst");
            File.Copy(first, nested);

            // notes.txt is among the picked files, but the assertions expect only the two .pst
            // files to be listed.
            AddFilesViewModel addFiles = OpenAddFiles(first, second, text);

            Assert.Equal(new[] { "first.pst", "second.pst" }, addFiles.PstFiles.Select(f => f.FileName));
            Assert.Equal(new[] { first, second }, addFiles.PstFiles.Select(f => f.FilePath));
            // Size is the length divided by 1024 with two decimals plus " KB"; for example, 2,048
            // bytes gives "2.00 KB".
            Assert.Equal((new FileInfo(first).Length / 1024.0).ToString("F2") + " KB", addFiles.PstFiles[0].Size);

            addFiles.IsSearchSelectedDrive = true;
            addFiles.SelectedDrive = _mail;
            addFiles.SearchCommand.Execute(null);
            await WaitFor(() => !addFiles.IsSearching);

            // The search appends only the nested copy in "older": first and second, already
            // listed, are not added again, and notes.txt is skipped.
            Assert.Equal(new[] { first, second, nested }, addFiles.PstFiles.Select(f => f.FilePath));

            // The configured-profile option starts on New Outlook, whose folders include Documents.
            string outlookFile = Path.Combine(Directory.CreateDirectory(Path.Combine(_home, "Documents")).FullName, "outlook.pst");
            File.Copy(first, outlookFile);
            // Switching to the configured-profile option starts a scan of its own, so the test
            // polls until outlook.pst appears in the list.
            addFiles.IsConfiguredProfile = true;
            await WaitFor(() => addFiles.PstFiles.Any(f => f.FilePath == outlookFile));
        }

        [Fact]
        public async Task RepairPutsTheRepairedCopyAndItsTreeIntoTheMainWindow()
        {
            string source = WriteMailbox("broken");
            BreakHeaderCrc(source);

            AddFilesViewModel addFiles = await AddAndRepair(source);

            // The repaired copy takes the source's base name plus "_Repaired.pst" and lands in
            // StoragePath, which the next assertion places under HOME.
            string repaired = Path.Combine(addFiles.StoragePath, "broken_Repaired.pst");
            Assert.StartsWith(_home, addFiles.StoragePath);
            Assert.True(File.Exists(repaired));
            // A finished repair closes the Add Files window.
            Assert.True(Window.Opened[0].IsClosed);
            PstFolderNode root = Assert.Single(_main.FolderTree);
            Assert.Equal(repaired, root.PstPath);
            // IsTemporaryPst marks the node as a repaired copy; the remove test relies on it to
            // decide which files are deleted.
            Assert.True(root.IsTemporaryPst);
            // Each child shows "name (item count)"; Take(4) checks only the four folders this
            // mailbox creates.
            Assert.Equal(new[] { "Inbox (30)", "Sent Items (3)", "Calendar (1)", "Contacts (1)" }, root.Children.Take(4).Select(c => c.DisplayName));
        }

        [Fact]
        public async Task PreviewListsAFolderAndOpensAMail()
        {
            await _main.AddRepairedPstAsync(WriteMailbox("mine"));
            PstFolderNode root = Assert.Single(_main.FolderTree);

            // Loading Sent Items first and the Inbox second shows that the preview is replaced,
            // not appended: 30 items remain, not 33.
            await _main.LoadFolderItemsAsync(root.Children[1]);
            Assert.Equal(new[] { "Sent 1", "Sent 2", "Sent 3" }, _main.PreviewItems.Select(i => i.Subject));
            await _main.LoadFolderItemsAsync(root.Children[0]);
            _main.SelectedFolder = root.Children[0];

            // The total covers every folder of the selected PST: 30 + 3 + 1 + 1 = 35.
            Assert.Equal(30 + 3 + 1 + 1, _main.SelectedPstTotalItems);
            Assert.Equal(30, _main.PreviewItems.Count);
            PstPreviewItem second = _main.PreviewItems[1];
            Assert.Equal("Inbox 2", second.Subject);
            Assert.Equal("sender@mail.example", second.From);
            // Dates are shown in local time as dd/MM/yyyy HH:mm; "Inbox 2" is 2 January 12:00 UTC
            // converted the same way.
            Assert.Equal(January.AddDays(1).ToLocalTime().ToString("dd/MM/yyyy HH:mm"), second.Date);
            Assert.True(second.HasAttachments);
            Assert.False(_main.PreviewItems[0].HasAttachments);

            await _main.LoadSelectedMailAsync(second);

            Assert.Equal("Inbox 2", _main.SelectedMailSubject);
            Assert.Contains("sender@mail.example", _main.SelectedMailFrom);
            Assert.Equal(new[] { "file2.bin" }, _main.SelectedMailAttachments);
        }

        [Fact]
        public async Task DemoExportWritesOnePstASourceWithAtMost25ItemsAFolder()
        {
            ExportViewModel export = await OpenExport(WriteMailbox("first"), WriteMailbox("second"));

            string[] written = await Export(export);

            Assert.Equal(2, written.Length);
            // Each output is named after its source with ".repaired" and six digits added, one
            // file per source.
            Assert.Matches(@"first\.repaired\d{6}\.pst$", written[0]);
            Assert.Matches(@"second\.repaired\d{6}\.pst$", written[1]);
            // The demo caps every folder at 25 items: the Inbox drops from 30 to 25, and the
            // smaller folders are written in full.
            Assert.All(written, file => Assert.Equal(new[] { 25, 3, 1, 1 }, Counts(file)));
            Assert.Contains(MessageBox.Shown, t => t.StartsWith("You are using the Demo version."));
        }

        [Fact]
        public async Task ASecondClickLeavesTheRunningExportAloneAndSourcesOfOneNameKeepBothOutputs()
        {
            // Both sources are named box.pst in different folders, so the test checks that their
            // outputs do not overwrite each other.
            string other = Path.Combine(Directory.CreateDirectory(Path.Combine(_mail, "other")).FullName, "box.pst");
            File.Copy(WriteMailbox("box"), other);
            ExportViewModel export = await OpenExport(Path.Combine(_mail, "box.pst"), other);
            export.DestinationPath = Directory.CreateDirectory(Path.Combine(_home, "export")).FullName;

            export.ExportCommand.Execute(null);
            // The second Execute comes while the first export is still running; finding exactly
            // two files afterwards shows it started no second run.
            export.ExportCommand.Execute(null);

            Assert.True(export.IsExporting);
            await WaitFor(() => !export.IsExporting);
            string[] written = Directory.GetFiles(export.DestinationPath);
            Assert.Equal(2, written.Length);
            Assert.All(written, file => Assert.Equal(new[] { 25, 3, 1, 1 }, Counts(file)));
        }

        [Fact]
        public async Task DateRangeKeepsOnlyTheMailsInsideIt()
        {
            ExportViewModel export = await OpenExport(WriteMailbox("dated"));
            // The hook fills in the DateRangeDialog with 5 to 9 January and confirms it.
            Window.OnShowDialog = window =>
            {
                var dialog = (DateRangeDialog)window;
                dialog.StartDate = new DateTime(2024, 1, 5);
                dialog.EndDate = new DateTime(2024, 1, 9);
                return true;
            };
            export.IsDateRange = true;
            export.AddDateRangeCommand.Execute(null);

            string file = Assert.Single(await Export(export));

            using PersonalStorage pst = PersonalStorage.FromFile(file);
            // Both ends of the range are inclusive: days 5 through 9 give five mails.
            Assert.Equal(new[] { "Inbox 5", "Inbox 6", "Inbox 7", "Inbox 8", "Inbox 9" },
                pst.RootFolder.GetSubFolder("Inbox").EnumerateMessages().Select(m => m.Subject));
            Assert.Empty(pst.RootFolder.GetSubFolder("Sent Items").EnumerateMessages());
        }

        [Fact]
        public async Task MailOnlyLeavesCalendarAndContactsEmpty()
        {
            ExportViewModel export = await OpenExport(WriteMailbox("kinds"));
            // With categories enabled and every non-mail kind switched off, only mail is copied,
            // so the counts become 25, 3, 0, 0.
            export.IsCategoriesEnabled = true;
            export.IsCalendar = false;
            export.IsContact = false;
            export.IsTask = false;
            export.IsNote = false;
            export.IsJournal = false;

            string file = Assert.Single(await Export(export));

            Assert.Equal(new[] { 25, 3, 0, 0 }, Counts(file));
        }

        [Fact]
        public async Task SplitBySizeWritesPartsWhoseItemsAddUpToTheWhole()
        {
            ExportViewModel export = await OpenExport(WriteMailbox("large", 100_000));
            export.IsSplitPst = true;
            // A split size of 1 forces the 1,500,000 attachment bytes across several parts, each
            // named with a _partN suffix.
            export.SplitSize = 1;

            string[] parts = await Export(export);

            Assert.True(parts.Length >= 2, parts.Length + " parts");
            Assert.All(parts, part => Assert.Matches(@"large\.repaired\d{6}_part\d+\.pst$", part));
            // The parts together hold the same 30 items as an unsplit demo export.
            Assert.Equal(25 + 3 + 1 + 1, parts.Sum(part => Counts(part).Sum()));
        }

        [Fact]
        public async Task ExportMistakesShowTheirMessageAndWriteNothing()
        {
            ExportViewModel export = await OpenExport(WriteMailbox("mistakes"));
            string destination = Directory.CreateDirectory(Path.Combine(_home, "export")).FullName;
            // Messages shown during setup are cleared, so exactly the three validation messages
            // are compared below.
            MessageBox.Shown.Clear();

            export.DestinationPath = string.Empty;
            export.ExportCommand.Execute(null);
            Window.OnShowDialog = window =>
            {
                var dialog = (DateRangeDialog)window;
                dialog.StartDate = new DateTime(2024, 1, 9);
                dialog.EndDate = new DateTime(2024, 1, 5);
                return true;
            };
            // The reversed range is rejected with a message and not added, as the empty DateRanges
            // assertion confirms.
            export.AddDateRangeCommand.Execute(null);
            export.DestinationPath = destination;
            export.IsSplitPst = true;
            export.SplitSize = 0;
            // A split size of 0 is refused before anything is written, so the destination folder
            // stays empty.
            export.ExportCommand.Execute(null);

            Assert.Equal(new[] { "Please select a valid destination folder.", "End date must be greater than start date.", "Please enter a valid split size." }, MessageBox.Shown);
            Assert.Empty(export.DateRanges);
            Assert.Empty(Directory.GetFileSystemEntries(destination));
        }

        [Fact]
        public async Task RemoveTakesCheckedPstsOutAndDeletesOnlyRepairedCopies()
        {
            string own = WriteMailbox("own");
            string broken = WriteMailbox("broken");
            BreakHeaderCrc(broken);
            AddFilesViewModel addFiles = await AddAndRepair(own, broken);
            string repaired = Path.Combine(addFiles.StoragePath, "broken_Repaired.pst");
            PstFolderNode ownRoot = _main.FolderTree.Single(n => n.PstPath == own);

            // Answering No to the confirmation removes nothing.
            MessageBox.Answer = MessageBoxResult.No;
            _main.RemoveCommand.Execute(null);
            Assert.Equal(2, _main.FolderTree.Count);

            MessageBox.Answer = MessageBoxResult.Yes;
            // Both roots start checked; unchecking the own file removes only the broken one, whose
            // repaired copy is deleted from storage.
            ownRoot.IsChecked = false;
            _main.RemoveCommand.Execute(null);
            Assert.Equal(new[] { ownRoot }, _main.FolderTree);
            Assert.False(File.Exists(repaired));

            ownRoot.IsChecked = true;
            // Removing a root that points at the user's own file takes it out of the tree but
            // leaves the file on disk.
            _main.RemoveCommand.Execute(null);
            Assert.Empty(_main.FolderTree);
            Assert.True(File.Exists(own));
        }

        [Fact]
        public void LicenceStateShowsTheDemoAndTheUpgradeButtons()
        {
            // A licensed state shows Export and Save.
            _main.SetVersionStatus(ToolVersion.Licensed);
            Assert.Equal(("Export", "Save"), (_main.ExportButtonText, _main.SaveButtonText));

            // Moving from Licensed to the demo state checks that SetVersionStatus also turns the
            // text, brush and button labels back.
            _main.SetVersionStatus(new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName).GetLicenceStatus(15));

            Assert.Equal("You are using Demo Version.", _main.VersionStatusText);
            Assert.Same(Brushes.Red, _main.VersionStatusBrush);
            Assert.Equal(("Upgrade", "Upgrade"), (_main.ExportButtonText, _main.SaveButtonText));
        }
    }
}
