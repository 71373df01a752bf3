/*
 * Stages and outcomes of a run; NotStarted is listed first, so it is the default value.
 */
namespace IxsaTra.Models.Recovery
{
    public enum PstRecoveryStatus
    {
        NotStarted,

        Scanning,

        Analyzing,

        Reconstructing,

        Validating,

        Success,

        PartialRecovery,

        Failed,

        Unrecoverable
    }
}
