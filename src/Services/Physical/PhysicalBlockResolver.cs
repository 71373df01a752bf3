/*
 * Reads an exact byte range of the PST into a new PhysicalBlock marked Valid. It returns null for
 * a missing file, a size of zero or above int.MaxValue, a range past the end of the file, a stream
 * that ends early, or any failure other than cancellation, which propagates.
 */
using System;
using System.IO;
using System.Threading;
using IxsaTra.Models.Physical;

namespace IxsaTra.Services.Physical;

public sealed class PhysicalBlockResolver
{
    public PhysicalBlock? Resolve(
        string pstPath,
        ulong offset,
        ulong size,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!File.Exists(pstPath) || size == 0 || size > int.MaxValue)
            {
                return null;
            }

            using var stream = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Offset is already below the file length and size is at most int.MaxValue, so offset
            // + size cannot wrap in ulong.
            if (offset >= (ulong)stream.Length || offset + size > (ulong)stream.Length)
            {
                return null;
            }

            var raw = new byte[(int)size];
            stream.Position = checked((long)offset);

            var read = 0;
            // Stream.Read can return fewer bytes than asked for, so reading loops until the buffer
            // is full; a return of 0 means the file ended early.
            while (read < raw.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var n = stream.Read(raw, read, raw.Length - read);
                if (n <= 0)
                {
                    return null;
                }

                read += n;
            }

            return new PhysicalBlock
            {
                Offset = offset,
                Size = size,
                RawBytes = raw,
                Health = BlockHealth.Valid
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
