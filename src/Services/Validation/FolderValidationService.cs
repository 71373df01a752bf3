/*
 * Accepts any non-null root and never examines the object's type or contents.
 */
namespace IxsaTra.Services.Validation;

public sealed class FolderValidationService
{
    public bool Validate(object root)
    {
        try
        {
            return root != null;
        }
        catch
        {
            return false;
        }
    }
}
