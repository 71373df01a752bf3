/*
 * Prepare always returns true and performs no work of any kind.
 */
namespace IxsaTra.Services.Reconstruction;

public sealed class HeapWriter
{
    public bool Prepare()
    {
        try
        {
            return true;
        }
        catch
        {
            return false;
        }
    }
}
