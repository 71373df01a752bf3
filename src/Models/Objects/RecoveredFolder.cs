/*
 * Extends RecoveredObject with child folders and contained messages; both lists start empty and
 * are get-only, so they are never replaced.
 */
namespace IxsaTra.Models.Objects
{
    public sealed class RecoveredFolder : RecoveredObject
    {
        public List<RecoveredFolder> Children { get; } =
            new();

        public List<RecoveredMessage> Messages { get; } =
            new();
    }
}
