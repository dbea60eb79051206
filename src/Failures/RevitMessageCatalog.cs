/*
 * Keeps a per-version JSON catalogue of the host application's task dialogs and failures, answers
 * code lookups on it, and checks scripted dialog answers. RevitMessageLookup builds the cache
 * path, reads and writes the file, and shapes lookup results. DialogAnswerPolicy resolves each
 * declared answer through FindDialog, rejects pairs in its deny set, and Select runs that check
 * again when a dialog appears. DialogDocumentContext publishes a counter in named shared memory
 * that moves whenever the active document changes, so answers declared against an older counter
 * are refused by RequireCurrent.
 */
using System.Text;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Failures;

/// <summary>The message catalogue captured from one running Revit.</summary>
public sealed class RevitMessageCatalogData
{
    /// <summary>
    /// Read rejects any file whose SchemaVersion differs from this value, so raising it makes every
    /// existing cache file load as absent until it is written again.
    /// </summary>
    public const int CurrentSchema = 2;
    public int SchemaVersion { get; set; } = CurrentSchema;
    public int RevitYear { get; set; }
    public string? Build { get; set; }
    public string? Language { get; set; }
    public DateTimeOffset GeneratedUtc { get; set; } = DateTimeOffset.UtcNow;
    public bool FailureDescriptionsLoaded { get; set; }
    /// <summary>
    /// Lookup only tests this and FailureError for non-null, to prefix its not-found note; their
    /// text is never returned by it.
    /// </summary>
    public string? TaskDialogError { get; set; }
    public string? FailureError { get; set; }
    public List<TaskDialogEntry> TaskDialogs { get; set; } = new();
    public List<FailureEntry> Failures { get; set; } = new();
}

public sealed class TaskDialogEntry
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public string? MainInstruction { get; set; }
    public string? Content { get; set; }
    public string? Expanded { get; set; }
    public string? Footer { get; set; }
    public string? Verification { get; set; }
    /// <summary>
    /// Held as one comma-separated string: Validate splits it, so "Yes, No" yields Yes and No. Both
    /// Validate and DialogInfo treat "None" as no common buttons.
    /// </summary>
    public string? CommonButtons { get; set; }
    /// <summary>
    /// DialogInfo treats "0" the same as empty and leaves it out.
    /// </summary>
    public string? DefaultButton { get; set; }
    public List<CatalogButton> Buttons { get; set; } = new();
}

public sealed class CatalogButton
{
    public string? Id { get; set; }
    public string? Text { get; set; }
}

public sealed class FailureEntry
{
    /// <summary>
    /// FindFailure compares this, ignoring case, with the hyphenated form that Guid.ToString()
    /// produces.
    /// </summary>
    public string? Guid { get; set; }
    public string? Name { get; set; }
    public string? Severity { get; set; }
    public string? Description { get; set; }
    public string? DefaultResolution { get; set; }
    public List<FailureResolutionEntry> Resolutions { get; set; } = new();
}

public sealed class FailureResolutionEntry
{
    public string? Type { get; set; }
    public string? Caption { get; set; }
}

/// <summary>Local catalogue file and zero-latency lookup of captured messages.</summary>
public static class RevitMessageLookup
{
    /// <summary>
    /// Caps applied by DialogInfo and Buttons through FailureCapture.SafeText before captured text
    /// reaches a result.
    /// </summary>
    public const int MaxDialogText = 800;
    public const int MaxTitle = 160;
    public const int MaxButtons = 8;
    public const int MaxButtonText = 120;

    /// <summary>Override for tests; otherwise <c>%LOCALAPPDATA%\Dalnorix\rvt-mcp</c>.</summary>
    public static string? RootOverride;

    /// <summary>
    /// Year-only path, also returned by the three-argument overload when both build and language
    /// are blank.
    /// </summary>
    public static string CachePath(int revitYear)
    {
        var root = RootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalnorix", "rvt-mcp");
        return Path.Combine(root, "catalog", "revit-" + revitYear + ".json");
    }


