/*
 * The failure a call to Revit ends with when it has no usable target: the target payload that
 * explains it and, when an operation id was already issued, that operation's receipt.
 */
using Dalnorix.Targeting;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

internal sealed class TargetException : Exception
{
    internal TargetException(TargetPayload payload, JObject? operation = null) : base(payload.Message)
    {
        Payload = payload;
        Operation = operation;
    }

    internal TargetPayload Payload { get; }
    internal JObject? Operation { get; }
}
