using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Bbt;

public sealed class BbtParser
{
    public List<BbtPage> Parse(string pstPath, CancellationToken cancellationToken)
    {
        try
        {
            var pages = new List<BbtPage>();

            using var stream = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Uses the same 512-byte start and 512-byte grid as the raw scanner; a trailing
            // partial page is ignored.
            for (long offset = 512; offset + 512 <= stream.Length; offset += 512)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var buffer = new byte[512];
                stream.Position = offset;

                if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
                {
                    break;
                }

                // Page type 128 is the value the classifier labels as a BBT page. Entries are not
                // parsed here.
                if (buffer[496] == 128)
                {
                    pages.Add(new BbtPage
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
