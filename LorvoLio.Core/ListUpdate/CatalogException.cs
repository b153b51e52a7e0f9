/*
 * Exception that carries a CatalogFailure reason, so callers can branch on the kind of camera-list
 * update failure instead of parsing the message.
 */
using System;

namespace LorvoLio.Core.ListUpdate;

/// <summary>Typed camera-list update failure.</summary>
public sealed class CatalogException : Exception
{
    public CatalogException(CatalogFailure reason, string message, Exception? inner = null) : base(message, inner)
    {
        Reason = reason;
    }

    public CatalogFailure Reason { get; }
}
