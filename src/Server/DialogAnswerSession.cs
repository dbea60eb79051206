/*
 * Holds the dialog answers the agent declared and decides, for each outgoing operation, whether
 * they still apply. ForWrite drops them when the target, generation or document stamp no longer
 * match what Set recorded, and Sending then spends answers whose scope is "next". A drop leaves a
 * notice that TakeNotice hands out once and ReturnNotice can put back.
 */
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;

namespace RvtMcp.Server;

// Answers the agent has declared for the next built-in dialog, and every rule
// that decides whether later operations may carry them.
internal sealed class DialogAnswerSession
{
    private string _target;
    private string _scope;
    /// <summary>
    /// Compared for equality with the generation passed to ForWrite; any difference drops the
    /// answers.
    /// </summary>
    private long _generation;
    private JArray _answers;
    private JObject _notice;

    internal long DocumentStamp { get; private set; }

    internal void Set(string target, long generation, string scope, JArray answers, long documentStamp)
    {
        _target = target;
        _generation = generation;
        _scope = scope;
        DocumentStamp = documentStamp;
        // Copied so that later changes to the caller's array do not change what is sent.
        _answers = (JArray)answers.DeepClone();
        _notice = null;
    }

    internal void Clear()
    {
        _answers = null;
        _target = null;
        _notice = null;
    }

    internal void Drop()
    {
        // A notice is made only when answers were held, so dropping an empty session leaves any
        // earlier notice in place.
        if (_answers != null)
        {
            _notice = new JObject
            {
                ["status"] = "cleared",
                ["reason"] = "binding_changed",
                ["scope"] = _scope,
                ["message"] =
                    "Dialog answers declared earlier were cleared because the Revit target or its active document changed. Later writes do not carry them. Declare them again with revit_set_dialog_answers if still needed.",
            };
        }

        _answers = null;
        _target = null;
    }

    // Answers to attach to the write being sent, or none to send nothing.
    internal JArray ForWrite(string target, long generation, bool isWrite)
    {
        // The check also runs for reads, so a changed target is noticed even on a call that would
        // not carry the answers.
        if (_answers != null && (_target != target || _generation != generation)) Drop();
        CheckDocument();

        if (!isWrite || _answers == null) return null;
        return (JArray)_answers.DeepClone();
    }

    // A next-call answer is spent the moment it is handed to a write.
    internal void Sending()
    {
        // Any other scope keeps the answers for later writes until a drop or Clear.
        if (_scope == "next")
        {
            _answers = null;
            _target = null;
        }
    }

    private void CheckDocument()
    {
        if (_answers != null && DialogDocumentContext.Read(_target) != DocumentStamp) Drop();
    }

    internal JObject TakeNotice()
    {
        // Checking first means a document change since the last call still yields its notice here.
        CheckDocument();
        var notice = _notice;
        _notice = null;
        return notice;
    }

    // Put back an explanation that could not be delivered, unless newer declarations
    // have already taken its place.
    internal void ReturnNotice(JObject notice)
    {
        // Answers declared in the meantime, or a notice that is already newer, take precedence
        // over the returned one.
        if (_notice == null && _answers == null) _notice = notice;
    }
}
