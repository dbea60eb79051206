/*
 * Immutable outcome of client sandbox detection: whether a sandbox was found, an optional kind and
 * supporting evidence; NotDetected is a shared negative result with empty evidence.
 */
using System;
using System.Collections.Generic;

namespace RvtMcp.Server;

internal sealed class ClientSandboxResult
{
    internal static readonly ClientSandboxResult NotDetected = new(false, null, Array.Empty<string>());

    internal ClientSandboxResult(bool detected, string? kind, IReadOnlyList<string> evidence)
    {
        Detected = detected;
        Kind = kind;
        Evidence = evidence;
    }

    internal bool Detected { get; }

    internal string? Kind { get; }

    internal IReadOnlyList<string> Evidence { get; }
}