    /// <summary>
    /// Analysis-scoped catalogue cache. Startup captures from different languages or maintenance builds
    /// must not overwrite one another merely because they target the same Revit year.
    /// </summary>
    public static string CachePath(int revitYear, string? build, string? language)
    {
        // A single blank segment is not enough to fall back: it becomes "unknown", so build "1.2"
        // with no language gives revit-<year>-1.2-unknown.json.
        if (string.IsNullOrWhiteSpace(build) && string.IsNullOrWhiteSpace(language))
        {
            return CachePath(revitYear);
        }
        var root = RootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalnorix", "rvt-mcp");
        // Example: build "1.2" and language "en US" give revit-<year>-1.2-en_US.json.
        var name = "revit-" + revitYear + "-" + SanitizeSegment(build) + "-" + SanitizeSegment(language) + ".json";
        return Path.Combine(root, "catalog", name);
    }

    /// <summary>
    /// Reduces text to a file-name segment of letters, digits, '-', '_' and '.', at most 64
    /// characters. Blank input, or input that reduces to nothing, gives "unknown".
    /// </summary>
    private static string SanitizeSegment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        var characters = new StringBuilder(Math.Min(value.Length, 64));
        var previousSeparator = false;
        foreach (var character in value.Trim())
        {
            // The cap counts output characters, so only the first 64 characters of the trimmed
            // value are used.
            if (characters.Length >= 64) break;
            if (character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')
            {
                characters.Append(character);
                previousSeparator = false;
            }
            else if (character == '.')
            {
                // Only a dot sets previousSeparator, so a dot directly after a dot becomes '_':
                // "a..b" gives "a._b", and no ".." sequence can reach the path.
                characters.Append(previousSeparator ? '_' : '.');
                previousSeparator = true;
            }
            else
            {
                // Any other character, including spaces and path separators, becomes '_'. It
                // clears previousSeparator, so "a/.b" keeps its dot: "a_.b".
                characters.Append('_');
                previousSeparator = false;
            }
        }
        // Leading and trailing dots and underscores are removed, so "..." or "//" end up empty and
        // become "unknown".
        var clean = characters.ToString().Trim('.', '_');
        return clean.Length == 0 ? "unknown" : clean;
    }

