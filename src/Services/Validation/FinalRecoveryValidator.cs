/*
 * Chains three checks with short-circuit &&, so the Aspose open is skipped for a blank path or for
 * a missing or undersized file.
 */
namespace IxsaTra.Services.Validation;

public sealed class FinalRecoveryValidator
{
    private readonly RepairedPstValidator _file = new();
    private readonly AsposePstValidator _aspose = new();
    private readonly OutlookCompatibilityValidator _outlook = new();

    public bool Validate(string path)
    {
        try
        {
            return _file.ValidateFile(path)
                && _aspose.Validate(path)
                && _outlook.Validate(path);
        }
        catch
        {
            return false;
        }
    }
}
