/*
 * Runs the repair job on small Unicode stores written with PersonalStorage and then damaged in
 * chosen header fields or raw 512-byte pages, usually with the header CRCs fixed afterwards so
 * that only the intended fault remains. Each test calls RepairPst or ForensicRecoveryService and
 * checks the result, what is left in the output and temp folders, and the lines in the log folder
 * beside the test binary. Content is compared through sorted subject, body and attachment strings
 * and a nested tree of folder names, except where a test expects an exact byte copy.
 */
using System.Text;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using IxsaTra.Models;
using IxsaTra.Models.Physical;
using IxsaTra.Models.Recovery;
using IxsaTra.Services;
using IxsaTra.Services.Nbt;
using IxsaTra.Services.Physical;
using Xunit;

namespace IxsaTra.Tests
{
    /// <summary>
    /// The repair job through RepairPst, on PST files written by the stand-in and then damaged.
    /// </summary>
    public sealed class RepairPstTests : IDisposable
    {
        private static readonly byte[] AttachmentBytes = Encoding.ASCII.GetBytes("attached text");
        /// <summary>
        /// The output and temp roots below this folder are only named, not created, so tests can
        /// tell whether the repair made them.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("IxsaTraRepair").FullName;
        private readonly string _output;
        private readonly string _tempRoot;

