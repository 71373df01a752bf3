/*
 * Health states for a physical block; Valid is listed first, so it is the default value.
 */
namespace IxsaTra.Models.Physical
{
    public enum BlockHealth
    {
        Valid,

        Partial,

        Corrupted,

        Unknown,

        Unrecoverable
    }
}
