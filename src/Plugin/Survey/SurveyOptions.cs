/*
 * The options of revit_survey_change_impact, checked against the ranges its description gives.
 * Parse throws ArgumentException naming the first option that is missing or out of range.
 */
using Newtonsoft.Json.Linq;

namespace RvtMcp.Plugin.Survey
{
    internal sealed class SurveyOptions
    {
        internal long[] ElementIds { get; private set; }
        internal int ScopeThreshold { get; private set; }
        internal string ChangeKind { get; private set; }
        internal int Depth { get; private set; }
        internal string ViewScope { get; private set; }
        internal long? PhaseId { get; private set; }
        internal long[] ViewIds { get; private set; }
        internal double ProximityPaddingMm { get; private set; }
        internal int MaxIdsPerRelation { get; private set; }
        internal int BudgetMs { get; private set; }
        internal int MaxViews { get; private set; }
        internal int MaxScannedElements { get; private set; }
        internal int MaxGraphNodes { get; private set; }

        internal static SurveyOptions Parse(JObject parameters)
        {
            var ids = Ids(parameters["elementIds"], "elementIds", 1, 25)
                ?? throw new ArgumentException("elementIds is required: 1-25 active-document element IDs.");
            return new SurveyOptions
            {
                ElementIds = ids,
                ScopeThreshold = Int(parameters, "scopeThreshold", 1, 200000, null),
                ChangeKind = OneOf(parameters, "changeKind", "unknown", "instance", "type", "unknown"),
                Depth = Int(parameters, "depth", 1, 2, 1),
                ViewScope = OneOf(parameters, "viewScope", "sheets", "sheets", "all"),
                PhaseId = parameters["phaseId"] is { Type: not JTokenType.Null } phase
                    ? phase.Type == JTokenType.Integer ? phase.Value<long>() : throw new ArgumentException("phaseId must be an element ID.")
                    : null,
                ViewIds = Ids(parameters["viewIds"], "viewIds", 0, 100),
                ProximityPaddingMm = Number(parameters, "proximityPaddingMm", 0, 10000, 100),
                MaxIdsPerRelation = Int(parameters, "maxIdsPerRelation", 1, 200, 100),
                BudgetMs = Int(parameters, "budgetMs", 1, 30000, 10000),
                MaxViews = Int(parameters, "maxViews", 0, 100, 0),
                MaxScannedElements = Int(parameters, "maxScannedElements", 1, 200000, 50000),
                MaxGraphNodes = Int(parameters, "maxGraphNodes", 1, 20000, 10000),
            };
        }

        private static long[] Ids(JToken token, string name, int min, int max)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token is not JArray array || array.Any(t => t.Type != JTokenType.Integer))
                throw new ArgumentException($"{name} must be an array of element IDs.");
            if (array.Count < min || array.Count > max)
                throw new ArgumentException($"{name} must hold {min}-{max} element IDs.");
            return array.Values<long>().ToArray();
        }

        private static int Int(JObject parameters, string name, int min, int max, int? fallback)
        {
            var token = parameters[name];
            if (token == null || token.Type == JTokenType.Null)
                return fallback ?? throw new ArgumentException($"{name} is required, {min}-{max}.");
            if (token.Type != JTokenType.Integer || token.Value<long>() < min || token.Value<long>() > max)
                throw new ArgumentException($"{name} must be {min}-{max}.");
            return token.Value<int>();
        }

        private static double Number(JObject parameters, string name, double min, double max, double fallback)
        {
            var token = parameters[name];
            if (token == null || token.Type == JTokenType.Null) return fallback;
            if (token.Type is not (JTokenType.Integer or JTokenType.Float)
                || double.IsNaN(token.Value<double>()) || token.Value<double>() < min || token.Value<double>() > max)
                throw new ArgumentException($"{name} must be {min}-{max}.");
            return token.Value<double>();
        }

        private static string OneOf(JObject parameters, string name, string fallback, params string[] allowed)
        {
            var token = parameters[name];
            if (token == null || token.Type == JTokenType.Null) return fallback;
            if (token.Type != JTokenType.String || !allowed.Contains(token.Value<string>(), StringComparer.Ordinal))
                throw new ArgumentException($"{name} must be one of {string.Join("|", allowed)}.");
            return token.Value<string>();
        }
    }
}
