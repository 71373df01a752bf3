/*
 * Pairs a source path with its repaired path; both default to empty strings.
 */
namespace IxsaTra.Models
{
    public sealed class PstFileModel
    {
        public string SourcePath { get; init; } = string.Empty;

        public string RepairedPath { get; init; } = string.Empty;
    }
}
