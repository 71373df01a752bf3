/*
 * Repairs a damaged PST file by running several independent recovery stages on it, scoring the
 * file each stage produces, and copying the best one to the output folder. RepairAsync drives the
 * whole run: it makes a private work folder, tries a header-only repair, then deep, forensic,
 * advanced and physical-block recovery, and passes each produced file to
 * EvaluateRecoveryCandidateAsync. That scorer rewrites the candidate's header in place, checks the
 * raw header bytes, then opens the file with Aspose.Email and walks its folder tree. The winning
 * file is copied out, its header is synchronized and Aspose-checked once more, and the work folder
 * is deleted on every path. Cancellation is rethrown at every level, while every other failure is
 * logged and becomes a score of -1, a false result or a failed result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using IxsaTra.loggers;
using IxsaTra.Models;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services
{
    /// <summary>
    /// Each RepairAsync call creates and deletes its own uniquely named work folder, so the files
    /// of separate calls never share paths; only the helper objects and the five repair fields
    /// below live on the instance.
    /// </summary>
    public sealed class RepairPst
    {
        /// <summary>
        /// The four helpers are created once in the constructor and reused by every RepairAsync
        /// call; this class only consumes the paths, headers and reports they return.
        /// </summary>
        private readonly PstHeaderAnalyzer _headerAnalyzer;
        private readonly PstHeaderRepairer _headerRepairer;
        private readonly PstDeepRecovery _deepRecovery;
        private readonly ForensicRecoveryService _forensicRecovery;

        /// <summary>
        /// Instance state that RepairAsync sets back to zero and false at the start of every call,
        /// before any input check, so a value from one call never carries into the next.
        /// </summary>
        private ulong _repairedNbtBid = 0;
        private ulong _repairedNbtIb = 0;
        private ulong _repairedBbtBid = 0;
        private ulong _repairedBbtIb = 0;
        private bool _hasRepairedNbtBbtRoots = false;

        /// <summary>
        /// Builds the four helpers; an exception from any of their constructors is rethrown
        /// unchanged, so an instance either holds all four or is never created.
        /// </summary>
        public RepairPst()
        {
            try
            {
                _headerAnalyzer = new PstHeaderAnalyzer();
                _headerRepairer = new PstHeaderRepairer();
                _deepRecovery = new PstDeepRecovery();
                _forensicRecovery = new ForensicRecoveryService();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a success result with the final path and its analyzed header, or a failed result
        /// with a reason; only OperationCanceledException escapes. A blank source path, a missing
        /// source file or a blank output folder fail before any work folder exists. Example of
        /// choosing: if normal repair scores 200, deep recovery 300 and physical recovery 300, deep
        /// wins, because a later stage replaces the best only with a strictly higher score.
        /// </summary>
        public async Task<PstRepairResult> RepairAsync(
            string sourcePath,
            string outputFolder,
            CancellationToken cancellationToken = default,
            string temporaryRootPath = null)
        {
            // Stays empty until the work folder is created, so the finally block skips cleanup for
            // the early returns above it.
            string tempFolder = string.Empty;
            string finalOutputPath;

            // One failure text per stage. Each is filled only when its stage produced no file or
            // threw, not when a produced file later scored -1, and together they decide the
            // failure message when nothing is copied out.
            string normalFailureReason = string.Empty;
            string deepFailureReason = string.Empty;
            string advancedFailureReason = string.Empty;
            string physicalFailureReason = string.Empty;

            // Best candidate so far. -1 means none accepted yet, so the first accepted candidate,
            // which scores 200 or 300, always replaces it.
            string bestCandidatePath = string.Empty;
            int bestCandidateScore = -1;

            try
            {
                _repairedNbtBid = 0;
                _repairedNbtIb = 0;
                _repairedBbtBid = 0;
                _repairedBbtIb = 0;
                _hasRepairedNbtBbtRoots = false;

                // Checked before any file access; a token that is already cancelled throws here
                // and nothing is created on disk.
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    return PstRepairResult.CreateFailed("Source PST path is empty.");
                }

                if (!File.Exists(sourcePath))
                {
                    return PstRepairResult.CreateFailed("Source PST file does not exist.");
                }

                if (string.IsNullOrWhiteSpace(outputFolder))
                {
                    return PstRepairResult.CreateFailed("Output folder is empty.");
                }

                string baseName = Path.GetFileNameWithoutExtension(sourcePath);

                // All stage outputs are written inside this folder and the whole folder is deleted
                // in the finally block, which is why the winning file is copied, not moved, to the
                // output folder.
                tempFolder = CreateTemporaryRepairFolder(temporaryRootPath);

                if (string.IsNullOrWhiteSpace(tempFolder))
                {
                    return PstRepairResult.CreateFailed("Unable to create temporary repair folder.");
                }

                PstHeader originalHeader;

                // Analysis of the source header is best-effort: a failure is logged and replaced
                // by a default PstHeader, whose only later use is the HasRequiredLength test when
                // the failure message is chosen.
                try
                {
                    originalHeader = _headerAnalyzer.Analyze(sourcePath);
                }
                catch (Exception ex)
                {
                    originalHeader = new PstHeader();

                    CLogger.GetObject().WriteLog(
                        "ORIGINAL HEADER ANALYSIS FAILED | " +
                        sourcePath +
                        " | " +
                        ex);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Normal repair writes a new file named <base>_NormalRepaired.pst in the work
                // folder; any file already at that path is removed first so a leftover cannot pass
                // the File.Exists test below.
                string normalPath = Path.Combine(
                    tempFolder,
                    baseName + "_NormalRepaired.pst");

                DeleteWorkingFile(normalPath);

                try
                {
                    HeaderValidationResult normalResult =
                        await TryNormalRepairAsync(
                            sourcePath,
                            normalPath,
                            cancellationToken);

                    // A result marked Success is scored only if its file is really present. Being
                    // first, an accepted normal candidate always becomes the best, since the best
                    // score starts at -1.
                    if (normalResult.Success && File.Exists(normalPath))
                    {
                        int normalScore = await EvaluateRecoveryCandidateAsync(
                            normalPath,
                            "NORMAL",
                            cancellationToken);

                        if (normalScore > bestCandidateScore)
                        {
                            bestCandidatePath = normalPath;
                            bestCandidateScore = normalScore;
                        }
                    }
                    else
                    {
                        // A failed result with no message gets a generic text so the failure chain
                        // at the end still has something non-empty to report for this stage.
                        normalFailureReason = string.IsNullOrWhiteSpace(
                            normalResult.ErrorMessage)
                            ? "Normal repair failed."
                            : normalResult.ErrorMessage;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown at every stage rather than recorded as a stage
                    // failure, so the run ends at once and the finally block cleans up.
                    throw;
                }
                catch (Exception ex)
                {
                    normalFailureReason = "Normal repair exception: " + ex.Message;

                    CLogger.GetObject().WriteLog(
                        "NORMAL REPAIR EXCEPTION | " + ex);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Deep, advanced and physical recovery each get their own subfolder under the work
                // folder, so outputs with the same base name from different passes do not
                // overwrite each other.
                string deepRecoveryFolder = Path.Combine(
                    tempFolder,
                    ".PstDeepRecovery");

                Directory.CreateDirectory(deepRecoveryFolder);

                try
                {
                    // The helper returns a path; an empty string and a path with no file behind it
                    // both count as no output and set the failure text.
                    string deepRecoveredPath = await _deepRecovery.TryRecoverAsync(
                        sourcePath,
                        deepRecoveryFolder,
                        baseName,
                        cancellationToken);

                    if (!string.IsNullOrWhiteSpace(deepRecoveredPath) &&
                        File.Exists(deepRecoveredPath))
                    {
                        int deepScore =
                            await EvaluateRecoveryCandidateAsync(
                                deepRecoveredPath,
                                "DEEP",
                                cancellationToken);

                        if (deepScore > bestCandidateScore)
                        {
                            bestCandidatePath = deepRecoveredPath;
                            bestCandidateScore = deepScore;
                        }
                    }
                    else
                    {
                        deepFailureReason =
                            "Deep recovery did not produce a PST file.";
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    deepFailureReason =
                        "Deep recovery exception: " + ex.Message;

                    CLogger.GetObject().WriteLog(
                        "DEEP RECOVERY EXCEPTION | " + ex);
                }

                // The forensic candidate is scored and competes like the other stages; it is
                // copied to the output folder only if it wins.
                try
                {
                    // The forensic pass writes into the work folder itself. Unlike the other
                    // stages it records no failure text, so a forensic failure never shows in the
                    // final failure message; a Success status whose OutputPath has no file is
                    // still passed on, and the scorer returns -1 for it.
                    PstRecoveryReport forensicReport =
                        await _forensicRecovery.RecoverAsync(
                            sourcePath,
                            tempFolder,
                            cancellationToken);

                    if (forensicReport.Status == PstRecoveryStatus.Success &&
                        !string.IsNullOrWhiteSpace(
                            forensicReport.OutputPath))
                    {
                        int forensicScore =
                            await EvaluateRecoveryCandidateAsync(
                                forensicReport.OutputPath,
                                "FORENSIC",
                                cancellationToken);

                        if (forensicScore > bestCandidateScore)
                        {
                            bestCandidatePath = forensicReport.OutputPath;
                            bestCandidateScore = forensicScore;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "FORENSIC RECOVERY EXCEPTION | " + ex);
                }

                cancellationToken.ThrowIfCancellationRequested();

                string advancedRecoveryFolder = Path.Combine(
                    tempFolder,
                    ".PstAdvancedRecovery");

                Directory.CreateDirectory(advancedRecoveryFolder);

                try
                {
                    // Same pattern as the deep pass. Equal scores never replace an earlier
                    // candidate, so among ties the earliest stage in the order normal, deep,
                    // forensic, advanced, physical wins.
                    string advancedRecoveredPath =
                        await _deepRecovery.TryAdvancedRecoveryAsync(
                            sourcePath,
                            advancedRecoveryFolder,
                            baseName,
                            cancellationToken);

                    if (!string.IsNullOrWhiteSpace(advancedRecoveredPath) &&
                        File.Exists(advancedRecoveredPath))
                    {
                        int advancedScore =
                            await EvaluateRecoveryCandidateAsync(
                                advancedRecoveredPath,
                                "ADVANCED",
                                cancellationToken);

                        if (advancedScore > bestCandidateScore)
                        {
                            bestCandidatePath = advancedRecoveredPath;
                            bestCandidateScore = advancedScore;
                        }
                    }
                    else
                    {
                        advancedFailureReason =
                            "Advanced recovery did not produce a PST file.";
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    advancedFailureReason =
                        "Advanced recovery exception: " + ex.Message;

                    CLogger.GetObject().WriteLog(
                        "ADVANCED RECOVERY EXCEPTION | " + ex);
                }

                cancellationToken.ThrowIfCancellationRequested();

                string physicalRecoveryFolder = Path.Combine(
                    tempFolder,
                    ".PstPhysicalRecovery");

                Directory.CreateDirectory(physicalRecoveryFolder);

                try
                {
                    // Last stage tried; its file wins only with a score strictly above every
                    // earlier candidate's.
                    string physicalRecoveredPath =
                        await _deepRecovery.TryPhysicalBlockRecoveryAsync(
                            sourcePath,
                            physicalRecoveryFolder,
                            baseName,
                            cancellationToken);

                    if (!string.IsNullOrWhiteSpace(physicalRecoveredPath) &&
                        File.Exists(physicalRecoveredPath))
                    {
                        int physicalScore =
                            await EvaluateRecoveryCandidateAsync(
                                physicalRecoveredPath,
                                "PHYSICAL",
                                cancellationToken);

                        if (physicalScore > bestCandidateScore)
                        {
                            bestCandidatePath = physicalRecoveredPath;
                            bestCandidateScore = physicalScore;
                        }
                    }
                    else
                    {
                        physicalFailureReason =
                            "Physical recovery did not produce a PST file.";
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    physicalFailureReason =
                        "Physical recovery exception: " + ex.Message;

                    CLogger.GetObject().WriteLog(
                        "PHYSICAL RECOVERY EXCEPTION | " + ex);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Every accepted candidate scores at least 200, since the header metadata and
                // Aspose checks both add 100, so this threshold admits any accepted candidate and
                // excludes the -1 that means none. The File.Exists recheck covers a candidate file
                // that is gone after scoring.
                if (!string.IsNullOrWhiteSpace(bestCandidatePath) &&
                    File.Exists(bestCandidatePath) &&
                    bestCandidateScore >= 200)
                {
                    try
                    {
                        // The output name is always <base>_Repaired.pst; a file already there is
                        // deleted first and the copy is made with overwrite on.
                        finalOutputPath = Path.Combine(
                            outputFolder,
                            baseName + "_Repaired.pst");

                        Directory.CreateDirectory(outputFolder);

                        DeleteWorkingFile(finalOutputPath);
                        File.Copy(
                            bestCandidatePath,
                            finalOutputPath,
                            true);

                        cancellationToken.ThrowIfCancellationRequested();

                        // The header is synchronized again on the copy in the output folder; if
                        // that fails the copy is deleted so no unchecked file stays there. The
                        // rewrite runs on a worker thread so the caller's context stays free
                        // during the file I/O.
                        bool synchronized =
                            await Task.Run(
                                () =>
                                    SynchronizeFinalPstHeader(
                                        finalOutputPath,
                                        cancellationToken),
                                cancellationToken);

                        if (!synchronized)
                        {
                            DeleteWorkingFile(finalOutputPath);

                            CLogger.GetObject().WriteLog(
                                "FINAL CANDIDATE REJECTED | Header synchronization failed | " +
                                bestCandidatePath);
                        }
                        else
                        {
                            // The copy must also open in Aspose.Email; if it does not, it is
                            // deleted below and the run falls through to the failure message.
                            bool asposeValid =
                                await ValidateWithAsposeAsync(
                                    finalOutputPath,
                                    cancellationToken);

                            if (asposeValid)
                            {
                                // The header put in the result is read from the output file after
                                // synchronization, not from the source, so it carries the
                                // rewritten length and AMap offset.
                                PstHeader finalHeader =
                                    _headerAnalyzer.Analyze(finalOutputPath);

                                // The return value is not used; success depends only on the
                                // synchronization and Aspose checks above.
                                SetExportedPstDisplayName(
                                    finalOutputPath,
                                    Path.GetFileNameWithoutExtension(
                                        finalOutputPath));

                                CLogger.GetObject().WriteLog(
                                    "PST REPAIR SUCCESS | Candidate=" +
                                    Path.GetFileName(bestCandidatePath) +
                                    " | Score=" +
                                    bestCandidateScore);

                                return PstRepairResult.CreateSuccess(
                                    finalOutputPath,
                                    finalHeader);
                            }

                            // Reached when Aspose rejects the copy: the rejected file is removed
                            // so the output folder holds no PST that failed validation.
                            DeleteWorkingFile(finalOutputPath);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "FINAL CANDIDATE PROCESSING FAILED | " +
                            ex);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The message names the stage run latest that recorded a reason, checked from
                // physical back to normal. For example, if normal repair failed and deep recovery
                // threw, the text starts with "Deep recovery failed:". Only when no stage recorded
                // a reason do the header-length and generic messages apply, which also happens
                // when every stage produced a file but none was accepted or the final copy was
                // rejected.
                string failureReason;

                if (!string.IsNullOrWhiteSpace(physicalFailureReason))
                {
                    failureReason =
                        "Physical recovery failed: " +
                        physicalFailureReason;
                }
                else if (!string.IsNullOrWhiteSpace(advancedFailureReason))
                {
                    failureReason =
                        "Advanced recovery failed: " +
                        advancedFailureReason;
                }
                else if (!string.IsNullOrWhiteSpace(deepFailureReason))
                {
                    failureReason =
                        "Deep recovery failed: " +
                        deepFailureReason;
                }
                else if (!string.IsNullOrWhiteSpace(normalFailureReason))
                {
                    failureReason =
                        "Normal repair failed: " +
                        normalFailureReason;
                }
                else if (!originalHeader.HasRequiredLength)
                {
                    failureReason =
                        "PST header is incomplete and no valid recovery candidate was found.";
                }
                else
                {
                    failureReason =
                        "PST repair failed. No valid repaired PST was produced.";
                }

                CLogger.GetObject().WriteLog(
                    "PST REPAIR FAILED | File=" +
                    sourcePath +
                    " | " +
                    failureReason +
                    " | BestScore=" +
                    bestCandidateScore);

                return PstRepairResult.CreateFailed(failureReason);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other unexpected exception becomes a failed result carrying its message;
                // only cancellation leaves this method as an exception.
                CLogger.GetObject().WriteLog(
                    "RepairAsync exception: " + ex);

                return PstRepairResult.CreateFailed(
                    "PST repair failed: " + ex.Message);
            }
            finally
            {
                // Cleanup runs on every path, including cancellation and the early returns after
                // the folder was made; a failing delete is only logged and never replaces the
                // result or an exception already in flight.
                try
                {
                    if (!string.IsNullOrWhiteSpace(tempFolder))
                    {
                        CleanupRecoveryFolder(tempFolder);
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "Repair cleanup exception: " + ex);
                }
            }
        }

        /// <summary>
        /// Scores one candidate: -1 means rejected, otherwise 100 for valid header metadata, 100
        /// for opening in Aspose.Email, and 100 more if the folder walk passes, so an accepted
        /// candidate scores 200 or 300. The candidate file is changed in place by the header
        /// rewrite before any check runs. Any exception other than cancellation is logged and
        /// scores -1.
        /// </summary>
        private async Task<int> EvaluateRecoveryCandidateAsync(
            string candidatePath,
            string recoveryName,
            CancellationToken cancellationToken)
        {
            int score = 0;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(candidatePath) ||
                    !File.Exists(candidatePath))
                {
                    return -1;
                }

                // The header is rewritten first so the stored file length, last AMap offset and
                // CRCs match the file as the stage left it; the metadata check below would fail on
                // stale values.
                bool headerPatched =
                    await Task.Run(() =>
                        SynchronizeFinalPstHeader(
                            candidatePath,
                            cancellationToken),
                        cancellationToken);

                if (!headerPatched)
                {
                    // Fallback when no valid AMap page was found or the written length did not
                    // verify. It fixes the length, fixed bytes and CRCs but leaves ibAMapLast and
                    // cbPMapFree as they were.
                    headerPatched =
                        await Task.Run(() =>
                            RepairHeaderAfterFileModification(
                                candidatePath,
                                cancellationToken),
                            cancellationToken);
                }

                if (!headerPatched)
                {
                    CLogger.GetObject().WriteLog(
                        recoveryName +
                        " CANDIDATE HEADER REPAIR FAILED | " +
                        candidatePath);

                    return -1;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Checks the raw header bytes. ibAMapLast must equal the offset computed from the
                // file length, so a candidate passes only when the last computed AMap slot held a
                // valid page during the rewrite, or when, after the fallback, the stored value
                // already matched.
                bool outlookHeaderValid =
                    await Task.Run(() =>
                        ValidateOutlookHeaderMetadata(
                            candidatePath,
                            cancellationToken),
                        cancellationToken);

                if (outlookHeaderValid)
                {
                    score += 100;
                }
                else
                {
                    CLogger.GetObject().WriteLog(
                        recoveryName +
                        " CANDIDATE HEADER METADATA INVALID | " +
                        candidatePath);

                    return -1;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Failing to open in Aspose.Email rejects the candidate outright, unlike the
                // folder walk below.
                bool asposeValid = await ValidateWithAsposeAsync(
                    candidatePath,
                    cancellationToken);

                if (!asposeValid)
                {
                    CLogger.GetObject().WriteLog(
                        recoveryName +
                        " CANDIDATE REJECTED BY ASPOSE | " +
                        candidatePath);

                    return -1;
                }

                score += 100;

                cancellationToken.ThrowIfCancellationRequested();

                // The folder walk returns false only when the root folder's name or message list
                // cannot be read; damaged messages and subfolders are logged but do not lower the
                // score. A false here costs the third 100 points and keeps the candidate at 200.
                bool outlookValid = await ValidateOutlookCompatibilityAsync(
                    candidatePath,
                    cancellationToken);

                if (outlookValid)
                {
                    score += 100;
                }
                else
                {
                    CLogger.GetObject().WriteLog(
                        recoveryName +
                        " CANDIDATE HAS RECOVERABLE FOLDER/MESSAGE CORRUPTION | " +
                        candidatePath +
                        " | Candidate retained because Aspose and header validation succeeded.");
                }

                CLogger.GetObject().WriteLog(
                    recoveryName +
                    " CANDIDATE ACCEPTED | Score=" +
                    score +
                    " | " +
                    candidatePath);

                return score;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    recoveryName +
                    " CANDIDATE EVALUATION FAILED | " +
                    candidatePath +
                    " | " +
                    ex);

                return -1;
            }
        }

        /// <summary>
        /// Runs the header repairer on a worker thread and turns any exception except cancellation
        /// into a failed HeaderValidationResult, so the caller always gets either a result or a
        /// cancellation. The target is deleted first so the repairer never starts with a file
        /// already at that path.
        /// </summary>
        private async Task<HeaderValidationResult> TryNormalRepairAsync(
            string sourcePath,
            string repairedPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                DeleteWorkingFile(repairedPath);

                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        return _headerRepairer.Repair(sourcePath, repairedPath);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        return new HeaderValidationResult
                        {
                            Success = false,
                            WasRepaired = false,
                            WorkingPath = string.Empty,
                            Header = new PstHeader(),
                            ErrorMessage =
                                "Normal header repair failed: " +
                                ex.Message
                        };
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Same failed result as the inner handler, for exceptions raised outside the
                // worker lambda.
                return new HeaderValidationResult
                {
                    Success = false,
                    WasRepaired = false,
                    WorkingPath = string.Empty,
                    Header = new PstHeader(),
                    ErrorMessage =
                        "Normal header repair failed: " +
                        ex.Message
                };
            }
        }

        /// <summary>
        /// True only when Aspose.Email opens the file and exposes a non-null root folder. The
        /// root's name and child count are read for the log line, and any exception there also
        /// gives false. The store is opened and disposed inside the worker, so the file handle is
        /// released before the caller copies, deletes or rewrites the file.
        /// </summary>
        private async Task<bool> ValidateWithAsposeAsync(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    LogAsposeValidation(
                        pstPath,
                        "PST path is empty.");

                    return false;
                }

                if (!File.Exists(pstPath))
                {
                    LogAsposeValidation(
                        pstPath,
                        "PST file does not exist.");

                    return false;
                }

                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // A file Aspose cannot parse throws here and reaches the catch below,
                        // which logs the exception type, message and inner message and returns
                        // false.
                        using (Aspose.Email.Storage.Pst.PersonalStorage pst =
                            Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath))
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            if (pst.RootFolder == null)
                            {
                                LogAsposeValidation(
                                    pstPath,
                                    "Aspose opened PST but RootFolder is null.");

                                return false;
                            }

                            cancellationToken.ThrowIfCancellationRequested();

                            var rootFolder = pst.RootFolder;

                            string rootName =
                                rootFolder.DisplayName ?? string.Empty;

                            cancellationToken.ThrowIfCancellationRequested();

                            // A null subfolder collection logs as 0 children instead of throwing.
                            int childFolderCount =
                                rootFolder.GetSubFolders()?.Count ?? 0;

                            LogAsposeValidation(
                                pstPath,
                                "Aspose message store and root folder validation succeeded. Root=\"" +
                                rootName +
                                "\" | ChildFolders=" +
                                childFolderCount);

                            return true;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        LogAsposeValidation(
                            pstPath,
                            "Aspose rejected PST. Type=" +
                            ex.GetType().FullName +
                            " | Message=" +
                            ex.Message +
                            " | Inner=" +
                            (ex.InnerException?.Message ??
                            "None"));

                        return false;
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogAsposeValidation(
                    pstPath,
                    "Outer validation exception. Type=" +
                    ex.GetType().FullName +
                    " | Message=" +
                    ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Every Aspose validation outcome passes through here; the empty catch keeps a failing
        /// logger from turning a validation result into an exception.
        /// </summary>
        private void LogAsposeValidation(
            string pstPath,
            string message)
        {
            try
            {
                CLogger.GetObject().WriteLog(
                    "ASPOSE VALIDATION | PST=" +
                    (pstPath ?? string.Empty) +
                    " | " +
                    message);
            }
            catch
            {
                // Never allow logging failures to affect recovery.
            }
        }

        /// <summary>
        /// Returns the path of a new, empty work folder, or string.Empty if it cannot be created.
        /// The caller treats empty as failure. Without a root path, the folder is created under the
        /// system temp path in a "IxsaTra" subfolder.
        /// </summary>
        private string CreateTemporaryRepairFolder(string temporaryRootPath = null)
        {
            try
            {
                string rootFolder;

                if (string.IsNullOrWhiteSpace(temporaryRootPath))
                {
                    rootFolder = Path.Combine(
                        Path.GetTempPath(),
                        "IxsaTra");
                }
                else
                {
                    // A relative root path is resolved against the process's current directory.
                    rootFolder = Path.GetFullPath(temporaryRootPath);
                }

                Directory.CreateDirectory(rootFolder);

                // The "N" format gives 32 hex digits without hyphens, so each call gets a distinct
                // folder name even when several runs share one root.
                string workFolder = Path.Combine(
                    rootFolder,
                    Guid.NewGuid().ToString("N"));

                Directory.CreateDirectory(workFolder);

                return workFolder;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes the work folder and everything in it. Failures are only logged, so files still
        /// held open elsewhere can remain on disk.
        /// </summary>
        private void CleanupRecoveryFolder(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder))
                {
                    return;
                }

                if (!Directory.Exists(folder))
                {
                    return;
                }

                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Removes a file if present. A blank path, a missing file or a delete error all end
        /// without an exception (errors are logged), so callers that depend on the file being gone
        /// test File.Exists themselves.
        /// </summary>
        public void DeleteWorkingFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Opens the file with Aspose.Email on a worker thread and walks the whole folder tree from
        /// the root, extracting every message. The result is that of the root folder alone, by the
        /// rule of ValidatePstFolderTree. A blank path or a missing file returns false without
        /// logging.
        /// </summary>
        private async Task<bool> ValidateOutlookCompatibilityAsync(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    return false;
                }

                if (!File.Exists(pstPath))
                {
                    return false;
                }

                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        using (Aspose.Email.Storage.Pst.PersonalStorage pst =
                            Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath))
                        {
                            // A null storage or root folder counts as failing the check.
                            if (pst == null ||
                                pst.RootFolder == null)
                            {
                                return false;
                            }

                            cancellationToken.ThrowIfCancellationRequested();

                            return ValidatePstFolderTree(
                                pst,
                                pst.RootFolder,
                                cancellationToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "OUTLOOK COMPATIBILITY VALIDATION FAILED | " +
                            pstPath +
                            " | " +
                            ex.Message);

                        return false;
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "OUTLOOK COMPATIBILITY VALIDATION ERROR | " +
                    pstPath +
                    " | " +
                    ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Lighter form of the walk below: it reads only MessageInfo properties from the folder
        /// listing and never extracts full messages or attachments. Its result follows the same
        /// rule, false only when the folder's own name or message list cannot be read.
        /// </summary>
        private bool ValidatePstFolderTree(
            Aspose.Email.Storage.Pst.FolderInfo folder,
            CancellationToken cancellationToken)
        {
            try
            {
                if (folder == null)
                {
                    return false;
                }

                cancellationToken.ThrowIfCancellationRequested();

                bool folderAccessible = true;
                int validMessages = 0;
                int corruptedMessages = 0;

                try
                {
                    // Reading the name is the first probe; if even that throws, the folder is
                    // treated as unreadable and its messages and children are not visited.
                    _ = folder.DisplayName;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "PST FOLDER HEADER VALIDATION FAILED | " +
                        ex);

                    return false;
                }

                IEnumerable<Aspose.Email.Storage.Pst.MessageInfo> messages;

                try
                {
                    // If listing messages throws, the folder is marked inaccessible but the walk
                    // continues with an empty list, so its subfolders are still checked and
                    // logged.
                    messages = folder.EnumerateMessages();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "PST MESSAGE ENUMERATION FAILED | Folder=" +
                        SafeFolderName(folder) +
                        " | " +
                        ex);

                    folderAccessible = false;
                    messages = Array.Empty<Aspose.Email.Storage.Pst.MessageInfo>();
                }

                foreach (Aspose.Email.Storage.Pst.MessageInfo message in messages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Null entries and unreadable or empty entry ids count as corrupted and skip
                    // the message; the later property reads only log on failure and change neither
                    // count.
                    if (message == null)
                    {
                        corruptedMessages++;

                        CLogger.GetObject().WriteLog(
                            "PST MESSAGE VALIDATION SKIPPED | Folder=" +
                            SafeFolderName(folder) +
                            " | MessageInfo is null.");

                        continue;
                    }

                    try
                    {
                        byte[] entryId = null;

                        try
                        {
                            entryId = message.EntryId;
                        }
                        catch (Exception ex)
                        {
                            corruptedMessages++;
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE ENTRY ID READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);

                            continue;
                        }

                        if (entryId == null || entryId.Length == 0)
                        {
                            corruptedMessages++;

                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE INVALID ENTRY ID | Folder=" +
                                SafeFolderName(folder));

                            continue;
                        }

                        try
                        {
                            // These reads only test whether each property can be decoded; the
                            // values are discarded.
                            _ = message.EntryIdString;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE ENTRY ID STRING READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            _ = message.MessageClass;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE CLASS READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            _ = message.Subject;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE SUBJECT READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            _ = message.SenderRepresentativeName;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE SENDER READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            _ = message.DisplayTo;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE TO READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            _ = message.DisplayCC;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE CC READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        // A message counts as valid once its entry id was read, whatever happened
                        // to the optional reads above.
                        validMessages++;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        corruptedMessages++;

                        CLogger.GetObject().WriteLog(
                            "PST MESSAGE VALIDATION FAILED | Folder=" +
                            SafeFolderName(folder) +
                            " | " +
                            ex);
                    }
                }

                IEnumerable<Aspose.Email.Storage.Pst.FolderInfo>
                    childFolders;

                try
                {
                    childFolders = folder.GetSubFolders();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "PST SUBFOLDER ENUMERATION FAILED | Folder=" +
                        SafeFolderName(folder) +
                        " | " +
                        ex);

                    // If subfolders cannot be listed, the result is whatever was found for this
                    // folder's own messages.
                    return folderAccessible;
                }

                foreach (Aspose.Email.Storage.Pst.FolderInfo childFolder in childFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // Recursion depth follows the folder nesting in the file; a child's false
                        // is logged but not passed up to the parent.
                        bool childValid =
                            ValidatePstFolderTree(
                                childFolder,
                                cancellationToken);

                        if (!childValid)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST CHILD FOLDER STRUCTURE INVALID | ParentFolder=" +
                                SafeFolderName(folder) +
                                " | ChildFolder=" +
                                SafeFolderName(childFolder));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "PST CHILD FOLDER VALIDATION EXCEPTION | ParentFolder=" +
                            SafeFolderName(folder) +
                            " | " +
                            ex);
                    }
                }

                // The count line is written only when something was damaged, so a fully readable
                // folder leaves no summary in the log.
                if (corruptedMessages > 0)
                {
                    CLogger.GetObject().WriteLog(
                        "PST FOLDER VALIDATION | Folder=" +
                        SafeFolderName(folder) +
                        " | ValidMessages=" +
                        validMessages.ToString() +
                        " | CorruptedMessages=" +
                        corruptedMessages.ToString() +
                        " | Folder retained for recovery.");
                }

                return folderAccessible;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "PST FOLDER VALIDATION FAILED | " +
                    ex);

                return false;
            }
        }

        /// <summary>
        /// Walks one folder and then, recursively, its subfolders. It returns false only when the
        /// folder's own name or its messages cannot be read, or on an unexpected exception. Unreadable messages and
        /// attachments are counted and logged but never make the result false. A child folder that
        /// fails is logged and does not change the parent's result, so in practice the outcome
        /// depends on the top folder passed in.
        /// </summary>
        private bool ValidatePstFolderTree(
            Aspose.Email.Storage.Pst.PersonalStorage pst,
            Aspose.Email.Storage.Pst.FolderInfo folder,
            CancellationToken cancellationToken)
        {
            try
            {
                // The storage is needed as well as the folder because full messages are extracted
                // through it by entry id.
                if (pst == null || folder == null)
                {
                    return false;
                }

                cancellationToken.ThrowIfCancellationRequested();

                bool folderAccessible = true;
                int validMessages = 0;
                int corruptedMessages = 0;
                int corruptedAttachments = 0;

                try
                {
                    _ = folder.DisplayName;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "PST FOLDER HEADER VALIDATION FAILED | " +
                        ex);

                    return false;
                }

                IEnumerable<Aspose.Email.Storage.Pst.MessageInfo> messages;

                try
                {
                    messages = folder.EnumerateMessages();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "PST MESSAGE ENUMERATION FAILED | Folder=" +
                        SafeFolderName(folder) +
                        " | " +
                        ex);

                    folderAccessible = false;
                    messages = Array.Empty<Aspose.Email.Storage.Pst.MessageInfo>();
                }

                foreach (Aspose.Email.Storage.Pst.MessageInfo messageInfo in messages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (messageInfo == null)
                    {
                        corruptedMessages++;

                        CLogger.GetObject().WriteLog(
                            "PST MESSAGE SKIPPED | Folder=" +
                            SafeFolderName(folder) +
                            " | MessageInfo is null.");

                        continue;
                    }

                    try
                    {
                        byte[] entryId = null;

                        // Assigned only after the entry id checks, so a message skipped early
                        // never reaches extraction.
                        Aspose.Email.Mapi.MapiMessage extractedMessage;

                        try
                        {
                            entryId = messageInfo.EntryId;
                        }
                        catch (Exception ex)
                        {
                            corruptedMessages++;

                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE ENTRY ID READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);

                            continue;
                        }

                        if (entryId == null || entryId.Length == 0)
                        {
                            corruptedMessages++;

                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE INVALID ENTRY ID | Folder=" +
                                SafeFolderName(folder));

                            continue;
                        }

                        try
                        {
                            _ = messageInfo.EntryIdString;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST ENTRY ID STRING READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            _ = messageInfo.MessageClass;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE CLASS READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            _ = messageInfo.Subject;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE SUBJECT READ FAILED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        extractedMessage = null;

                        try
                        {
                            // Extraction reads the message's data blocks. A throw or a null result
                            // counts the message as corrupted and skips it, in addition to the
                            // entry id checks above.
                            extractedMessage = pst.ExtractMessage(entryId);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            corruptedMessages++;

                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE DATA BLOCK CORRUPTED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);

                            continue;
                        }

                        if (extractedMessage == null)
                        {
                            corruptedMessages++;

                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE EXTRACTION RETURNED NULL | Folder=" +
                                SafeFolderName(folder));

                            continue;
                        }

                        // Subject, plain body and HTML body are each read in their own try so one
                        // damaged property is logged without hiding the others; none of these
                        // reads changes the counts.
                        try
                        {
                            _ = extractedMessage.Subject;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE SUBJECT DATA CORRUPTED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            _ = extractedMessage.Body;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE BODY CORRUPTED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            _ = extractedMessage.BodyHtml;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST MESSAGE HTML BODY CORRUPTED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        try
                        {
                            // One attachment can add up to three to the damaged count, one per
                            // unreadable name property, or one if it is null or its whole check
                            // throws; an unreadable collection adds one. These counts only feed
                            // the log line.
                            var attachments =
                                extractedMessage.Attachments;

                            if (attachments != null)
                            {
                                int attachmentCount =
                                    attachments.Count;

                                // The count is read once before the loop and indexing runs from 0
                                // to count - 1.
                                for (int i = 0; i < attachmentCount; i++)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();

                                    try
                                    {
                                        var attachment =
                                            attachments[i];

                                        if (attachment == null)
                                        {
                                            corruptedAttachments++;
                                            continue;
                                        }

                                        try
                                        {
                                            _ = attachment.DisplayName;
                                        }
                                        catch (Exception ex)
                                        {
                                            corruptedAttachments++;

                                            CLogger.GetObject().WriteLog(
                                                "PST ATTACHMENT DISPLAY NAME CORRUPTED | Folder=" +
                                                SafeFolderName(folder) +
                                                " | " +
                                                ex);
                                        }

                                        try
                                        {
                                            _ = attachment.LongFileName;
                                        }
                                        catch (Exception ex)
                                        {
                                            corruptedAttachments++;

                                            CLogger.GetObject().WriteLog(
                                                "PST ATTACHMENT LONG FILE NAME CORRUPTED | Folder=" +
                                                SafeFolderName(folder) +
                                                " | " +
                                                ex);
                                        }

                                        try
                                        {
                                            _ = attachment.FileName;
                                        }
                                        catch (Exception ex)
                                        {
                                            corruptedAttachments++;

                                            CLogger.GetObject().WriteLog(
                                                "PST ATTACHMENT FILE NAME CORRUPTED | Folder=" +
                                                SafeFolderName(folder) +
                                                " | " +
                                                ex);
                                        }
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        corruptedAttachments++;

                                        CLogger.GetObject().WriteLog(
                                            "PST ATTACHMENT VALIDATION FAILED | Folder=" +
                                            SafeFolderName(folder) +
                                            " | " +
                                            ex);
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            corruptedAttachments++;

                            CLogger.GetObject().WriteLog(
                                "PST ATTACHMENT COLLECTION CORRUPTED | Folder=" +
                                SafeFolderName(folder) +
                                " | " +
                                ex);
                        }

                        // A message whose extraction succeeded counts as valid even when its
                        // bodies or attachments were damaged.
                        validMessages++;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        corruptedMessages++;

                        CLogger.GetObject().WriteLog(
                            "PST MESSAGE VALIDATION FAILED | Folder=" +
                            SafeFolderName(folder) +
                            " | " +
                            ex);
                    }
                }

                IEnumerable<Aspose.Email.Storage.Pst.FolderInfo> childFolders;

                try
                {
                    childFolders = folder.GetSubFolders();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(
                        "PST SUBFOLDER ENUMERATION FAILED | Folder=" +
                        SafeFolderName(folder) +
                        " | " +
                        ex);

                    return folderAccessible;
                }

                foreach (Aspose.Email.Storage.Pst.FolderInfo childFolder in childFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        bool childValid =
                            ValidatePstFolderTree(
                                pst,
                                childFolder,
                                cancellationToken);

                        if (!childValid)
                        {
                            CLogger.GetObject().WriteLog(
                                "PST CHILD FOLDER VALIDATION FAILED | ParentFolder=" +
                                SafeFolderName(folder) +
                                " | ChildFolder=" +
                                SafeFolderName(childFolder));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "PST CHILD FOLDER VALIDATION EXCEPTION | ParentFolder=" +
                            SafeFolderName(folder) +
                            " | " +
                            ex);
                    }
                }

                // Only the log tells damaged folders apart; the return value still reflects just
                // the readability of this folder's name and message list.
                if (corruptedMessages > 0 || corruptedAttachments > 0)
                {
                    CLogger.GetObject().WriteLog(
                        "PST FOLDER VALIDATION COMPLETED WITH RECOVERABLE CORRUPTION | Folder=" +
                        SafeFolderName(folder) +
                        " | ValidMessages=" +
                        validMessages.ToString() +
                        " | CorruptedMessages=" +
                        corruptedMessages.ToString() +
                        " | CorruptedAttachments=" +
                        corruptedAttachments.ToString());
                }

                return folderAccessible;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "PST FOLDER VALIDATION FAILED | " +
                    ex);

                return false;
            }
        }

        /// <summary>
        /// Gives a log label that never throws: &lt;NULL&gt; for no folder, &lt;UNKNOWN&gt; for a
        /// blank name, and &lt;CORRUPTED&gt; when reading the name throws.
        /// </summary>
        private string SafeFolderName(
            Aspose.Email.Storage.Pst.FolderInfo folder)
        {
            try
            {
                if (folder == null)
                {
                    return "<NULL>";
                }

                return string.IsNullOrWhiteSpace(folder.DisplayName)
                    ? "<UNKNOWN>"
                    : folder.DisplayName;
            }
            catch
            {
                return "<CORRUPTED>";
            }
        }

        /// <summary>
        /// Adds to the repaired PST the folders that exist in the source PST but not in the
        /// repaired one, together with the messages of each folder it creates. Both files must
        /// exist; the source is only read, while the repaired file, opened with the extra true
        /// argument, receives the new folders and messages. Returns true only if at least one
        /// folder was added, false on any failure, and rethrows cancellation.
        /// </summary>
        private async Task<bool> RepairMissingFolderHierarchyAsync(
            string sourcePath,
            string repairedPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(sourcePath) ||
                    string.IsNullOrWhiteSpace(repairedPath))
                {
                    return false;
                }

                if (!File.Exists(sourcePath) ||
                    !File.Exists(repairedPath))
                {
                    return false;
                }

                return await Task.Run(() =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        using (Aspose.Email.Storage.Pst.PersonalStorage source =
                            Aspose.Email.Storage.Pst.PersonalStorage.FromFile(sourcePath))
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // The repaired store is opened inside the source's using block, so
                            // both stay open for the whole copy and are closed in reverse order.
                            using (Aspose.Email.Storage.Pst.PersonalStorage repaired =
                                Aspose.Email.Storage.Pst.PersonalStorage.FromFile(
                                    repairedPath,
                                    true))
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                Aspose.Email.Storage.Pst.FolderInfo sourceRoot =
                                    source.RootFolder;

                                Aspose.Email.Storage.Pst.FolderInfo repairedRoot =
                                    repaired.RootFolder;

                                if (sourceRoot == null ||
                                    repairedRoot == null)
                                {
                                    return false;
                                }

                                // Matching starts at the two root folders, which are paired
                                // without comparing their names.
                                bool repairedAnything =
                                    RepairMissingFolderChildren(
                                        source,
                                        sourceRoot,
                                        repairedRoot,
                                        cancellationToken);

                                cancellationToken.ThrowIfCancellationRequested();

                                return repairedAnything;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "Missing folder hierarchy recovery failed: " + ex);

                        return false;
                    }
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RepairMissingFolderHierarchyAsync failed: " + ex);

                return false;
            }
        }

        /// <summary>
        /// Walks the source tree below sourceParent and, for each named child, looks for a direct
        /// child of repairedParent with the same name, ignoring case, creating it if absent.
        /// Messages are copied only into folders created in this pass; an existing folder keeps its
        /// contents but its subtree is still walked. Returns true if anything was added at this
        /// level or below. An exception at this level is logged and returns false, even if folders
        /// were already added before it.
        /// </summary>
        private bool RepairMissingFolderChildren(
            Aspose.Email.Storage.Pst.PersonalStorage sourcePst,
            Aspose.Email.Storage.Pst.FolderInfo sourceParent,
            Aspose.Email.Storage.Pst.FolderInfo repairedParent,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                bool repairedAnything = false;

                foreach (Aspose.Email.Storage.Pst.FolderInfo sourceChild in
                    sourceParent.GetSubFolders())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (sourceChild == null)
                    {
                        continue;
                    }

                    // Folders with no usable name are skipped together with their whole subtree,
                    // since there is no name to match or create.
                    string folderName = sourceChild.DisplayName ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(folderName))
                    {
                        continue;
                    }

                    Aspose.Email.Storage.Pst.FolderInfo repairedChild =
                        FindDirectChildFolder(repairedParent, folderName);

                    // Example: the source has Inbox/Projects and the repaired root has Inbox but
                    // no Projects. Inbox is matched and left alone, then the recursion creates
                    // Projects under it and copies the messages of the source Projects into it.
                    if (repairedChild == null)
                    {
                        repairedChild = repairedParent.AddSubFolder(folderName);

                        // If AddSubFolder gives null, this child and its whole subtree are
                        // skipped.
                        if (repairedChild == null)
                        {
                            continue;
                        }

                        repairedAnything = true;

                        CopyMessagesToNewFolder(
                            sourcePst,
                            sourceChild,
                            repairedChild,
                            cancellationToken);
                    }

                    // Two source siblings whose names differ only in case map to the same repaired
                    // folder: the first creates it and gets its messages copied, the second only
                    // has its subfolders merged in.
                    bool childChanged =
                        RepairMissingFolderChildren(
                            sourcePst,
                            sourceChild,
                            repairedChild,
                            cancellationToken);

                    if (childChanged)
                    {
                        repairedAnything = true;
                    }
                }

                return repairedAnything;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RepairMissingFolderChildren failed: " + ex);

                return false;
            }
        }

        /// <summary>
        /// Returns the first direct child whose display name equals folderName, ignoring case, or
        /// null. Children that throw while being read are logged and skipped, and only one level is
        /// searched.
        /// </summary>
        private Aspose.Email.Storage.Pst.FolderInfo FindDirectChildFolder(
            Aspose.Email.Storage.Pst.FolderInfo parentFolder,
            string folderName)
        {
            try
            {
                if (parentFolder == null ||
                    string.IsNullOrWhiteSpace(folderName))
                {
                    return null;
                }

                foreach (Aspose.Email.Storage.Pst.FolderInfo child in
                    parentFolder.GetSubFolders())
                {
                    try
                    {
                        if (child == null)
                        {
                            continue;
                        }

                        // Ordinal comparison ignoring case, so "Inbox" matches "INBOX" regardless
                        // of the current culture.
                        if (string.Equals(
                                child.DisplayName,
                                folderName,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return child;
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "FindDirectChildFolder failed: " + ex);

                return null;
            }
        }

        /// <summary>
        /// Extracts each message of the source folder and adds it to the repaired folder. A message
        /// that fails to extract or add is logged and skipped and the copy goes on with the next;
        /// null arguments return without doing anything.
        /// </summary>
        private void CopyMessagesToNewFolder(
            Aspose.Email.Storage.Pst.PersonalStorage sourcePst,
            Aspose.Email.Storage.Pst.FolderInfo sourceFolder,
            Aspose.Email.Storage.Pst.FolderInfo repairedFolder,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (sourcePst == null ||
                    sourceFolder == null ||
                    repairedFolder == null)
                {
                    return;
                }

                foreach (Aspose.Email.Storage.Pst.MessageInfo messageInfo in
                    sourceFolder.EnumerateMessages())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (messageInfo == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Extraction here takes the MessageInfo itself, while the validation walk
                        // extracts by entry id.
                        Aspose.Email.Mapi.MapiMessage message =
                            sourcePst.ExtractMessage(messageInfo);

                        if (message == null)
                        {
                            continue;
                        }

                        repairedFolder.AddMessage(message);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(
                            "Unable to recover message into recreated folder: " +
                            ex.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "CopyMessagesToNewFolder failed: " + ex);
            }
        }

        /// <summary>
        /// Opens the file with Aspose.Email and returns true when it has a root folder; a blank
        /// path, a missing file, a blank name or any exception give false. The store is closed
        /// without being saved, so the header bytes stay as SynchronizeFinalPstHeader left them.
        /// </summary>
        private bool SetExportedPstDisplayName(
            string pstPath,
            string displayName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    return false;
                }

                if (!File.Exists(pstPath))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    return false;
                }

                using (Aspose.Email.Storage.Pst.PersonalStorage pst =
                    Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath))
                {
                    if (pst.RootFolder == null)
                    {
                        return false;
                    }

                    //
                    // Do NOT call pst.Save()
                    //
                    // The original PST header metadata remains untouched.
                    //

                    return true;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "SetExportedPstDisplayName failed: " + ex);

                return false;
            }
        }

        /// <summary>
        /// Reads the first 564 bytes and checks them field by field against the Unicode PST header
        /// layout, returning false at the first mismatch. The checks on magic values, version and
        /// platform bytes fail silently; later ones log which field failed. It only reads the file,
        /// so it can follow a header rewrite without changing anything.
        /// </summary>
        private bool ValidateOutlookHeaderMetadata(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                {
                    return false;
                }

                using (FileStream stream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    // 564 bytes is the whole header read here; a shorter file cannot hold it and
                    // fails.
                    if (stream.Length < 564)
                    {
                        return false;
                    }

                    byte[] header = new byte[564];

                    int offset = 0;

                    // A read may return fewer bytes than asked, so it loops until the buffer is
                    // full; a zero return means the file ended early.
                    while (offset < header.Length)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int read = stream.Read(
                            header,
                            offset,
                            header.Length - offset);

                        if (read <= 0)
                        {
                            return false;
                        }

                        offset += read;
                    }

                    ulong fileLength = (ulong)stream.Length;

                    // The header must start with this fixed 32-bit value at offset 0 and the
                    // 16-bit client value at offset 8, both read little-endian.
                    if (ReadUInt32(header, 0) != 0x4E444221)
                    {
                        return false;
                    }

                    if (ReadUInt16(header, 8) != 0x4D53)
                    {
                        return false;
                    }

                    // A version below 23 fails, so only headers of version 23 or higher pass, and
                    // the fixed offsets checked below are those of that layout.
                    if (ReadUInt16(header, 10) < 23)
                    {
                        return false;
                    }

                    // Bytes 14 and 15 must both be 0x01.
                    if (header[14] != 0x01 ||
                        header[15] != 0x01)
                    {
                        return false;
                    }

                    // ibFileEof at offset 184 must equal the length on disk exactly; a file grown
                    // or cut after the last header rewrite fails here.
                    ulong ibFileEof = ReadUInt64(header, 184);

                    if (ibFileEof != fileLength)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "ibFileEof does not match physical file length.");

                        return false;
                    }

                    // ibAMapLast at 192 is compared with the value computed from the file length
                    // alone; for a 1,000,000-byte file it must be 779264, logged as BE400.
                    ulong ibAMapLast = ReadUInt64(header, 192);

                    ulong expectedLastAmapOffset =
                        CalculateLastAmapOffset(fileLength);

                    if (ibAMapLast != expectedLastAmapOffset)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "ibAMapLast is incorrect. Stored=" +
                            ibAMapLast.ToString("X") +
                            " Expected=" +
                            expectedLastAmapOffset.ToString("X"));

                        return false;
                    }

                    // cbPMapFree at 208 must be zero, which SynchronizeFinalPstHeader writes.
                    ulong cbPMapFree = ReadUInt64(header, 208);

                    if (cbPMapFree != 0)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "cbPMapFree is not zero.");

                        return false;
                    }

                    // fAMapValid at 248 may be 0, 1 or 2; any other byte fails.
                    byte amapValid = header[248];

                    if (amapValid != 0x00 &&
                        amapValid != 0x01 &&
                        amapValid != 0x02)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "fAMapValid is invalid.");

                        return false;
                    }

                    // Bytes 249 to 255 must all be zero: the ROOT reserved byte, its reserved word
                    // and the four alignment bytes.
                    if (header[249] != 0x00)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "ROOT.bReserved is invalid.");

                        return false;
                    }

                    if (header[250] != 0x00 ||
                        header[251] != 0x00)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "ROOT.wReserved is invalid.");

                        return false;
                    }

                    if (header[252] != 0x00 ||
                        header[253] != 0x00 ||
                        header[254] != 0x00 ||
                        header[255] != 0x00)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "Unicode alignment bytes are invalid.");

                        return false;
                    }

                    // Bytes 256-383 (rgbFM) and 384-511 (rgbFP) must all be 0xFF; a single other
                    // byte anywhere in either range fails.
                    for (int i = 256; i < 384; i++)
                    {
                        if (header[i] != 0xFF)
                        {
                            LogOutlookHeaderFailure(
                                pstPath,
                                "rgbFM contains invalid data.");

                            return false;
                        }
                    }

                    for (int i = 384; i < 512; i++)
                    {
                        if (header[i] != 0xFF)
                        {
                            LogOutlookHeaderFailure(
                                pstPath,
                                "rgbFP contains invalid data.");

                            return false;
                        }
                    }

                    // bSentinel at 512 must be 0x80, bCryptMethod at 513 one of 0x00, 0x01, 0x02
                    // or 0x10, and bytes 514-515 must be zero.
                    if (header[512] != 0x80)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "bSentinel is invalid.");

                        return false;
                    }

                    byte cryptMethod = header[513];

                    if (cryptMethod != 0x00 &&
                        cryptMethod != 0x01 &&
                        cryptMethod != 0x02 &&
                        cryptMethod != 0x10)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "bCryptMethod is invalid.");

                        return false;
                    }

                    if (header[514] != 0x00 ||
                        header[515] != 0x00)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "Header reserved bytes are invalid.");

                        return false;
                    }

                    // The partial CRC stored at offset 4 must match PstCrc32 over the 471 bytes
                    // from offset 8 (bytes 8 to 478), and the full CRC at 524 must match over the
                    // 516 bytes from offset 8 (bytes 8 to 523). Neither stored CRC lies inside
                    // either covered range, so writing one never changes the input of the other.
                    uint partialHeaderCrc =
                        ReadUInt32(header, 4);

                    uint calculatedPartialCrc =
                        PstCrc32.Compute(
                            header,
                            8,
                            471);

                    if (partialHeaderCrc !=
                        calculatedPartialCrc)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "Partial header CRC is invalid.");

                        return false;
                    }

                    uint fullHeaderCrc =
                        ReadUInt32(header, 524);

                    uint calculatedFullHeaderCrc =
                        PstCrc32.Compute(
                            header,
                            8,
                            516);

                    if (fullHeaderCrc !=
                        calculatedFullHeaderCrc)
                    {
                        LogOutlookHeaderFailure(
                            pstPath,
                            "Full header CRC is invalid.");

                        return false;
                    }

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidateOutlookHeaderMetadata failed: " + ex);

                return false;
            }
        }

        /// <summary>
        /// Little-endian read: bytes 0x34 then 0x12 give 0x1234. A null buffer or an offset that
        /// does not leave 2 bytes gives 0 instead of throwing, which the header checks then see as
        /// a mismatch.
        /// </summary>
        private ushort ReadUInt16(
            byte[] buffer,
            int offset)
        {
            try
            {
                if (buffer == null ||
                    offset < 0 ||
                    offset + 2 > buffer.Length)
                {
                    return 0;
                }

                return (ushort)(
                    buffer[offset] |
                    (buffer[offset + 1] << 8));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ReadUInt16 failed: " + ex);

                return 0;
            }
        }

        /// <summary>
        /// Little-endian read of 4 bytes; a null buffer or an offset that does not leave 4 bytes
        /// gives 0.
        /// </summary>
        private uint ReadUInt32(
            byte[] buffer,
            int offset)
        {
            try
            {
                if (buffer == null ||
                    offset < 0 ||
                    offset + 4 > buffer.Length)
                {
                    return 0;
                }

                // Shifting the top byte by 24 can make the int negative, but the cast to uint
                // keeps the same bits, so the value is still correct.
                return (uint)(
                    buffer[offset] |
                    (buffer[offset + 1] << 8) |
                    (buffer[offset + 2] << 16) |
                    (buffer[offset + 3] << 24));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ReadUInt32 failed: " + ex);

                return 0;
            }
        }

        private ulong ReadUInt64(
            byte[] buffer,
            int offset)
        {
            try
            {
                if (buffer == null ||
                    offset < 0 ||
                    offset + 8 > buffer.Length)
                {
                    return 0;
                }

                // The upper bytes are widened to ulong before shifting, because an int shifted by
                // 32 or more uses only the low five bits of the shift count and would give a wrong
                // value.
                return
                    buffer[offset] |
                    ((ulong)buffer[offset + 1] << 8) |
                    ((ulong)buffer[offset + 2] << 16) |
                    ((ulong)buffer[offset + 3] << 24) |
                    ((ulong)buffer[offset + 4] << 32) |
                    ((ulong)buffer[offset + 5] << 40) |
                    ((ulong)buffer[offset + 6] << 48) |
                    ((ulong)buffer[offset + 7] << 56);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ReadUInt64 failed: " + ex);

                return 0;
            }
        }

        /// <summary>
        /// Gives every header check failure the same log prefix, followed by the path and the
        /// failing field.
        /// </summary>
        private void LogOutlookHeaderFailure(
            string pstPath,
            string message)
        {
            try
            {
                CLogger.GetObject().WriteLog(
                    "OUTLOOK HEADER VALIDATION FAILED | PST=" +
                    pstPath +
                    " | " +
                    message);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "LogOutlookHeaderFailure failed: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// Fallback header rewrite, in place: sets ibFileEof to the current length, forces the
        /// sentinel, a known crypt method, zero reserved bytes and 0xFF filler, and recomputes both
        /// CRCs. It does not touch ibAMapLast or cbPMapFree, so a file patched only this way passes
        /// the metadata check only if those already held the expected values. Returns false when
        /// the file is under 564 bytes or cannot be read fully; the file is opened with no sharing
        /// while it is rewritten.
        /// </summary>
        private bool RepairHeaderAfterFileModification(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                {
                    return false;
                }

                using (FileStream stream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    if (stream.Length < 564)
                    {
                        return false;
                    }

                    byte[] header = new byte[564];

                    stream.Position = 0;

                    int offset = 0;

                    while (offset < header.Length)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int read = stream.Read(header, offset, header.Length - offset);

                        if (read <= 0)
                        {
                            return false;
                        }

                        offset += read;
                    }

                    ulong fileLength = checked((ulong)stream.Length);

                    //
                    // Update physical file length.
                    //

                    WriteUInt64(header, 184, fileLength);

                    // Forced to 0x80 here and again after the filler loop; the metadata check
                    // requires this value at 512.
                    header[512] = 0x80;

                    // A crypt method byte outside 0x00, 0x01, 0x02 and 0x10 becomes 0x00; a byte
                    // already in that set is kept.
                    byte cryptMethod = header[513];

                    if (cryptMethod != 0x00 &&
                        cryptMethod != 0x01 &&
                        cryptMethod != 0x02 &&
                        cryptMethod != 0x10)
                    {
                        header[513] = 0x00;
                    }

                    //
                    // Outlook-required ROOT structure.
                    //

                    header[249] = 0x00;
                    header[250] = 0x00;
                    header[251] = 0x00;
                    header[252] = 0x00;
                    header[253] = 0x00;
                    header[254] = 0x00;
                    header[255] = 0x00;

                    WriteUInt32(header, 252, 0);

                    header[514] = 0x00;
                    header[515] = 0x00;

                    //
                    // Unicode AMap/PMap filler bytes.
                    //

                    for (int i = 256; i < 512; i++)
                    {
                        // Fills rgbFM and rgbFP (bytes 256 to 511) with the 0xFF the metadata
                        // check requires there.
                        header[i] = 0xFF;
                    }

                    header[512] = 0x80;

                    //
                    // Recalculate partial CRC.
                    //

                    uint partialCrc = PstCrc32.Compute(header, 8, 471);

                    // The CRCs are computed only after every other header byte is final, since
                    // they cover bytes 8 to 478 and 8 to 523; changing any of those bytes
                    // afterwards would make the stored CRCs fail validation.
                    WriteUInt32(header, 4, partialCrc);

                    //
                    // Recalculate full header CRC.
                    //

                    uint fullCrc = PstCrc32.Compute(header, 8, 516);

                    WriteUInt32(header, 524, fullCrc);

                    // Reading left the stream at offset 564, so it is moved back to 0 before the
                    // 564-byte buffer is written over the old header; Flush(true) pushes the write
                    // through to disk before the handle closes.
                    stream.Position = 0;
                    stream.Write(header, 0, header.Length);
                    stream.Flush(true);

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RepairHeaderAfterFileModification failed: " + ex);

                return false;
            }
        }

        /// <summary>
        /// Writes value little-endian into 8 bytes: 0x0102 becomes 0x02, 0x01 and six zero bytes. A
        /// null buffer or an offset that does not leave 8 bytes leaves the buffer unchanged without
        /// an exception.
        /// </summary>
        private static void WriteUInt64(byte[] buffer, int offset, ulong value)
        {
            try
            {
                if (buffer == null ||
                    offset < 0 ||
                    offset + 8 > buffer.Length)
                {
                    return;
                }

                buffer[offset] = (byte)(value & 0xFF);
                buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
                buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
                buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
                buffer[offset + 4] = (byte)((value >> 32) & 0xFF);
                buffer[offset + 5] = (byte)((value >> 40) & 0xFF);
                buffer[offset + 6] = (byte)((value >> 48) & 0xFF);
                buffer[offset + 7] = (byte)((value >> 56) & 0xFF);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "WriteUInt64 failed: " + ex);
            }
        }

        /// <summary>
        /// Little-endian write of 4 bytes, with the same range rule as WriteUInt64.
        /// </summary>
        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            try
            {
                if (buffer == null ||
                    offset < 0 ||
                    offset + 4 > buffer.Length)
                {
                    return;
                }

                buffer[offset] = (byte)(value & 0xFF);
                buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
                buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
                buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "WriteUInt32 failed: " + ex);
            }
        }

        /// <summary>
        /// Builds a stage failure text from the stage name and the output path, in this order:
        /// blank path, path with no file, or a file that exists.
        /// </summary>
        private string BuildAsposeFailureReason(
            string recoveryName,
            string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return
                        recoveryName +
                        " produced no output PST.";
                }

                if (!File.Exists(path))
                {
                    return
                        recoveryName +
                        " output PST was deleted because validation failed.";
                }

                return
                    recoveryName +
                    " produced a PST that Aspose could not open.";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "BuildAsposeFailureReason failed: " + ex);

                return
                    recoveryName +
                    " validation failed.";
            }
        }

        /// <summary>
        /// Rewrites the header of the file in place so that its stored file length and last AMap
        /// offset match the file as it is now, and cbPMapFree is zero. Both CRCs are then recomputed. This runs on every
        /// candidate during scoring, and again on the final copy, because copying and earlier
        /// repairs can leave the stored values out of step with the real file. Returns false when
        /// the file is shorter than the 564-byte header, when no valid AMap page is found, or when
        /// reading the header back shows a stored length that differs from the length on disk.
        /// </summary>
        private bool SynchronizeFinalPstHeader(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath) ||
                    !File.Exists(pstPath))
                {
                    return false;
                }

                // The length is checked before opening, so a too-short file fails without taking
                // an exclusive handle.
                FileInfo fileInfo = new FileInfo(pstPath);

                if (fileInfo.Length < 564)
                {
                    return false;
                }

                byte[] header = new byte[564];

                // FileShare.None keeps every other reader and writer out while the header is read,
                // changed and written back.
                using (FileStream stream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    stream.Position = 0;

                    int offset = 0;

                    while (offset < header.Length)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int read = stream.Read(
                            header,
                            offset,
                            header.Length - offset);

                        if (read <= 0)
                        {
                            return false;
                        }

                        offset += read;
                    }

                    // The length comes from the open stream, the same handle that will be written,
                    // rather than from the FileInfo above.
                    ulong actualEof =
                        checked((ulong)stream.Length);

                    //
                    // Update physical file length.
                    //

                    WriteUInt64(header, 184, actualEof);

                    //
                    // Update ibAMapLast using the last valid AMap page
                    // found inside the repaired file.
                    //

                    ulong lastAmapOffset =
                        FindLastValidAmapOffset(stream);

                    // Zero is the not-found value, since 17408 is the lowest slot searched.
                    // Returning here leaves the file unchanged, because nothing has been written
                    // yet.
                    if (lastAmapOffset == 0)
                    {
                        CLogger.GetObject().WriteLog(
                            "SynchronizeFinalPstHeader | Could not locate a valid final AMap page.");

                        return false;
                    }

                    // The found page can be earlier than the slot computed from the length when
                    // the later slots hold no valid page; ValidateOutlookHeaderMetadata accepts
                    // only the computed slot, so such a file is rewritten here but still fails
                    // that check.
                    WriteUInt64(header, 192, lastAmapOffset);

                    // cbPMapFree (offset 208) SHOULD be zero; older Outlook files carry a value.
                    WriteUInt64(header, 208, 0);

                    //
                    // Outlook/Aspose structural requirements.
                    //

                    header[512] = 0x80;

                    // Same crypt method rule as the fallback rewrite: values outside the four
                    // accepted ones become 0x00.
                    byte cryptMethod = header[513];

                    if (cryptMethod != 0x00 &&
                        cryptMethod != 0x01 &&
                        cryptMethod != 0x02 &&
                        cryptMethod != 0x10)
                    {
                        cryptMethod = 0x00;
                    }

                    header[513] = cryptMethod;

                    header[514] = 0x00;
                    header[515] = 0x00;

                    //
                    // Recalculate partial header CRC.
                    //

                    uint partialCrc =
                        PstCrc32.Compute(
                            header,
                            8,
                            471);

                    WriteUInt32(
                        header,
                        4,
                        partialCrc);

                    //
                    // Recalculate full header CRC.
                    //

                    uint fullCrc =
                        PstCrc32.Compute(
                            header,
                            8,
                            516);

                    WriteUInt32(
                        header,
                        524,
                        fullCrc);

                    // FindLastValidAmapOffset moved the stream position while reading pages, so it
                    // is reset to 0 before the header is written back.
                    stream.Position = 0;

                    stream.Write(
                        header,
                        0,
                        header.Length);

                    stream.Flush(true);
                }

                // Verification reopens the file with a new handle after the exclusive one is
                // closed. ReadExactly throws if fewer than 564 bytes can be read, and the catch
                // below turns that into false.
                FileInfo updated = new FileInfo(pstPath);

                // Only the first 564 bytes are read back, whatever the file's size.
                byte[] verify = new byte[564];

                using (FileStream verifyStream = new FileStream(
                    pstPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    verifyStream.ReadExactly(verify, 0, verify.Length);
                }

                ulong verifyEof =
                    ReadUInt64(
                        verify,
                        184);

                // For a 1,000,000-byte file, bytes 184 to 191 must decode to 1,000,000; any change
                // in length between the write and this read makes the result false.
                return verifyEof == (ulong)updated.Length;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "SynchronizeFinalPstHeader failed: " + ex);

                return false;
            }
        }

        /// <summary>
        /// Opens the file with Aspose.Email and walks the full folder tree with message extraction
        /// for its log output. The walk's own result is not used, so this returns true whenever the
        /// store opens with a non-null root folder.
        /// </summary>
        private bool ValidatePstFolderHierarchy(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
                {
                    return false;
                }

                using (Aspose.Email.Storage.Pst.PersonalStorage pst =
                    Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath))
                {
                    if (pst.RootFolder == null)
                    {
                        return false;
                    }

                    ValidatePstFolderTree(
                        pst,
                        pst.RootFolder,
                        cancellationToken);

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidatePstFolderHierarchy failed: " + ex);

                return false;
            }
        }

        /// <summary>
        /// Works out where the last AMap page should start from the file length alone. Slots are
        /// placed every 253952 bytes starting at 17408. Example: for a length of 1,000,000 bytes,
        /// pageCount = (1,000,000 - 17408) / 253952 = 3, so the candidate is 17408 + 3 * 253952 =
        /// 779264. For a file of 17408 bytes or fewer it returns 0.
        /// </summary>
        private static ulong CalculateLastAmapOffset(ulong fileLength)
        {
            try
            {
                if (fileLength <= 17408)
                {
                    return 0;
                }

                const ulong amapStride = 253952;
                const ulong firstAmapOffset = 17408;

                ulong pageCount =
                    (fileLength - firstAmapOffset) /
                    amapStride;

                ulong candidate =
                    firstAmapOffset +
                    (pageCount * amapStride);

                //
                // Outlook expects the last AMap page to begin before EOF.
                //

                if (candidate >= fileLength)
                {
                    // Taken only when the length minus 17408 is an exact multiple of 253952: for a
                    // length of 271,360, pageCount is 1 and the candidate equals the length, so it
                    // moves back to 17408.
                    candidate -= amapStride;
                }

                return candidate;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "CalculateLastAmapOffset failed: " + ex);

                return 0;
            }
        }

        /// <summary>
        /// Searches backwards from the slot computed from the length, one 253952-byte step at a
        /// time, for the first slot whose 512-byte page lies wholly inside the file and has 0x84 at
        /// page bytes 496 and 497. Returns that offset, or 0 if no slot down to 17408 qualifies or
        /// on any exception. The stream position is left wherever the last read ended.
        /// </summary>
        private static ulong FindLastValidAmapOffset(FileStream stream)
        {
            try
            {
                if (stream == null || stream.Length < 17408)
                {
                    return 0;
                }

                const ulong amapStride = 253952;
                const ulong firstAmapOffset = 17408;

                ulong fileLength = checked((ulong)stream.Length);

                ulong candidate =
                    CalculateLastAmapOffset(fileLength);

                // A file of exactly 17408 bytes gets 0 from the computation, so the loop does not
                // run and 0 is returned.
                while (candidate >= firstAmapOffset)
                {
                    // A slot whose page would run past the end is skipped: for a length of 271,500
                    // the computed slot is 271,360, and 271,360 + 512 passes the end, so the
                    // search moves to 17408.
                    if (candidate + 512 > fileLength)
                    {
                        // This check stops the search at the lowest slot; subtracting 253952 from
                        // 17408 would wrap around as an unsigned value instead of going below
                        // zero.
                        if (candidate < amapStride)
                        {
                            break;
                        }

                        candidate -= amapStride;
                        continue;
                    }

                    stream.Position =
                        checked((long)candidate);

                    byte[] page = new byte[512];

                    int offset = 0;

                    while (offset < page.Length)
                    {
                        int read = stream.Read(
                            page,
                            offset,
                            page.Length - offset);

                        // A short read leaves offset below 512, so the slot is treated as not
                        // valid and the search moves on.
                        if (read <= 0)
                        {
                            break;
                        }

                        offset += read;
                    }

                    // Both trailer bytes at page offsets 496 and 497 must be 0x84 for the slot to
                    // count as an AMap page.
                    if (offset == page.Length &&
                        page[496] == 0x84 &&
                        page[497] == 0x84)
                    {
                        return candidate;
                    }

                    // Same wrap-around guard as above, applied after a slot was read but did not
                    // qualify.
                    if (candidate < amapStride)
                    {
                        break;
                    }

                    candidate -= amapStride;
                }

                return 0;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "FindLastValidAmapOffset failed: " + ex);

                return 0;
            }
        }
    }
}
