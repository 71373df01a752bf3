/*
 * Passes a non-blank path to an existing file at least HeaderSize bytes long, which is 564 bytes;
 * any exception, such as denied access, gives false.
 */
using System.IO;

namespace IxsaTra.Services.Validation;

public sealed class RepairedPstValidator
{
    private const long HeaderSize = 564;

    public bool ValidateFile(string path)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(path)
                && File.Exists(path)
                && new FileInfo(path).Length >= HeaderSize;
        }
        catch
        {
            return false;
        }
    }
}
