/*
 * Runs one forensic pass over a PST file and returns a PstRecoveryReport whose Status moves
 * through Scanning, Analyzing, Reconstructing and Validating. Scanned physical blocks feed a chain
 * of discovery, redundancy, orphan and ranking steps, and the results become evidence. The NBT,
 * BBT and header results serve only as counts. A working candidate is then built in the output
 * folder and kept only if final validation passes. Other failures come back as a Failed report,
 * while cancellation deletes the candidate and rethrows.
 */
using System.IO;
using IxsaTra.loggers;
using IxsaTra.Models.Recovery;
using IxsaTra.Services.Bbt;
using IxsaTra.Services.Forensic;
using IxsaTra.Services.Nbt;
using IxsaTra.Services.Physical;
using IxsaTra.Services.Reconstruction;
using IxsaTra.Services.Validation;

namespace IxsaTra.Services;

/// <summary>
/// RepairPst's forensic stage: scan, analyse, reconstruct and validate a working candidate.
/// Each call builds its own parts, so one instance keeps no state between files.
/// </summary>
public sealed class ForensicRecoveryService
{
    public async Task<PstRecoveryReport> RecoverAsync(
        string sourcePath,
        string outputFolder,
        CancellationToken cancellationToken = default)
    {
        // A null source path is stored as empty. This same report object is returned on every path
        // except cancellation.
        var report = new PstRecoveryReport
        {
            SourcePath = sourcePath ?? string.Empty,
            Mode = PstRecoveryMode.ForensicRecovery,
            Status = PstRecoveryStatus.NotStarted
        };

        // Declared outside the try so that both catch blocks can delete a partly built candidate.
        string? candidatePath = null;

        try
        {
            // Bad input is reported rather than thrown: a missing or blank source, or a blank
            // output folder, returns Failed before any file is created.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath) || string.IsNullOrWhiteSpace(outputFolder))
            {
                report.Status = PstRecoveryStatus.Failed;
                report.ErrorMessage = "Forensic recovery needs an existing source file and an output folder.";
                return report;
            }

            var context = new PstRecoveryContext
            {
                SourcePath = sourcePath,
                FileLength = new FileInfo(sourcePath).Length,
                WorkingFolder = outputFolder,
                CancellationToken = cancellationToken
            };
            report.FileLength = context.FileLength;
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);

            report.Status = PstRecoveryStatus.Scanning;
            var blocks = await Task.Run(() => new PhysicalBlockScanner().Scan(sourcePath, cancellationToken), cancellationToken);
            var blockValidator = new PhysicalBlockValidator();
            foreach (var block in blocks)
            {
                blockValidator.Validate(sourcePath, block);
            }

            report.PhysicalBlockCandidates = blocks.Count;
            // The parsers give null when the source cannot be read.
            report.NbtCandidates = (new NbtParser().Parse(sourcePath, cancellationToken) ?? throw new IOException("The NBT pages could not be read.")).Count;
            // A null parse result becomes an IOException, which the general catch below turns into
            // a Failed report carrying this message.
            report.BbtCandidates = (new BbtParser().Parse(sourcePath, cancellationToken) ?? throw new IOException("The BBT pages could not be read.")).Count;
            IReadOnlyList<string> headerCandidates = new PstHeaderRepairer().CreateRecoveryCandidates(sourcePath, outputFolder, baseName);
            report.HeaderCandidates = headerCandidates.Count;
            // Header candidates are created only to be counted, and each one is deleted straight
            // away so none remains in the output folder.
            foreach (string headerCandidate in headerCandidates)
            {
                File.Delete(headerCandidate);
            }

            report.Status = PstRecoveryStatus.Analyzing;
            context.Candidates.AddRange(new CandidateDiscoveryService().Discover(blocks, cancellationToken));
            var alternatives = new RedundancyAnalyzer().FindAlternatives(context.Candidates);
            var orphans = new OrphanRecoveryService().Recover(alternatives);
            // Each ranked candidate becomes one evidence entry, so RecoveredObjects equals the
            // number of ranked candidates.
            foreach (var candidate in new RecoveryEvidenceService().Rank(orphans))
            {
                context.Evidence.Add(new PstRecoveryEvidence
                {
                    Offset = candidate.Offset,
                    Size = candidate.Size,
                    EvidenceType = candidate.Type,
                    Score = candidate.TotalScore,
                    Description = candidate.Type + " at offset " + candidate.Offset
                });
            }

            report.Evidence.AddRange(context.Evidence);
            report.RecoveredObjects = context.Evidence.Count;

            report.Status = PstRecoveryStatus.Reconstructing;
            // The candidate is built from the source path, output folder and base name only, and a
            // null result means no candidate was made.
            candidatePath = await new PstReconstructionService().CreateWorkingCandidateAsync(sourcePath, outputFolder, baseName, cancellationToken);
            // The Prepare checks run in order and stop at the first one that returns false, and
            // any false discards the candidate through Fail.
            if (candidatePath == null ||
                !new NbtWriter().Prepare() || !new BbtWriter().Prepare() || !new HeapWriter().Prepare() ||
                !new FolderTreeWriter().Prepare() || !new FinalPstBuilder().Prepare())
            {
                return Fail(report, candidatePath, "Forensic reconstruction could not build a working candidate.");
            }

            report.Status = PstRecoveryStatus.Validating;
            string validatedPath = candidatePath;
            if (!await Task.Run(() => new FinalRecoveryValidator().Validate(validatedPath), cancellationToken))
            {
                return Fail(report, candidatePath, "Forensic candidate failed final validation.");
            }

            // OutputPath is set only here, on success, and Fail clears it on every failure.
            report.OutputPath = candidatePath;
            report.Status = PstRecoveryStatus.Success;
            return report;
        }
        catch (OperationCanceledException)
        {
            // Cancellation does not produce a report: the candidate is removed and the exception
            // goes back to the caller.
            DeleteCandidate(candidatePath);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is logged and becomes a Failed report that carries the
            // exception's message.
            CLogger.GetObject().WriteLog("Forensic recovery failed: " + ex.Message);
            return Fail(report, candidatePath, ex.Message);
        }
    }

    /// <summary>
    /// Deletes the candidate first, then marks the same report Failed with the message and an empty
    /// output path.
    /// </summary>
    private static PstRecoveryReport Fail(PstRecoveryReport report, string? candidatePath, string message)
    {
        DeleteCandidate(candidatePath);
        report.Status = PstRecoveryStatus.Failed;
        report.ErrorMessage = message;
        report.OutputPath = string.Empty;
        return report;
    }

    private static void DeleteCandidate(string? candidatePath)
    {
        // Deletion errors are logged and swallowed, so cleanup never replaces the failure or
        // cancellation already under way.
        try
        {
            if (!string.IsNullOrEmpty(candidatePath) && File.Exists(candidatePath))
            {
                File.Delete(candidatePath);
            }
        }
        catch (Exception ex)
        {
            CLogger.GetObject().WriteLog("Forensic candidate could not be deleted: " + ex.Message);
        }
    }
}
