/*
 * Gives each async flow its own scope that collects the change inventory, history receipt and
 * report receipts of one call. Constructing a context makes it current for that flow, the static
 * Record methods write into whichever context is current, and Dispose restores the one it
 * replaced, so contexts nest and are disposed in reverse order.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

// Carries the change inventory a Revit call gives back to the point that
// builds its tool result, which is several calls further down the stack.
internal sealed class ChangeCaptureContext : IDisposable
{
    private static readonly AsyncLocal<ChangeCaptureContext> Slot = new();
    private readonly ChangeCaptureContext _previous;

    internal JObject Changes { get; private set; }
    internal JObject History { get; private set; }
    private readonly object _gate = new();
    private readonly JArray _reportCaptures = new();
    internal JArray ReportCaptures { get { lock (_gate) return (JArray)_reportCaptures.DeepClone(); } }

    internal ChangeCaptureContext()
    {
        _previous = Slot.Value;
        Slot.Value = this;
    }

    /// <summary>
    /// With no open context the value is dropped; a later call overwrites an earlier one.
    /// </summary>
    internal static void Record(JObject changes)
    {
        if (Slot.Value != null) Slot.Value.Changes = changes;
    }

    internal static void RecordHistory(JObject receipt)
    {
        if (Slot.Value != null) Slot.Value.History = receipt;
    }

    internal static void RecordReport(JObject receipt)
    {
        var context = Slot.Value; if (context == null || receipt == null) return;
        // A receipt whose call_id and client_session both match one already held is skipped; a
        // copy is stored, so later edits to the caller's object do not reach it.
        lock (context._gate) if (!context._reportCaptures.Any(r => JToken.DeepEquals(r["call_id"], receipt["call_id"]) && JToken.DeepEquals(r["client_session"], receipt["client_session"]))) context._reportCaptures.Add(receipt.DeepClone());
    }

    public void Dispose()
    {
        Slot.Value = _previous;
    }
}
