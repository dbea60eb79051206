/*
 * Wraps view-naming analysis, firm-profile matching and the model-warning summary as MCP tools;
 * each one forwards its arguments to ToolGateway.CallAsync and returns the string reply unchanged.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace RvtMcp.Server;

/// <summary>
/// View naming intelligence: project-pattern inference,
/// outlier detection, suggestions and firm-profile matching.
/// </summary>
[McpServerToolType]
[Toolset("lint")]
public class LintTools
{
    /// <summary>
    /// Outliers are paged by offset: startOutlier is the index of the first outlier asked for and
    /// maxOutliers is the page size. With the defaults, the second page is startOutlier=20.
    /// </summary>
    [McpServerTool(Name = "revit_analyze_view_naming_patterns", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Infer naming patterns with bounded detail. Page outliers with startOutlier + maxOutliers; maxPatterns hard max 500."
    )]
    public static async Task<string> AnalyzeViewNamingPatterns(
        int maxPatterns = 50,
        int startOutlier = 0,
        int maxOutliers = 20
    )
    {
        // Values are forwarded unchanged; the cap of 500 that the description names for
        // maxPatterns is not applied in this method.
        return await ToolGateway.CallAsync("analyze_view_naming_patterns", new {
            max_patterns = maxPatterns,
            start_outlier = startOutlier,
            max_outliers = maxOutliers,
        });
    }

    [McpServerTool(Name = "revit_suggest_view_name_corrections", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Propose corrected view names for outliers. Optional profile=<id> uses firm-profile library rule; omit to use project-inferred dominant pattern. Returns suggestions array with id/current/suggested/reason."
    )]
    public static async Task<string> SuggestViewNameCorrections(
        string profile = ""
    )
    {
        // An omitted profile is sent as an empty string, which the description treats as using the
        // project-inferred dominant pattern instead of a library rule.
        return await ToolGateway.CallAsync("suggest_view_name_corrections", new { profile });
    }

    [McpServerTool(Name = "revit_detect_firm_profile", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Fingerprint project naming (views + sheets + levels), match against firm-profile library. Returns project_pattern (always) + library_match (null if library empty or no match)."
    )]
    public static async Task<string> DetectFirmProfile()
    {
        return await ToolGateway.CallAsync("detect_firm_profile");
    }

    /// <summary>
    /// The parameters are already snake_case, so the shorthand members below give payload names
    /// identical to the tool's parameter names. The stated caps of 1000 warning types and 100
    /// examples are not enforced here.
    /// </summary>
    [McpServerTool(Name = "revit_get_model_warnings_summary", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Group warnings by description with bounded types/examples. Use max_warning_types (hard max 1000) and max_examples_per_type (hard max 100)."
    )]
    public static async Task<string> GetModelWarningsSummary(
        bool include_examples = true,
        int max_examples_per_type = 5,
        int max_warning_types = 200
    )
    {
        return await ToolGateway.CallAsync("get_model_warnings_summary", new {
            include_examples,
            max_examples_per_type,
            max_warning_types,
        });
    }
}
