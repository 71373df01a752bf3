using System.IO;
using IxsaTra.Models.Physical;

namespace IxsaTra.Services.Physical;

public sealed class PhysicalBlockValidator
{
    /// <summary>
    /// Checks only that the block's range fits inside the file as it is now. On success it sets
    /// Health to Valid on the passed block.
    /// </summary>
    public bool Validate(string pstPath, PhysicalBlock block)
    {
        try
        {
            if (block == null || string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
            {
                return false;
            }

            var info = new FileInfo(pstPath);
            if (block.Offset >= (ulong)info.Length)
            {
                return false;
            }

            // Size is compared with the room left after Offset, so a very large Size cannot wrap
            // the sum and pass this test.
            if (block.Size == 0 || block.Size > (ulong)info.Length - block.Offset)
            {
                return false;
            }

            block.Health = BlockHealth.Valid;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
