/*
 * Writes the whole byte array at the stream's current position. Null arguments or a failed write
 * return false instead of throwing.
 */
using System.IO;

namespace IxsaTra.Services.Reconstruction;

public sealed class PstWriter
{
    public bool WriteRegion(Stream destination, byte[] data)
    {
        try
        {
            if (destination == null || data == null)
            {
                return false;
            }

            destination.Write(data, 0, data.Length);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
