/*
 * Declares the two window layouts, wide and compact, that a reports toggle chooses between.
 */
namespace RvtMcp.Plugin;

/// <summary>Which window a telemetry-reports toggle opens.</summary>
public enum ReportsWindowMode
{
    Wide,
    Compact,
}
