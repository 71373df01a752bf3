/*
 * Passes recovery on to one ForensicRecoveryService held by this instance. The catch rethrows
 * unchanged, so synchronous exceptions reach the caller and the task is returned as is.
 */
using System.Threading;
using System.Threading.Tasks;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services;

public sealed class RepairRecoveryAdapter
{
    private readonly ForensicRecoveryService _forensic = new();

    public Task<PstRecoveryReport> RecoverAsync(
        string sourcePath,
        string outputFolder,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return _forensic.RecoverAsync(sourcePath, outputFolder, cancellationToken);
        }
        catch
        {
            throw;
        }
    }
}
