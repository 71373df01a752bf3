using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Nbt;

public sealed class NbtParser
{
    public List<NbtPage> Parse(string pstPath, CancellationToken cancellationToken)
    {
        try
        {
            var pages = new List<NbtPage>();

            using var stream = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Pages are read on the 512-byte page grid, starting at 512: 512, 1024,
            // 1536 and so on. A trailing partial page is skipped.
            for (long offset = 512; offset + 512 <= stream.Length; offset += 512)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var buffer = new byte[512];
                stream.Position = offset;

                if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
                {
                    break;
                }

                // Only the byte at 496 decides the type; 129 is the value that the classifier
                // labels as an NBT page. Entries are not parsed here, so Entries stays at its
                // default.
                if (buffer[496] == 129)
                {
                    pages.Add(new NbtPage
                    {
                        Offset = (ulong)offset,
                        PageType = buffer[496],
                        Level = buffer[491],
                        IsValid = true
                    });
                }
            }

            return pages;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A failed read is null, which the validator refuses, not an empty page list.
            return null;
        }
    }
}
