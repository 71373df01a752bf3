/*
 * Passes an existing file of at least 564 bytes; a null or blank path gives false through
 * File.Exists.
 */
using System.IO;

namespace IxsaTra.Services.Validation;

public sealed class OutlookCompatibilityValidator
{
    private const long HeaderSize = 564;

    public bool Validate(string path)
    {
        try
        {
            return File.Exists(path) && new FileInfo(path).Length >= HeaderSize;
        }
        catch
        {
            return false;
        }
    }
}
