/*
 * Recovery modes a run or report can carry; NormalRepair is listed first, so it is the default
 * value.
 */
namespace IxsaTra.Models.Recovery
{
    public enum PstRecoveryMode
    {
        NormalRepair,

        DeepRepair,

        StructuralRecovery,

        ForensicRecovery,

        FullReconstruction
    }
}