        public RepairPstTests()
        {
            _output = Path.Combine(_folder, "out");
            _tempRoot = Path.Combine(_folder, "tmp");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A store with an Inbox of three messages, the first with an attachment.
        /// </summary>
        private string WriteSample(string name, int messageCount = 3)
        {
            // The random suffix makes every file name unique, so searching the shared log, which
            // Dispose does not clear, by file name finds only this run's lines.
            string path = Path.Combine(_folder, name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pst");
            using (PersonalStorage pst = PersonalStorage.Create(path, FileFormatVersion.Unicode))
            {
                FolderInfo inbox = pst.RootFolder.AddSubFolder("Inbox");
                for (int i = 1; i <= messageCount; i++)
                {
                    var message = new MapiMessage("sender@mail.example", "reader@mail.example", "Subject " + i, "Body " + i);
                    if (i == 1)
                    {
                        message.Attachments.Add("a.txt", AttachmentBytes);
                    }

                    inbox.AddMessage(message);
                }
            }

            return path;
        }

        /// <summary>
        /// Builds one string per message, as in "Subject 2|Body 2|" where the attachment part is
        /// empty. Ordinal sorting makes the list independent of the order in which the store
        /// enumerates messages.
        /// </summary>
        private static List<string> ReadSubjectsAndBodies(string path)
        {
            var items = new List<string>();
            using PersonalStorage pst = PersonalStorage.FromFile(path);
            FolderInfo inbox = pst.RootFolder.GetSubFolder("Inbox");
            foreach (MessageInfo info in inbox.EnumerateMessages())
            {
                MapiMessage message = pst.ExtractMessage(info);
                string attachments = string.Join(",", message.Attachments.Select(a => a.LongFileName + ":" + Encoding.ASCII.GetString(a.BinaryData)));
                items.Add(message.Subject + "|" + message.Body + "|" + attachments);
            }

            items.Sort(StringComparer.Ordinal);
            return items;
        }

        private static string FolderTree(FolderInfo folder)
        {
            // Recursive: each folder prints its name and then its children in brackets, so a leaf
            // Inbox appears as "Inbox()".
            return folder.DisplayName + "(" + string.Join(",", folder.GetSubFolders().Select(FolderTree)) + ")";
        }

        private static string FolderTree(string path)
        {
            using PersonalStorage pst = PersonalStorage.FromFile(path);
            return FolderTree(pst.RootFolder);
        }

        /// <summary>
        /// Restores both header CRCs after an edit: 471 bytes from offset 8 go to offset 4, and 516
        /// bytes from offset 8 go to offset 524. Neither target lies inside either range, so the
        /// order of the two writes does not matter.
        /// </summary>
        private static void SetHeaderCrcs(byte[] file)
        {
            BitConverter.GetBytes(PstCrc32.Compute(file, 8, 471)).CopyTo(file, 4);
            BitConverter.GetBytes(PstCrc32.Compute(file, 8, 516)).CopyTo(file, 524);
        }

        private static string[] LogLinesMentioning(string text)
        {
            // The folder is shared by all tests and runs; if it is missing, the search returns no
            // lines rather than throwing.
            string logs = Path.Combine(AppContext.BaseDirectory, "Config", "Logs");
            return Directory.Exists(logs)
                ? Directory.GetFiles(logs).SelectMany(File.ReadAllLines).Where(l => l.Contains(text)).ToArray()
                : Array.Empty<string>();
        }

        private Task<PstRepairResult> Repair(RepairPst repair, string source, CancellationToken token = default)
        {
            return repair.RepairAsync(source, _output, token, _tempRoot);
        }

        [Fact]
        public async Task RepairRefusesBadArgumentsBeforeAnyWork()
        {
            var repair = new RepairPst();
            string existing = Path.Combine(_folder, "a.pst");
            // The file only has to exist, so that the third call passes the source checks and
            // fails on the blank output folder.
            File.WriteAllBytes(existing, new byte[600]);

            PstRepairResult empty = await repair.RepairAsync("", _folder);
            PstRepairResult missing = await repair.RepairAsync(Path.Combine(_folder, "missing.pst"), _folder);
            PstRepairResult noOutput = await repair.RepairAsync(existing, " ");

            Assert.False(empty.IsSuccess);
            Assert.Equal("Source PST path is empty.", empty.ErrorMessage);
            Assert.Equal("Source PST file does not exist.", missing.ErrorMessage);
            Assert.Equal("Output folder is empty.", noOutput.ErrorMessage);
            // a.pst is still the only file in _folder, which was the output folder for the first
            // two calls, so none of the calls wrote anything.
            Assert.Single(Directory.GetFiles(_folder));
        }

        [Fact]
        public async Task SoundFileRepairsToACopyWithTheSameContent()
        {
            string source = WriteSample("sound");

            PstRepairResult result = await Repair(new RepairPst(), source);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(Path.Combine(_output, Path.GetFileNameWithoutExtension(source) + "_Repaired.pst"), result.RepairedPstPath);
            Assert.Equal(FolderTree(source), FolderTree(result.RepairedPstPath));
            Assert.Contains("Inbox()", FolderTree(result.RepairedPstPath));
            Assert.Equal(new[] { "Subject 1|Body 1|a.txt:attached text", "Subject 2|Body 2|", "Subject 3|Body 3|" }, ReadSubjectsAndBodies(result.RepairedPstPath));
            Assert.False(Directory.Exists(_tempRoot) && Directory.EnumerateFileSystemEntries(_tempRoot).Any());
        }

        [Fact]
        public async Task BrokenHeaderCrcIsRepairedByTheNormalStage()
        {
            string source = WriteSample("crc");
            byte[] original = File.ReadAllBytes(source);
            byte[] damaged = (byte[])original.Clone();
            // Only the CRC at offset 4 is zeroed, and the expected output is the original file, so
            // the normal stage may restore that field and nothing else.
            Array.Clear(damaged, 4, 4);
            File.WriteAllBytes(source, damaged);

            PstRepairResult result = await Repair(new RepairPst(), source);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(original, File.ReadAllBytes(result.RepairedPstPath));
            Assert.Single(LogLinesMentioning("PST REPAIR SUCCESS | Candidate=" + Path.GetFileNameWithoutExtension(source) + "_NormalRepaired.pst"));
        }

        [Fact]
        public async Task NonzeroCbPMapFreeIsClearedAndTheFileRepairs()
        {
            string source = WriteSample("pmapfree");
            byte[] damaged = File.ReadAllBytes(source);
            // Writes 12800 as an eight-byte value at offset 208, makes both CRCs cover it, then
            // breaks the first CRC again, so the file has two faults and the field must still come
            // out as zero.
            BitConverter.GetBytes(12800UL).CopyTo(damaged, 208);
            SetHeaderCrcs(damaged);
            Array.Clear(damaged, 4, 4);
            File.WriteAllBytes(source, damaged);

            PstRepairResult result = await Repair(new RepairPst(), source);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(Path.Combine(_output, Path.GetFileNameWithoutExtension(source) + "_Repaired.pst"), result.RepairedPstPath);
            Assert.Equal(0UL, BitConverter.ToUInt64(File.ReadAllBytes(result.RepairedPstPath), 208));
            Assert.Equal(new[] { "Subject 1|Body 1|a.txt:attached text", "Subject 2|Body 2|", "Subject 3|Body 3|" }, ReadSubjectsAndBodies(result.RepairedPstPath));
        }

        [Fact]
        public async Task ZeroedNbtRootIsRebuiltByDeepRecovery()
        {
            string source = WriteSample("root");
            byte[] original = File.ReadAllBytes(source);
            byte[] damaged = (byte[])original.Clone();
            // With the CRCs restored, the header check passes but the store cannot be opened, as
            // the next line asserts.
            Array.Clear(damaged, 216, 16);
            SetHeaderCrcs(damaged);
            File.WriteAllBytes(source, damaged);
            Assert.ThrowsAny<Exception>(() => PersonalStorage.FromFile(source).Dispose());

            PstRepairResult result = await Repair(new RepairPst(), source);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            byte[] repaired = File.ReadAllBytes(result.RepairedPstPath);
            // Thirty-two bytes are compared although only sixteen were cleared, so the rebuild
            // must also leave the next sixteen unchanged.
            Assert.Equal(original.AsSpan(216, 32).ToArray(), repaired.AsSpan(216, 32).ToArray());
            // The rebuilt AMap marks every page and block, trailers included, and the PMap page.
            Assert.Equal(original.AsSpan(0x4400, 496).ToArray(), repaired.AsSpan(0x4400, 496).ToArray());
            Assert.Equal(new[] { "Subject 1|Body 1|a.txt:attached text", "Subject 2|Body 2|", "Subject 3|Body 3|" }, ReadSubjectsAndBodies(result.RepairedPstPath));
        }

        [Fact]
        public async Task ForensicCandidateIsScoredAndTheWinnerLandsInTheOutputFolder()
        {
            string source = WriteSample("forensic");

            PstRepairResult result = await Repair(new RepairPst(), source);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.True(File.Exists(result.RepairedPstPath));
            Assert.StartsWith(_output, result.RepairedPstPath);
            // Filtering by the unique temp path limits the match to this run; an undamaged store
            // is expected to score 300.
            Assert.Single(LogLinesMentioning(_tempRoot), l => l.Contains("FORENSIC CANDIDATE ACCEPTED | Score=300"));
        }

        [Fact]
        public async Task DestroyedBTreesFailWithTheLastStageReasonAndLeaveNothingBehind()
        {
            string source = WriteSample("destroyed");
            DestroyBTrees(source);

            PstRepairResult result = await Repair(new RepairPst(), source);

            Assert.False(result.IsSuccess);
            Assert.StartsWith("Physical recovery failed:", result.ErrorMessage);
            Assert.False(Directory.Exists(_output) && Directory.EnumerateFileSystemEntries(_output).Any());
            Assert.Empty(Directory.Exists(_tempRoot) ? Directory.GetDirectories(_tempRoot) : Array.Empty<string>());
        }

        [Fact]
        public async Task TwoFilesInARowDoNotMixTheirRoots()
        {
            var repair = new RepairPst();
            string first = WriteSample("first");
            byte[] firstBytes = File.ReadAllBytes(first);
            Array.Clear(firstBytes, 216, 16);
            SetHeaderCrcs(firstBytes);
            File.WriteAllBytes(first, firstBytes);
            // One RepairPst instance repairs both files, and this destroyed one must fail even
            // though the zeroed-root file was rebuilt just before it.
            string second = WriteSample("second", 30);
            DestroyBTrees(second);

            PstRepairResult firstResult = await Repair(repair, first);
            PstRepairResult secondResult = await Repair(repair, second);

            Assert.True(firstResult.IsSuccess, firstResult.ErrorMessage);
            Assert.False(secondResult.IsSuccess);
            Assert.StartsWith("Physical recovery failed:", secondResult.ErrorMessage);
        }

        [Fact]
        public async Task RootFolderWhoseMessagesCannotBeReadScoresBelowASoundOne()
        {
            string source = WriteSample("contents");
            byte[] file = File.ReadAllBytes(source);
            // The root folder's contents table is node 0x12E; one flipped byte fails its block CRC.
            ulong bid = FindLeafEntry(file, 0x81, 32, 0x12E, 8);
            long ib = (long)FindLeafEntry(file, 0x80, 24, bid & ~1UL, 8);
            file[ib] ^= 0xFF;
            File.WriteAllBytes(source, file);

            PstRepairResult result = await Repair(new RepairPst(), source);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            string[] accepted = LogLinesMentioning(_tempRoot).Where(l => l.Contains("CANDIDATE ACCEPTED")).ToArray();
            Assert.NotEmpty(accepted);
            // Every accepted candidate must score 200, below the 300 that a sound store scores in
            // the forensic-candidate test.
            Assert.All(accepted, l => Assert.Contains("Score=200", l));
        }

        /// <summary>
        /// Reads a value from the leaf entry with the given key in the B-tree pages of one type.
        /// </summary>
        private static ulong FindLeafEntry(byte[] file, byte pageType, int entrySize, ulong key, int valueOffset)
        {
            // Steps through the file in 512-byte pages from offset 512 and stops before a page
            // that would run past the end. A page is used only if byte 496 equals pageType and
            // byte 491 is zero.
            for (int page = 512; page + 512 <= file.Length; page += 512)
            {
                if (file[page + 496] != pageType || file[page + 491] != 0)
                {
                    continue;
                }

                // Byte 488 holds the entry count, and entry i starts at page + i * entrySize with
                // the key in its first eight bytes; with 32-byte entries, i = 2 starts at page +
                // 64. The first match wins, and no match throws.
                for (int i = 0; i < file[page + 488]; i++)
                {
                    int entry = page + i * entrySize;
                    if (BitConverter.ToUInt64(file, entry) == key)
                    {
                        return BitConverter.ToUInt64(file, entry + valueOffset);
                    }
                }
            }

            throw new InvalidDataException("No leaf entry " + key);
        }

        private static void DestroyBTrees(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            Array.Clear(file, 216, 32);
            for (int page = 512; page + 512 <= file.Length; page += 512)
            {
                // A page counts when byte 496 is 0x80 or 0x81 and byte 497 repeats it; zeroing
                // both makes the page fail this test and FindLeafEntry's type check.
                if ((file[page + 496] == 0x80 || file[page + 496] == 0x81) && file[page + 497] == file[page + 496])
                {
                    file[page + 496] = 0;
                    file[page + 497] = 0;
                }
            }

            SetHeaderCrcs(file);
            File.WriteAllBytes(path, file);
        }

        [Fact(Timeout = 60000)]
        public async Task FileEndingAtTheFirstAMapFailsInsteadOfHanging()
        {
            string source = WriteSample("short");
            byte[] file = File.ReadAllBytes(source);
            // The eight-byte value at 184 now equals the new file length, 0x4400, so it points
            // just past the last byte.
            Array.Resize(ref file, 0x4400);
            BitConverter.GetBytes(0x4400UL).CopyTo(file, 184);
            SetHeaderCrcs(file);
            File.WriteAllBytes(source, file);

            // The repair runs on a pool thread under a 60-second limit, so a repair that loops
            // fails this test instead of stalling the run.
            PstRepairResult result = await Task.Run(() => Repair(new RepairPst(), source));

            Assert.False(result.IsSuccess);
        }

        [Fact]
        public async Task ForensicStageScansThePageGridAndRefusesWhatItCannotOpen()
        {
            string source = WriteSample("scan");
            string work = Path.Combine(_folder, "forensic");
            var forensic = new ForensicRecoveryService();

            PstRecoveryReport report = await forensic.RecoverAsync(source, work);

            Assert.Equal(PstRecoveryStatus.Success, report.Status);
            Assert.Equal(PstRecoveryMode.ForensicRecovery, report.Mode);
            Assert.True(File.Exists(report.OutputPath));
            Assert.Equal(work, Path.GetDirectoryName(report.OutputPath));
            // The scan of a sound sample must find at least two NBT candidates and one BBT
            // candidate; the assertion message prints both counts.
            Assert.True(report.NbtCandidates >= 2 && report.BbtCandidates >= 1, report.NbtCandidates + "/" + report.BbtCandidates);
            Assert.Equal(1, new NbtParser().Parse(source, CancellationToken.None).Max(p => p.Level));

            // The same work folder is reused, and the refused run must also leave the first run's
            // output file gone.
            DestroyBTrees(source);
            PstRecoveryReport refused = await forensic.RecoverAsync(source, work);

            Assert.Equal(PstRecoveryStatus.Failed, refused.Status);
            Assert.Equal(string.Empty, refused.OutputPath);
            Assert.False(File.Exists(report.OutputPath));
        }

        [Fact]
        public void BlockWhoseSizeRunsPastTheFileEndIsNotValid()
        {
            string source = WriteSample("block");
            // 512 + (2^64 - 1 - 256) wraps to 255 in unsigned 64-bit arithmetic, so a small sum
            // must not be taken to mean that the block fits.
            var block = new PhysicalBlock { Offset = 512, Size = ulong.MaxValue - 256 };

            Assert.False(new PhysicalBlockValidator().Validate(source, block));
        }

        [Fact]
        public async Task CancellationIsRethrown()
        {
            string source = WriteSample("cancel");
            using var cancelled = new CancellationTokenSource();
            // The token is cancelled before the call, so the job must throw instead of returning a
            // failed result; ThrowsAnyAsync also accepts derived exceptions such as
            // TaskCanceledException.
            cancelled.Cancel();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Repair(new RepairPst(), source, cancelled.Token));
        }
    }
}
