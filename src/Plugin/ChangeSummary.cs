/*
 * The change inventory of a Revit call in the form an agent reads it: whether the inventory is
 * complete and, per document, its own plain fields and the count of added, modified and deleted
 * elements. Element lists are left out; the counts are what tells the agent the model changed.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Plugin;

public static class ChangeSummary
{
    private static readonly string[] Kinds = { "added", "modified", "deleted" };

    /// <summary>
    /// Null or JSON null gives null, and a value that is not an object is returned as a copy. The
    /// caller's token is never changed.
    /// </summary>
    public static JToken? ForAgent(JToken? changes)
    {
        if (changes == null || changes.Type == JTokenType.Null) return null;
        if (changes is not JObject inventory) return changes.DeepClone();
        var summary = new JObject();
        if (inventory["complete"] != null) summary["complete"] = inventory["complete"]!.DeepClone();
        if (inventory["documents"] is not JArray documents) return summary;
        summary["documents"] = new JArray(documents.OfType<JObject>().Select(document =>
        {
            var entry = new JObject(document.Properties().Where(p => p.Value is JValue).Select(p => new JProperty(p.Name, p.Value.DeepClone())));
            foreach (var kind in Kinds)
                if (document[kind] is JObject listed) entry[kind] = new JObject { ["count"] = listed["count"]?.DeepClone() };
            return entry;
        }));
        return summary;
    }
}