    /// <summary>Load a valid catalogue; missing, corrupt or stale-schema files all become absent.</summary>
    public static RevitMessageCatalogData? Read(string path)
    {
        // Any exception, whether from I/O or deserialization, is treated like a missing file, so
        // callers see only a usable catalogue or null.
        try
        {
            if (!File.Exists(path)) return null;
            var loaded = FailureJson.Deserialize<RevitMessageCatalogData>(File.ReadAllText(path, Encoding.UTF8));
            // A null deserialization result, or one whose SchemaVersion differs from
            // CurrentSchema, also yields null.
            return loaded?.SchemaVersion == RevitMessageCatalogData.CurrentSchema ? loaded : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Write(string path, RevitMessageCatalogData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file is written in the target's own directory and so on the same volume, which
        // File.Replace and File.Move need. The random suffix keeps concurrent writers from sharing
        // a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, FailureJson.Serialize(data), new UTF8Encoding(false));
        // Atomic replacement: the reader never observes a partial catalogue.
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    /// <summary>
    /// Finds a task dialog by Id, ignoring case. An exact Id match wins; only when there is none is
    /// "TaskDialog_" put in front of the code, so "Save_File" finds TaskDialog_Save_File. A null
    /// catalogue or blank code gives null.
    /// </summary>
    public static TaskDialogEntry? FindDialog(RevitMessageCatalogData? data, string? code)
    {
        if (data == null || string.IsNullOrWhiteSpace(code)) return null;
        code = code.Trim();
        return data.TaskDialogs.FirstOrDefault(d =>
                   string.Equals(d.Id, code, StringComparison.OrdinalIgnoreCase))
               ?? data.TaskDialogs.FirstOrDefault(d =>
                   string.Equals(d.Id, "TaskDialog_" + code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Finds a failure by Guid when the code parses as one, otherwise by Name, both ignoring case.
    /// A code that parses as a Guid is never matched against names.
    /// </summary>
    public static FailureEntry? FindFailure(RevitMessageCatalogData? data, string? code)
    {
        if (data == null || string.IsNullOrWhiteSpace(code)) return null;
        code = code.Trim();
        if (Guid.TryParse(code, out var guid))
        {
            // Guid.TryParse also accepts the braced and unhyphenated forms. ToString() turns each
            // into the hyphenated form, so "{AABB...}" and "aabb..." find the same entry.
            var normalized = guid.ToString();
            return data.Failures.FirstOrDefault(f => string.Equals(f.Guid, normalized, StringComparison.OrdinalIgnoreCase));
        }
        return data.Failures.FirstOrDefault(f => string.Equals(f.Name, code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds a compact description of a live dialog: its code bounded to 128 characters, its kind,
    /// its text bounded to maxText, and whether the catalogue knows it. Title and button details
    /// are added only for a catalogue entry.
    /// </summary>
    public static JObject DialogInfo(string? code, string kind, string? text, TaskDialogEntry? entry,
        int maxText = MaxDialogText)
    {
        var value = new JObject
        {
            ["code"] = FailureCapture.SafeText(code ?? "", 128),
            ["kind"] = kind,
            ["text"] = text == null ? null : FailureCapture.SafeText(text, maxText),
            ["inCatalog"] = entry != null
        };
        if (entry != null)
        {
            value["title"] = Bounded(entry.Title, RevitMessageLookup.MaxTitle);
            if (entry.Buttons.Count > 0) value["buttons"] = Buttons(entry);
            if (!string.IsNullOrEmpty(entry.CommonButtons) && entry.CommonButtons != "None")
                value["commonButtons"] = entry.CommonButtons;
            if (!string.IsNullOrEmpty(entry.DefaultButton) && entry.DefaultButton != "0")
                value["defaultButton"] = entry.DefaultButton;
        }
        // Properties holding JSON null are removed, so a null text or a missing title is absent
        // rather than null. ToList takes a copy first, because removing properties while
        // enumerating them would fail.
        foreach (var property in value.Properties().Where(p => p.Value is JValue v && v.Value == null).ToList())
            property.Remove();
        return value;
    }

    /// <summary>
    /// Keeps only the first MaxButtons entries, in catalogue order, and bounds each button's text
    /// to MaxButtonText.
    /// </summary>
    public static JArray Buttons(TaskDialogEntry entry) => new JArray(
        entry.Buttons.Take(RevitMessageLookup.MaxButtons).Select(b => new JObject
        {
            ["id"] = b.Id,
            ["text"] = Bounded(b.Text, RevitMessageLookup.MaxButtonText)
        }));

    /// <summary>Lookup result of the <c>lookup_revit_message</c> tool (also used by the tests).</summary>
    public static JObject Lookup(RevitMessageCatalogData? data, string? code, int revitYear)
    {
        // With no catalogue the result carries the year the caller passed. Once a catalogue
        // exists, revitYear comes from the catalogue itself.
        if (data == null)
        {
            return new JObject
            {
                ["available"] = false,
                ["revitYear"] = revitYear,
                ["code"] = code,
                ["note"] = "No local message catalogue for this Revit instance yet. The add-in " +
                           "creates it from the running Revit shortly after start-up."
            };
        }
        var result = new JObject
        {
            ["available"] = true,
            ["revitYear"] = data.RevitYear,
            ["build"] = data.Build,
            ["language"] = data.Language,
            ["code"] = code
        };
        // Dialogs are checked before failures, so a code matching both is reported as a
        // TaskDialog.
        var dialog = FindDialog(data, code);
        if (dialog != null)
        {
            result["found"] = true;
            result["kind"] = "TaskDialog";
            // Round-tripping through FailureJson gives the entry the same shape it has in the
            // cache file.
            result["entry"] = JObject.Parse(FailureJson.Serialize(dialog));
            result["note"] = "Template text from this Revit. The live dialog fills in placeholders " +
                             "such as file or element names.";
            return result;
        }
        var failure = FindFailure(data, code);
        if (failure != null)
        {
            // Only a non-empty Description counts; the note below is added only when it is
            // missing.
            var descriptionAvailable = !string.IsNullOrEmpty(failure.Description);
            result["found"] = true;
            result["kind"] = "Failure";
            result["descriptionAvailable"] = descriptionAvailable;
            result["entry"] = JObject.Parse(FailureJson.Serialize(failure));
            if (!descriptionAvailable)
                result["note"] = "Failure metadata from this Revit. Localized failure description " +
                                 "templates are not loaded at startup; live warning and " +
                                 "failure receipts carry the actual message text.";
            return result;
        }
        result["found"] = false;
        // The prefix appears when either part of the capture recorded an error, since the missing
        // code may lie in the unread part.
        result["note"] = ((data.TaskDialogError != null || data.FailureError != null)
                             ? "Part of the catalogue could not be read in this Revit. "
                             : "") +
                         "No catalogue entry for this code. Add-in dialogs, Windows dialogs and " +
                         "dialogs without a code are not in the catalogue.";
        return result;
    }

    /// <summary>
    /// Keeps null as null, so DialogInfo's cleanup drops the property instead of writing an empty
    /// string.
    /// </summary>
    private static string? Bounded(string? value, int max) => value == null ? null : FailureCapture.SafeText(value, max);
}

/// <summary>Listener-owned identity of a successful Revit document. It changes when the document changes or closes.</summary>
internal sealed class DialogDocumentContext : IDisposable
{
    /// <summary>
    /// A named, 8-byte shared mapping holding the current Stamp, so other processes can read it
    /// through Read by target name.
    /// </summary>
    private readonly System.IO.MemoryMappedFiles.MemoryMappedFile _map;
    private readonly System.IO.MemoryMappedFiles.MemoryMappedViewAccessor _view;
    private string? _documentId;
    /// <summary>
    /// Starts at the creation time in ticks, which is never zero, because Read treats zero as no
    /// context. Each Invalidate adds one.
    /// </summary>
    internal long Stamp { get; private set; }
    internal DialogDocumentContext(string target)
    {
        // CreateNew fails if a mapping with this name already exists, so one target has one owner
        // at a time. If creating the view fails, the mapping is released and the exception
        // rethrown.
        _map = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew(Name(target), 8);
        try { _view = _map.CreateViewAccessor(0, 8); Stamp = DateTime.UtcNow.Ticks; _view.Write(0, Stamp); }
        catch { _view?.Dispose(); _map.Dispose(); throw; }
    }
    /// <summary>
    /// Only a change of id invalidates. The id starts as null, so a first call with null changes
    /// nothing, while a first call with any id bumps the stamp once.
    /// </summary>
    internal void Observe(string? activeDocumentId)
    {
        // Switching views within the same Revit document keeps grants. Switching documents or closing
        // one to a blank state, including a subsequent same-project open, consumes pending grants.
        if (activeDocumentId == _documentId) return;
        Invalidate();
        _documentId = activeDocumentId;
    }
    /// <summary>
    /// Updates the in-process Stamp and the shared copy together, so a stamp read earlier through
    /// Read no longer passes RequireCurrent.
    /// </summary>
    internal void Invalidate() => _view.Write(0, Stamp = Stamp + 1);
    /// <summary>
    /// A missing context, a null declared stamp, or a stamp from before any Invalidate all throw
    /// DOCUMENT_CHANGED.
    /// </summary>
    internal static void RequireCurrent(DialogDocumentContext? context, long? declaredStamp)
    {
        if (context == null || context.Stamp != declaredStamp)
            throw new InvalidOperationException(
                "DOCUMENT_CHANGED: Dialog declarations expired before dispatch. Review the active document and declare answers again.");
    }

    /// <summary>
    /// Reads another process's stamp. It returns null off Windows, when no mapping exists under the
    /// name (FileNotFoundException is an IOException), when access is refused, or when the value is
    /// zero.
    /// </summary>
    internal static long? Read(string target)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try { using var m = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(Name(target),
                  System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read);
              using var v = m.CreateViewAccessor(0, 8, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
              var stamp = v.ReadInt64(0); return stamp == 0 ? null : stamp; }
        catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// The Local\ prefix places the mapping in the current Windows session's namespace, so only
    /// processes in that session can find it by name.
    /// </summary>
    private static string Name(string target) => "Local\\RvtMcp.DialogContext." + target;
    /// <summary>
    /// Once the owner and all readers have closed their handles the name disappears, and Read
    /// returns null.
    /// </summary>
    public void Dispose() { _view.Dispose(); _map.Dispose(); }
}
/// <summary>Explicit AutomaticallyDismissNonErrorMessages recordings. Always-deny prefixes win unconditionally.</summary>
public static class DialogAnswerPolicy
{
    /// <summary>
    /// Caps the number of answers in one list. Validate also uses it as the limit on a button's
    /// length.
    /// </summary>
    public const int MaxAnswers = 64;

    // The single canonical deny set.
    private static readonly HashSet<string> Denied = new(StringComparer.OrdinalIgnoreCase)
    {
        // Save <file>?
        "TaskDialog_Project_Not_Saved_Recently|1001",
        "TaskDialog_Project_Not_Saved_Recently|1002",
        // Do you want to save the changes?
        "TaskDialog_Changes_Not_Saved|1001",
        "TaskDialog_Changes_Not_Saved|1002",
        "TaskDialog_Changes_Not_Saved|1003",
        "TaskDialog_Save_File|Yes",
        "TaskDialog_Changes_Not_Saved_To_Local_File|Yes",
        "TaskDialog_Confirm_Save_Location|Yes",
        "TaskDialog_Invalid_Central_Model_Extension|Yes",
        "TaskDialog_Save_File_As_Central_Model|Yes",
        "TaskDialog_Save_As_Central_Model|1002",
        "TaskDialog_Save_As_Revit_Model|1001",
        // Exact transmitted contents/back-link behavior, discard side effects, and
        // deterministic shared-parameter accessibility cannot be promised.
        "TaskDialog_Loading_Transmitted_File|1001",
        // Load-pending/editable-family edits are discarded rather than converted.
        "TaskDialog_Unsynced_Changes|1001",
        // Serious-error/fatal recovery modals, including No, are deliberately unmapped.
        "TaskDialog_Serious_Error_Occurred_Save_Recovery_File|Yes",
        "TaskDialog_Serious_Error_Occurred_Recoverable|Yes",
        "TaskDialog_Fatal_Error_Occured|Yes",
        // Close without saving.
        "TaskDialog_Close_Project_Without_Saving|1001",
        "TaskDialog_Close_Project_Without_Saving|1002",
        "TaskDialog_Close_Single_User_Rollback_Incompatible_Model|1001",
        "TaskDialog_Close_Single_User_Rollback_Incompatible_Model|1002",
        // Close and lose; Stay.
        "TaskDialog_Close_Rollback_Incompatible_Model|1001",
        "TaskDialog_Close_Rollback_Incompatible_Model|1002",
        "TaskDialog_Close_Relinquish_Incompatible_Model|1001",
        "TaskDialog_Close_Relinquish_Incompatible_Model|1002",
        // Discard/lose; cancel and status-specific responses.
        "TaskDialog_Local_Changes_Not_Synchronized_With_Central|1002",
        "TaskDialog_Local_Changes_Not_Synchronized_With_Central|1003",
        "TaskDialog_Single_User_Local_Changes_Not_Saved_To_Cloud|1001",
        "TaskDialog_Single_User_Local_Changes_Not_Saved_To_Cloud|1002",
        "TaskDialog_Unsubmitted_Changes|1002",
        "TaskDialog_Single_User_Unsubmitted_Changes|1002",
        "TaskDialog_Open_Central_Model_Version_Archived|1002",
        // Open without backup/detach.
        "TaskDialog_Open_Rollback_Incompatible_Model|1002",
        "TaskDialog_Open_Single_User_Rollback_Incompatible_Model|1002",
        "TaskDialog_Open_Relinquish_Incompatible_Model|1002",
        // Ignore updater-registry failures and continue loading without the updaters.
        "TaskDialog_Missing_Third_Party_Updater|1003",
        "TaskDialog_Missing_Third_Party_Updater|1004",
        "TaskDialog_Missing_Third_Party_Updaters|1003",
        "TaskDialog_Missing_Third_Party_Updaters|1004",
        // Keep edits and continue in a riskier degraded mode.
        "TaskDialog_Wait_For_Grant_In_Modal_Or_Canvas|1002",
        // Discard temporary sketch/group-edit state and leave the workflow.
        "TaskDialog_Sketch_Edits_Discarded|Yes",
        "TaskDialog_Sketch_Discarded|Yes",
        "TaskDialog_Quit_Paste_Edit_Mode|Yes",
        "TaskDialog_Quit_Toposurface|Yes",
        "TaskDialog_Quit_In_Place_Family|Yes",
        // Canonical labels disagree (Discard/Update vs Convert/Open-Ignore); deny the pair conservatively.
        "TaskDialog_Model_Upgrade_Central|1001",
        "TaskDialog_Changes_Not_Synchronized_With_Central|1001",
        "TaskDialog_Changes_Not_Synchronized_With_Central|1002",
        // Discard/close backup or working file; local half of a dual-credential confirmation.
        "TaskDialog_Editable_Elements|1001",
        "TaskDialog_Save_Changes_To_Local_File|1001",
        "TaskDialog_Repair_Local_Missing_Unique_Elements|1001",
        // Acknowledge unrepairable/central corruption instead of treating it like ordinary Cancel.
        "TaskDialog_Warn_To_Repair_Corrupt_Central_Model|Ok",
        "TaskDialog_Corrupt_Model_Detected_On_Save|1001",
        // Actionable/exit prompts; these are not neutral notice OK flows.
        "TaskDialog_Dynamic_IRDB_Sync_To_Central|Ok",
        "TaskDialog_Confirm_Create_New_Local|Ok",
        // Discard or revert coordinate changes.
        "TaskDialog_Location_Position_Changed|1001",
        "TaskDialog_Location_Position_Changed_For_Unloading_Locally|1001",
        "TaskDialog_Host_Model_Has_Different_Geo_Location_Data|1001",
        "TaskDialog_Host_Model_Has_No_Geo_Location_Data|1001",
        "TaskDialog_Cannot_Modify_Linked_File|Yes",
        "TaskDialog_Cannot_Modify_Imported_File|1001",
        "TaskDialog_Cannot_Modify_Imported_File|1002",
        // Destructive optional conversions.
        "TaskDialog_Convert_To_Link|1001",
        // Overwrite/replace/update/load-existing relationships.
        "TaskDialog_Overwrite_Link_File|Yes",
        "TaskDialog_Modified_Shared_Parameter_File|Yes",
        "TaskDialog_Overwrite_File|Yes",
        "TaskDialog_Overwrite_File_List|Yes",
        "TaskDialog_Replace_Existing_File|Yes",
        "TaskDialog_Replace_File|Yes",
        "TaskDialog_Replace_Multiple_Files|Yes",
        "TaskDialog_Workset_File_Already_Exists|Yes",
        "TaskDialog_Newer_File_Exists|Yes",
        "TaskDialog_Backup_Failed|Yes",
        // Duplicate filename rename/cancel choices.
        "TaskDialog_File_Name_In_Use|1001",
        "TaskDialog_File_Name_In_Use|1002",
        "TaskDialog_File_Name_In_Use_LT|1001",
        "TaskDialog_File_Name_In_Use_LT|1002",
        "TaskDialog_Folder_Not_Empty|1001",
        // Native/build-specific response-1003 hard stops.
        "TaskDialog_Project_Not_Saved_Recently|1003",
        "TaskDialog_Changes_Not_Synchronized_With_Central|1003",
        // Broad-parent MoreInfo twins answer 1002; the specialized twins above stay actionable.
        "TaskDialog_Location_Position_Changed|1002",
        "TaskDialog_Location_Position_Changed|1003",
        "TaskDialog_Location_Position_Changed_For_Unloading_Locally|1002",
        // Keep a saved position and leave coordinates unpublished.
        "TaskDialog_Update_Saved_Position|Ok",
        // Secondary save/local-changes branches labelled No are still destructive declines.
        "TaskDialog_Confirm_Save_Location|No",
        "TaskDialog_Changes_Not_Saved_To_Local_File|No",
        "TaskDialog_Editable_Elements|1002",
        "TaskDialog_Save_Changes_To_Local_File|1002",
        "TaskDialog_Serious_Error_Occurred_Save_Recovery_File|No",
        "TaskDialog_Serious_Error_Occurred_Recoverable|No",
        "TaskDialog_Fatal_Error_Occured|No",
        "TaskDialog_Model_Upgrade_Local|1001",
        "TaskDialog_Detach_Model_From_Central|1001",
        "TaskDialog_Detach_Model_From_Central|1002",
        "TaskDialog_Open_Model_With_Unsupported_Feature|1001",
        // Revit 2026 exposes Do nothing (1002) with the primary Unload/discard answer. Never load stale
        // external event data, even if a generic 2025 eight-button table is presented on Revit 2026.
        "TaskDialog_Schema_Conflict_Load|1002",
        "TaskDialog_Shortcut_Changes_Not_Saved|1001",
        "TaskDialog_Shortcut_Changes_Not_Saved|1002",
        "TaskDialog_Replace_Existing_Keyboard_Shortcuts|1001",
        "TaskDialog_Replace_Existing_Keyboard_Shortcuts|1002",
        "TaskDialog_Save_Settings|Yes",
        "TaskDialog_Save_Settings|No",
        "TaskDialog_Asset_Not_Saved|Yes",
        "TaskDialog_Asset_Not_Saved|No",
        "TaskDialog_Overwrite_Property_Set_Library|Yes",
        "TaskDialog_Changes_To_Panel_Schedules_Unsaved|1002",
        "TaskDialog_Missing_Third_Party_Updater|1002",
        "TaskDialog_Missing_Third_Party_Updaters|1002",
        "TaskDialog_Save_File|No",
        "TaskDialog_Modified_Shared_Parameter_File|No",
        // More dual-credential confirmations remain unmapped even when remote is selected:
        // the paired local backup-folder/file parameter cannot be supplied truthfully.
        "TaskDialog_Cannot_Relinquish_Renamed_Workset|Yes",
        "TaskDialog_Edit_Workset_At_Risk|Yes",
        // Declining to open, save to a duplicate path or upgrade can strand the user/work.
        "TaskDialog_Model_Opened_By_Another_User|1001",
        // Energy creation/geometry persistence boundaries alter optimizer outcomes.
        "TaskDialog_Energy_Model_Creation_Will_End_If_File_Closed|Yes",
        "TaskDialog_Energy_Model_Geometry_Wont_Be_Saved|Ok",
        // Fabrication inline fittings may require the production model outside automation.
        "TaskDialog_Fabrication_Network_Inline_Fittings_Need_Attention|1002",
        // Security final decisions; never OPEN a risky or untrusted file merely to dismiss the notice.
        "TaskDialog_Security_Unsigned_File_Loading|1001",
        "TaskDialog_Security_Unsigned_File_Loading|1002",
        "TaskDialog_Security_Invalid_Signature|1001",
        "TaskDialog_Security_Signed_File_Not_In_Trusted_Folder|1001"
    };

    /// <summary>
    /// Keys are "code|button" and the set ignores case, so the code must already be the full
    /// catalogue Id, as Validate passes it.
    /// </summary>
    public static bool IsDenied(string code, string button) => Denied.Contains(code + "|" + button);

    /// <summary>Normalized answer list embedded into the script proof and at-box presentation packet.</summary>
    public static JArray Validate(JArray answers, RevitMessageCatalogData catalog)
    {
        // Returns one normalized {code, button, text} object per answer, in input order, or throws
        // ArgumentException. The first bad answer rejects the whole list.
        if (catalog == null) throw new ArgumentException("The target message catalogue is unavailable.");
        if (answers == null || answers.Count == 0 || answers.Count > MaxAnswers)
            throw new ArgumentException("answers must contain 1-" + MaxAnswers + " dialog/button pairs.");
        var normalized = new JArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in answers)
        {
            // Both fields must be JSON strings; a number such as 1001 is refused rather than
            // converted.
            if (raw is not JObject answer || answer["code"]?.Type != JTokenType.String || answer["button"]?.Type != JTokenType.String)
                throw new ArgumentException("Each answer must contain string code and button fields.");
            var requestedCode = answer.Value<string>("code")!.Trim();
            var button = answer.Value<string>("button")!.Trim();
            if (requestedCode.Length == 0 || requestedCode.Length > 256 || button.Length == 0 || button.Length > MaxAnswers)
                throw new ArgumentException("Dialog code or button is empty or too long.");
            // Resolves through FindDialog, so a code given without its "TaskDialog_" prefix is
            // accepted. The prefix check below is case-sensitive, unlike the lookup.
            var entry = RevitMessageLookup.FindDialog(catalog, requestedCode);
            if (entry == null || string.Equals(entry.Id, "Dialog_Revit_DocWarnDialog", StringComparison.OrdinalIgnoreCase) ||
                !entry.Id!.StartsWith("TaskDialog_", StringComparison.Ordinal))
                throw new ArgumentException("Dialog " + requestedCode + " is outside the supported TaskDialog catalogue.");
            // Example: with CommonButtons "Yes, No", the answer {code: "Save_File", button: "yes"}
            // resolves to TaskDialog_Save_File and button Yes. Both Yes and No are in the deny
            // set, so it throws with an empty allowed list.
            var buttons = (entry.CommonButtons ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0 && x != "None");
            var dialogButtons = entry.Buttons ?? new List<CatalogButton>();
            // The capability is deliberately ordinal. A non-canonical number must not be "helpfully"
            // coerced to a neighbouring button such as 10011 -> OK.
            var normalizedButton = buttons.FirstOrDefault(x => string.Equals(x, button, StringComparison.OrdinalIgnoreCase))
                              ?? dialogButtons.FirstOrDefault(x => x.Id == button)?.Id;
            // Lists the entry's remaining permitted buttons only to help the caller correct the
            // answer in the error message.
            var allowedAnswers = buttons.Concat(dialogButtons.Select(x => x.Id)).Where(x => !IsDenied(entry.Id!, x!)).ToArray();
            if (normalizedButton == null || IsDenied(entry.Id!, normalizedButton))
                throw new ArgumentException("Dialog " + entry.Id + ", button " + button + " is invalid or denied. Allowed buttons: " + string.Join(", ", allowedAnswers) + ".");
            // Checked on the resolved Id, so "Save_File" and "TaskDialog_Save_File" in one list
            // count as duplicates.
            if (!seen.Add(entry.Id!)) throw new ArgumentException("Duplicate dialog code: " + entry.Id + ". Declare one answer per code.");
            // The text comes from the matching custom button, or from the button name for a common
            // button, bounded to 120 characters.
            normalized.Add(new JObject { ["code"] = entry.Id, ["button"] = normalizedButton,
                ["text"] = FailureCapture.SafeText(dialogButtons.FirstOrDefault(x => x.Id == normalizedButton)?.Text ?? normalizedButton, RevitMessageLookup.MaxButtonText) });
        }
        return normalized;
    }

    /// <summary>Settle precedence: only an unconsumed match in an unpaused at-box scope answers.</summary>
    public static JObject? Select(JArray? answers, RevitMessageCatalogData? catalog, string? code, bool userChoice, bool stopped, bool storageFailed)
    {
        // A user choice, a stop, a storage failure, a missing list or an oversized list all mean
        // no scripted answer.
        if (answers == null || answers.Count > MaxAnswers || userChoice || stopped || storageFailed) return null;
        try
        {
            // The whole list is validated again on every call, so one answer that is now invalid
            // or denied cancels all of them. The match is on the resolved Id, so code must be the
            // full catalogue Id. A null catalogue makes Validate throw, which is caught below and
            // gives null.
            return Validate(answers, catalog!).OfType<JObject>().FirstOrDefault(x =>
                string.Equals(x.Value<string>("code"), code, StringComparison.OrdinalIgnoreCase));
        }
        catch (ArgumentException)
        {
            // A saved JSON artefact is editable; stale/corrupt content of known scope must fail closed.
            return null;
        }
    }

    /// <summary>Authorize-before-call, always record the outcome; swallows nothing that was not already contained.
    /// When the dismissal call throws, the pending record is closed as not-dismissed (it answers nothing)
    /// instead of leaking out of web.Bind's uncontained script callback.</summary>
    public static bool ApplyRecorded(Func<bool> authorize, Func<bool> apply, Action<bool> recordResult)
    {
        // Without authorization, apply and recordResult are both skipped and false is returned.
        if (!authorize()) return false;
        bool result;
        // Any exception from apply counts as not dismissed; exceptions from authorize or
        // recordResult are not caught.
        try { result = apply(); }
        catch { result = false; }
        // Runs exactly once after apply, with the same value that is returned.
        recordResult(result);
        return result;
    }
}
