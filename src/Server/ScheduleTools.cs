/*
 * Forwards each schedule tool call to a named command in Revit, with one static method per tool.
 * Each method packs its arguments into an anonymous object whose property names become the
 * command's parameter keys, then hands it to ToolGateway. Read tools pass that object straight to
 * CallAsync. Write tools give CallWithParamsAsync a lambda, so their JSON-string arguments are
 * parsed with Newtonsoft only when that lambda runs. In CreateSchedule, fields is always parsed as
 * a JSON array, so an empty or non-array value makes JArray.Parse throw, while blank filters or
 * sortGroup become null. No state is kept between calls.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

/// <summary>
/// Schedule (view-based tabular) tools: enumerate schedules, inspect definitions, render
/// data, audit formulas, and query which elements a schedule aggregates.
/// </summary>
[McpServerToolType]
[Toolset("schedule")]
public class ScheduleTools
{
    /// <summary>
    /// The MCP annotations mark the read tools as read-only, non-destructive, idempotent and
    /// closed-world; the write tools below change these per operation. Empty categoryFilter and
    /// namePattern are sent as they are, not omitted. Because the anonymous properties take the
    /// parameter names, renaming a C# parameter also renames the key that list_schedules receives.
    /// </summary>
    [McpServerTool(Name = "revit_list_schedules",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("List all schedules in the project. Optional filters: categoryFilter (case-insensitive substring on resolved category name), namePattern (case-insensitive substring on schedule name).")]
    public static async Task<string> ListSchedules(
        string categoryFilter = "",
        string namePattern = "") =>
        await ToolGateway.CallAsync("list_schedules", new { categoryFilter, namePattern });

    /// <summary>
    /// A schedule is identified by scheduleId or scheduleName, and both are always sent, with null
    /// and empty string as the unset values. Nothing here requires one of them or rejects both, so
    /// the receiving command decides which one applies.
    /// </summary>
    [McpServerTool(Name = "revit_get_schedule_definition",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Get the full structural definition of a schedule: fields (parameter/formula/combined), filters, sort/group, and settings. Identify schedule by `scheduleId` (long) or `scheduleName`.")]
    public static async Task<string> GetScheduleDefinition(
        long? scheduleId = null,
        string scheduleName = "") =>
        await ToolGateway.CallAsync("get_schedule_definition",
            new { scheduleId, scheduleName });

    /// <summary>
    /// Paging values are forwarded without range checks, so negative or zero values reach
    /// get_schedule_data as given. Reading past the first page means calling again with startRow
    /// advanced by the previous maxRows, for example startRow 200 with maxRows 200.
    /// </summary>
    [McpServerTool(Name = "revit_get_schedule_data",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Get the rendered tabular content of a schedule (header row + body rows) with pagination. Optional cell metadata (cell type + merged cells).")]
    public static async Task<string> GetScheduleData(
        long? scheduleId = null,
        string scheduleName = "",
        int startRow = 0,
        int maxRows = 200,
        bool includeCellMeta = false) =>
        await ToolGateway.CallAsync("get_schedule_data",
            new { scheduleId, scheduleName, startRow, maxRows, includeCellMeta });

    /// <summary>
    /// Takes the same identification pair as the definition tool; get_schedule_formulas parses the
    /// formula dependencies, not this method.
    /// </summary>
    [McpServerTool(Name = "revit_get_schedule_formulas",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Extract all calculated (formula) and combined-parameter fields from a schedule, with parsed formula dependencies. Useful for auditing, debugging, or copying formulas between schedules.")]
    public static async Task<string> GetScheduleFormulas(
        long? scheduleId = null,
        string scheduleName = "") =>
        await ToolGateway.CallAsync("get_schedule_formulas",
            new { scheduleId, scheduleName });

    /// <summary>
    /// When kindFilter is omitted it is sent as null, not as an empty array.
    /// </summary>
    [McpServerTool(Name = "revit_get_schedulable_fields",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("List parameters that CAN be added as fields to a schedule but have not been added yet. Pre-step for add_schedule_field — call this to discover valid parameter names.")]
    public static async Task<string> GetSchedulableFields(
        long? scheduleId = null,
        string scheduleName = "",
        string[]? kindFilter = null) =>
        await ToolGateway.CallAsync("get_schedulable_fields",
            new { scheduleId, scheduleName, kindFilter });

    /// <summary>
    /// limit defaults to 500 and groupByCategory to true. These and includeParameters are passed
    /// through unvalidated, so a limit of 0 or below reaches find_schedule_elements unchanged.
    /// </summary>
    [McpServerTool(Name = "revit_find_schedule_elements",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Find Revit elements aggregated by a schedule (using FilteredElementCollector scoped to the schedule's id). Returns count grouped by category and per-element {id, name, category, typeName}. Optional includeParameters returns each element's visible parameters with unit-corrected values.")]
    public static async Task<string> FindScheduleElements(
        long? scheduleId = null,
        string scheduleName = "",
        bool groupByCategory = true,
        bool includeParameters = false,
        int limit = 500) =>
        await ToolGateway.CallAsync("find_schedule_elements",
            new { scheduleId, scheduleName, groupByCategory, includeParameters, limit });

    // ---------------- mutation ops (write tier) ----------------

    [McpServerTool(Name = "revit_create_schedule",
        ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Create a new schedule from a declarative spec. Supports two field kinds in one transaction: parameter (existing Revit param) and combined (concatenated parameters with separators); formula fields cannot be created through the Revit API. Optional filters, sort/group, and isItemized.")]
    public static async Task<string> CreateSchedule(
        string category,
        string name,
        [Description("JSON array of field objects, e.g. [{\"parameterName\":\"Number\"},{\"type\":\"combined\",\"name\":\"Tag\",\"segments\":[{\"parameterName\":\"Mark\",\"separator\":\"-\"},{\"parameterName\":\"Comments\"}]}]. A combined field needs at least two segments.")]
        string fields,
        [Description("JSON array of {fieldName,operator,value}; the field must be in fields. ElementId fields such as Level accept names or numeric IDs.")]
        string? filters = null,
        [Description("JSON array of {fieldName,ascending}; ascending is boolean. order/sortOrder also accept Ascending or Descending; conflicting values are rejected.")]
        string? sortGroup = null,
        bool isItemized = true,
        [Description("Phase name or element ID. Defaults to the active view phase; if unavailable, specify it explicitly.")]
        string phase = "") =>
        await ToolGateway.CallWithParamsAsync("create_schedule", () => new {
            category, name,
            fields = JArray.Parse(fields),
            filters = string.IsNullOrWhiteSpace(filters) ? null : JArray.Parse(filters),
            sortGroup = string.IsNullOrWhiteSpace(sortGroup) ? null : JArray.Parse(sortGroup),
            isItemized,
            phase
        });

    /// <summary>
    /// field must be a JSON object, because JObject.Parse throws on a bare name or an array.
    /// Omitted insertIndex and columnWidth are sent as null, while columnHeading and hidden are
    /// always sent with their defaults of empty string and false.
    /// </summary>
    [McpServerTool(Name = "revit_add_schedule_field",
        ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Add one new field to an existing schedule. Supports parameter or combined-parameter kinds via a discriminated-union spec; formula fields cannot be created through the Revit API. Optional insertIndex, columnHeading, hidden, columnWidth (mm).")]
    public static async Task<string> AddScheduleField(
        [Description("JSON object with a type: {\"type\":\"parameter\",\"parameterName\":\"Mark\"} or {\"type\":\"combined\",\"name\":\"Tag\",\"segments\":[{\"parameterName\":\"Mark\",\"separator\":\"-\"},{\"parameterName\":\"Comments\"}]}. A combined field needs at least two segments.")]
        string field,
        long? scheduleId = null,
        string scheduleName = "",
        int? insertIndex = null,
        string columnHeading = "",
        bool hidden = false,
        double? columnWidth = null) =>
        await ToolGateway.CallWithParamsAsync("add_schedule_field", () => new {
            scheduleId, scheduleName,
            field = JObject.Parse(field),
            insertIndex, columnHeading, hidden, columnWidth
        });

    /// <summary>
    /// Marked destructive because it changes an existing field in place. Both fieldRef and changes
    /// go through JObject.Parse, so passing Level instead of {"fieldName":"Level"} throws when the
    /// lambda runs.
    /// </summary>
    [McpServerTool(Name = "revit_update_schedule_field",
        ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Modify existing schedule fields; restore them with Revit Undo. Modify an existing schedule field's properties: columnHeading, hidden, columnWidth, horizontalAlignment, headingOrientation, combinedParameters (only if combined; at least two segments), isTotal, isPercentage, displayType. The Revit API cannot change a calculated field's formula. Cannot change the underlying parameter of a parameter field — use remove + add instead. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> UpdateScheduleField(
        [Description("JSON object identifying a field, e.g. {\"fieldName\":\"Level\"} or {\"fieldIndex\":3}; not a plain name or number.")]
        string fieldRef,
        [Description("JSON object of changes, e.g. {\"hidden\":true}.")]
        string changes,
        long? scheduleId = null,
        string scheduleName = "") =>
        await ToolGateway.CallWithParamsAsync("update_schedule_field", () => new {
            scheduleId, scheduleName,
            fieldRef = JObject.Parse(fieldRef),
            changes = JObject.Parse(changes)
        });

    /// <summary>
    /// A blank section becomes null, which is how it is left untouched: null or whitespace filters
    /// are preserved, but the text [] parses to an empty array and so replaces the existing filters
    /// with none. settings must be a JSON object, and filters and sortGroup must be arrays.
    /// </summary>
    [McpServerTool(Name = "revit_apply_schedule_filter_sort",
        ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Replace schedule filters and settings; restore them with Revit Undo. Partially update a schedule's filters, sort/group, and settings. filters/sortGroup replace only when supplied; omitted sections are preserved. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> ApplyScheduleFilterSort(
        long? scheduleId = null,
        string scheduleName = "",
        string? filters = null,
        string? sortGroup = null,
        string? settings = null) =>
        await ToolGateway.CallWithParamsAsync("apply_schedule_filter_sort", () => new {
            scheduleId, scheduleName,
            filters = string.IsNullOrWhiteSpace(filters) ? null : JArray.Parse(filters),
            sortGroup = string.IsNullOrWhiteSpace(sortGroup) ? null : JArray.Parse(sortGroup),
            settings = string.IsNullOrWhiteSpace(settings) ? null : JObject.Parse(settings)
        });
}
