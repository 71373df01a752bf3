/*
 * Copies the source PST into the output folder, which is created if it is missing, as
 * baseName_ForensicCandidate.pst, overwriting any file with that name, and returns the new path. A
 * missing source, a blank folder, or any failure other than cancellation gives null.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IxsaTra.Services.Reconstruction;

public sealed class PstReconstructionService
{
    public async Task<string?> CreateWorkingCandidateAsync(
        string sourcePath,
        string outputFolder,
        string baseName,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!File.Exists(sourcePath) || string.IsNullOrWhiteSpace(outputFolder))
            {
                return null;
            }

            Directory.CreateDirectory(outputFolder);
            var output = Path.Combine(outputFolder, baseName + "_ForensicCandidate.pst");
            // The token is checked only before the copy starts; once File.Copy is running, it is
            // not interrupted.
            await Task.Run(() => File.Copy(sourcePath, output, true), cancellationToken);
            return output;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
