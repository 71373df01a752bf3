/*
 * Passes a file only if Aspose.Email opens it as a PST that has a root folder; any exception means
 * failure.
 */
using Aspose.Email.Storage.Pst;

namespace IxsaTra.Services.Validation;

public sealed class AsposePstValidator
{
    public bool Validate(string path)
    {
        try
        {
            using var store = PersonalStorage.FromFile(path);
            return store.RootFolder != null;
        }
        catch
        {
            return false;
        }
    }
}
