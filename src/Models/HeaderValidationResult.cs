/*
 * Init-only result of a header check; the text fields and Header default to empty values rather
 * than null.
 */
namespace IxsaTra.Models;

public sealed class HeaderValidationResult
{
    public bool Success { get; init; }

    public bool WasRepaired { get; init; }

    public string WorkingPath { get; init; } = string.Empty;

    public PstHeader Header { get; init; } = new();

    public string ErrorMessage { get; init; } = string.Empty;
}
