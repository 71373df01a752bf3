/*
 * Delegates to a RawPstScanner that lives as long as this instance, rethrowing cancellation and
 * turning other exceptions into an empty list, as RawPstScanner already does itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxsaTra.Models.Physical;
using IxsaTra.Services.Forensic;

namespace IxsaTra.Services.Physical;

public sealed class PhysicalBlockScanner
{
    private readonly RawPstScanner _scanner = new();

    public List<PhysicalBlock> Scan(string pstPath, CancellationToken cancellationToken)
    {
        try
        {
            return _scanner.Scan(pstPath, cancellationToken);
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
}
