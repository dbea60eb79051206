/*
 * The options of revit_survey_change_impact, checked against the ranges its description gives.
 * Parse throws ArgumentException naming the first option that is missing or out of range; the
 * tool uses it only as that check before sending.
 */
using Newtonsoft.Json.Linq;

namespace RvtMcp.Plugin.Survey
{
    internal sealed class SurveyOptions
    {
        internal static SurveyOptions Parse(JObject parameters)
        {
            if (!Ids(parameters["elementIds"], "elementIds", 1, 25))
                throw new ArgumentException("elementIds is required: 1-25 active-document element IDs.");
            Range(parameters, "scopeThreshold", 1, 200000);
            OneOf(parameters, "changeKind", "instance", "type", "unknown");
            Range(parameters, "depth", 1, 2);
            OneOf(parameters, "viewScope", "sheets", "all");
            Ids(parameters["viewIds"], "viewIds", 0, 100);
            Range(parameters, "proximityPaddingMm", 0, 10000);
            Range(parameters, "maxIdsPerRelation", 1, 200);
            Range(parameters, "budgetMs", 1, 30000);
            Range(parameters, "maxViews", 0, 100);
            Range(parameters, "maxScannedElements", 1, 200000);
            Range(parameters, "maxGraphNodes", 1, 20000);
            return new SurveyOptions();
        }

        /// <summary>False when the list is absent; throws when it holds too few or too many IDs.</summary>
        private static bool Ids(JToken? token, string name, int min, int max)
        {
            if (token is not JArray array) return false;
            if (array.Count < min || array.Count > max)
                throw new ArgumentException($"{name} must hold {min}-{max} element IDs.");
            return true;
        }

        private static void Range(JObject parameters, string name, double min, double max)
        {
            var value = parameters.Value<double>(name);
            if (double.IsNaN(value) || value < min || value > max)
                throw new ArgumentException($"{name} must be {min}-{max}.");
        }

        /// <summary>An absent (null) value keeps the tool's default.</summary>
        private static void OneOf(JObject parameters, string name, params string[] allowed)
        {
            if (parameters.Value<string>(name) is { } value && !allowed.Contains(value, StringComparer.Ordinal))
                throw new ArgumentException($"{name} must be one of {string.Join("|", allowed)}.");
        }
    }
}
