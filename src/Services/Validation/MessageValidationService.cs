/*
 * Passes any non-null message, whatever its type or content.
 */
namespace IxsaTra.Services.Validation;

public sealed class MessageValidationService
{
    public bool Validate(object message)
    {
        try
        {
            return message != null;
        }
        catch
        {
            return false;
        }
    }
}
