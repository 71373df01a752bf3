/*
 * Reads a PST file in 512-byte pages and returns one PhysicalBlock for each page that holds any
 * nonzero byte, labeled by its type byte, with Health left as Unknown. Cancellation is checked
 * before every page and propagates. A blank or missing path gives an empty list, and any other
 * exception drops all blocks found so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxsaTra.Models.Physical;

namespace IxsaTra.Services.Forensic;

public sealed class RawPstScanner
{
    /// <summary>
    /// The first 512 bytes are never scanned. For a 2048-byte file the pages read start at 512,
    /// 1024 and 1536, and a trailing partial page is left out.
    /// </summary>
    private const int FirstPageOffset = 512;
    private const int PageSize = 512;

    public List<PhysicalBlock> Scan(string pstPath, CancellationToken cancellationToken)
    {
        try
        {
            var blocks = new List<PhysicalBlock>();

            if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
            {
                return blocks;
            }

            using var stream = new FileStream(pstPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var length = stream.Length;

            // The page grid starts at 512, the same grid the parsers use, so their offsets line up
            // with these blocks.
            for (long offset = FirstPageOffset; offset + PageSize <= length; offset += PageSize)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each page needs a fresh array because the block keeps a reference to it; one
                // shared buffer would make every block hold the last page read.
                var page = new byte[PageSize];
                stream.Position = offset;

                if (stream.Read(page, 0, page.Length) != page.Length)
                {
                    break;
                }

                var nonZero = false;
                for (int i = 0; i < page.Length; i++)
                {
                    if (page[i] != 0)
                    {
                        nonZero = true;
                        break;
                    }
                }

                // All-zero pages are dropped, so the offsets of the returned blocks can have gaps.
                if (!nonZero)
                {
                    continue;
                }

                blocks.Add(new PhysicalBlock
                {
                    Offset = (ulong)offset,
                    Size = PageSize,
                    RawBytes = page,
                    Health = BlockHealth.Unknown,
                    Classification = Classify(page)
                });
            }

            return blocks;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new List<PhysicalBlock>();
        }
    }

    /// <summary>
    /// Gives the same labels as BlockClassifier, but any page shorter than 512 bytes is Unknown.
    /// </summary>
    private static string Classify(byte[] page)
    {
        try
        {
            if (page == null || page.Length < PageSize)
            {
                return "Unknown";
            }

            var pageType = page[496];
            return pageType switch
            {
                128 => "BBT Page",
                129 => "NBT Page",
                132 => "AMap Page",
                _ => "Data Block"
            };
        }
        catch
        {
            return "Unknown";
        }
    }
}
