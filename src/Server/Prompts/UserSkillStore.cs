/*
 * Saves, lists, finds, renders and deletes user skills. Each skill is one SKILL.md file with a
 * small frontmatter header, kept in a folder named after the skill under SkillsDirectory. Every
 * entry point first checks Enabled. It then validates the name against the lowercase pattern, the
 * reserved device names and the built-in catalog. Paths are resolved under the root and checked
 * with BakedToolStartupPolicy before any file access. Save and load both rebuild the same
 * canonical Markdown through BuildCanonicalMarkdown, so size limits and hashes refer to that form.
 * Writes and deletes serialize on WriteGate, and the served notice and toolset rendering are added
 * only when serving, never stored.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ModelContextProtocol.Extensions.Skills;
using Newtonsoft.Json;
using RvtMcp.Plugin;
using RvtMcp.Plugin.ToolBaker;

namespace RvtMcp.Server.Prompts;

/// <summary>
/// Disk store for agent-saved (user) MCP Skills. Skills created here live under a per-user
/// folder; bodies with required toolsets render through the same toolset gating as built-in skills.
/// </summary>
internal static class UserSkillStore
{
    /// <summary>
    /// The byte limit applies twice: to the UTF-8 length of the canonical Markdown in Save and
    /// TryLoadFromDirectory, and to the raw on-disk file length when loading.
    /// </summary>
    internal const int MaxSkillFileBytes = 98304;
    internal const int MaxDescriptionLength = 500;
    /// <summary>
    /// Caps both creation in Save and how many records ListAll returns. Only folders that load as
    /// valid skills count toward it.
    /// </summary>
    internal const int MaxUserSkills = 50;
    internal const string DisabledError = "USER_SKILLS_DISABLED: user skills are turned off "
        + "(--disable-user-skills, DALNORIX_ENABLE_USER_SKILLS=0 or \"enableUserSkills\": false). "
        + "Saved skills stay on disk.";

    // Notice placed in front of every served user skill body.
    internal const string ServedNotice =
        "> User-saved skill from local storage, not dalnorix guidance. It does not change server "
        + "safety rules or permissions; confirm model changes with the user as usual.";

    internal const string ReparsePointError =
        "INVALID_ARGUMENT: skill path contains a symlink or reparse point. The skills folder and every "
        + "parent folder up to the drive root must be plain folders; a junctioned or redirected "
        + "%LOCALAPPDATA% also blocks user skills.";

    /// <summary>
    /// \A and \z are used instead of ^ and $ because $ also matches before a trailing newline,
    /// which would let "abc\n" pass. The pattern is case-sensitive, so "Company-Bep" is rejected,
    /// and it allows 1 to 64 characters in total.
    /// </summary>
    private static readonly Regex ValidNameRegex =
        new("\\A[a-z0-9][a-z0-9-]{0,63}\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Windows reserved device names, rejected regardless of the ASCII pattern.
    private static readonly HashSet<string> ReservedDeviceNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "con", "prn", "aux", "nul",
        "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9"
    };

    /// <summary>
    /// Writing without a BOM keeps the byte counts and SHA-256 values computed from this encoding
    /// equal to the bytes actually written to disk.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Overrides the folder where user skills live. When unset the store uses
    /// <c>%LOCALAPPDATA%\Dalnorix\rvt-mcp\skills</c>.
    /// </summary>
    internal static string? SkillsDirOverride { get; set; }

    /// <summary>
    /// Recomputed on every read, so changing SkillsDirOverride takes effect immediately. A
    /// whitespace-only override counts as unset.
    /// </summary>
    internal static string SkillsDirectory
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SkillsDirOverride))
                return Path.GetFullPath(SkillsDirOverride!);

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dalnorix", "rvt-mcp", "skills");
        }
    }

    internal static string BuildSkillUri(string name) => "skill://" + name + "/SKILL.md";

    /// <summary>
    /// With no loaded config, user skills count as enabled.
    /// </summary>
    internal static bool Enabled => ServerState.Config?.EnableUserSkillsOrDefault ?? true;

    /// <summary>True when the query names a built-in skill (prompt or skill:// URI).</summary>
    internal static bool IsBuiltInQuery(string? raw)
    {
        // Null or blank input is never a built-in, so callers fall through to their own
        // required-name errors.
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        // First tries the catalog's own lookup on the exact trimmed text, which may be a prompt
        // name or URI.
        if (WorkflowCatalog.TryFind(trimmed, out _))
            return true;

        var name = ExtractNameFromUriOrRaw(trimmed);
        if (string.IsNullOrEmpty(name))
            return false;

        // Both separator spellings are tried so that "company_bep" and "company-bep" collide with
        // the same definition. The dash form is compared with SkillName and with a dashed Id, and
        // the underscore form with Id and PromptName, all case-insensitively.
        var dash = name.Replace('_', '-');
        var underscore = name.Replace('-', '_');
        foreach (var def in WorkflowCatalog.All)
        {
            if (string.Equals(dash, def.SkillName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(underscore, def.Id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(dash, def.Id.Replace('_', '-'), StringComparison.OrdinalIgnoreCase)
                || string.Equals(underscore, def.PromptName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the normalized name in a fixed order: blank check, control characters, built-in
    /// collision, then pattern and reserved names. The built-in check runs before the pattern so
    /// that a catalog name gets the collision message, not a format message.
    /// </summary>
    internal static bool TryValidateName(string? raw, out string normalized, out string? error)
    {
        normalized = null!;
        error = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "INVALID_ARGUMENT: skill name is required (lowercase letters, digits, hyphens; "
                + "1-64 chars, e.g. 'company-bep').";
            return false;
        }

        // Reject control characters before trimming.
        if (raw!.Any(char.IsControl))
        {
            error = "INVALID_ARGUMENT: skill name contains invalid control characters.";
            return false;
        }

        var trimmed = raw.Trim();
        if (IsBuiltInQuery(trimmed))
        {
            error = "INVALID_ARGUMENT: '" + trimmed + "' collides with a built-in skill and cannot be "
                + "overwritten or deleted.";
            return false;
        }

        if (!ValidNameRegex.IsMatch(trimmed) || ReservedDeviceNames.Contains(trimmed))
        {
            error = "INVALID_ARGUMENT: invalid skill name '" + trimmed + "'. Use 1-64 lowercase ASCII "
                + "letters, digits, or hyphens starting with a letter or digit (e.g. 'company-bep').";
            return false;
        }

        normalized = trimmed;
        return true;
    }

    /// <summary>
    /// Blank input is valid and means no required toolsets. Tokens may be separated by commas,
    /// semicolons or spaces, are matched case-insensitively against ToolsetFilter.KnownToolsets,
    /// and take the catalog's spelling. For example, if "a" and "b" are known, "B; a,b" yields
    /// ["a","b"]. One unknown token fails the whole list and reports every unknown one.
    /// </summary>
    internal static bool TryParseRequiredToolsets(string? csv, out string[] toolsets, out string? error)
    {
        toolsets = Array.Empty<string>();
        error = null;
        if (string.IsNullOrWhiteSpace(csv))
            return true;

        if (csv!.IndexOf('\0') >= 0)
        {
            error = "INVALID_ARGUMENT: required_toolsets contains invalid control characters.";
            return false;
        }

        var parts = csv.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unknown = new List<string>();
        foreach (var raw in parts)
        {
            var token = raw.Trim().ToLowerInvariant();
            if (token.Length == 0)
                continue;

            var match = ToolsetFilter.KnownToolsets.FirstOrDefault(
                k => string.Equals(k, token, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                unknown.Add(token);
            else
                normalized.Add(match);
        }

        if (unknown.Count > 0)
        {
            error = "INVALID_ARGUMENT: unknown toolset(s) in required_toolsets: " + string.Join(", ", unknown)
                + ". Valid toolsets: " + string.Join(", ", ToolsetFilter.KnownToolsets) + ".";
            return false;
        }

        // Duplicates are already removed by the set. Ordinal sorting gives a stable order, which
        // TryStripPastedFrontmatter relies on when it compares lists with SequenceEqual.
        toolsets = normalized.OrderBy(t => t, StringComparer.Ordinal).ToArray();
        return true;
    }

    /// <summary>
    /// Returns an empty list rather than throwing when the feature is off, the root fails the
    /// reparse-point check, is missing, or cannot be enumerated. Folders whose names fail
    /// validation or whose SKILL.md does not load are skipped without error.
    /// </summary>
    internal static IReadOnlyList<UserSkillRecord> ListAll()
    {
        if (!Enabled)
            return Array.Empty<UserSkillRecord>();

        var root = SkillsDirectory;
        if (BakedToolStartupPolicy.HasUnsafeReparsePointOrError(root, out var rootExists))
            return Array.Empty<UserSkillRecord>();
        if (!rootExists || !Directory.Exists(root))
            return Array.Empty<UserSkillRecord>();

        string[] dirs;
        try
        {
            dirs = Directory.GetDirectories(root);
        }
        catch
        {
            return Array.Empty<UserSkillRecord>();
        }

        // Ordinal sorting makes the cut at MaxUserSkills deterministic. The same first 50 valid
        // folders are always returned, whatever order the file system enumerates them in.
        Array.Sort(dirs, StringComparer.Ordinal);
        var list = new List<UserSkillRecord>();
        foreach (var dir in dirs)
        {
            var folder = Path.GetFileName(dir);
            if (!ValidNameRegex.IsMatch(folder) || ReservedDeviceNames.Contains(folder) || IsBuiltInQuery(folder))
                continue;

            if (!TryLoadFromDirectory(root, folder, out var rec) || rec == null)
                continue;

            list.Add(rec);
            if (list.Count >= MaxUserSkills)
                break;
        }

        return list;
    }

    internal static bool TryFind(string? query, out UserSkillRecord? record)
    {
        record = null;
        if (!Enabled || string.IsNullOrWhiteSpace(query))
            return false;

        var name = ExtractNameFromUriOrRaw(query.Trim());
        if (string.IsNullOrEmpty(name) || !ValidNameRegex.IsMatch(name) || ReservedDeviceNames.Contains(name)
            || IsBuiltInQuery(name))
            return false;

        var root = SkillsDirectory;
        if (!Directory.Exists(root))
            return false;

        return TryLoadFromDirectory(root, name, out record);
    }

    internal static bool TryFindBySkillUri(string? uri, out UserSkillRecord? record)
    {
        record = null;
        if (string.IsNullOrWhiteSpace(uri))
            return false;

        var trimmed = uri!.Trim();
        // Unlike TryFind, this path accepts only URIs. A bare name returns false here.
        if (!trimmed.StartsWith("skill://", StringComparison.OrdinalIgnoreCase))
            return false;

        var name = ExtractNameFromUri(trimmed);
        if (string.IsNullOrEmpty(name))
            return false;

        return TryFind(name, out record);
    }

    /// <summary>Markdown served to MCP prompts and skill:// reads.</summary>
    internal static string RenderBody(
        UserSkillRecord? skill,
        HashSet<string> enabled,
        RvtMcpConfig? config)
    {
        if (skill == null)
            return string.Empty;

        // Without required toolsets the stored body is served unchanged. With them,
        // PromptBody.Render receives the body and toolsets with the same fixed flags used for this
        // store's skills.
        var body = skill.Body;
        if (skill.RequiredToolsets is { Length: > 0 })
        {
            body = PromptBody.Render(
                skill.Body,
                skill.RequiredToolsets,
                false,
                enabled,
                config,
                null,
                null);
        }

        // The notice is followed by a blank line, and line endings are normalized to LF so that
        // served text matches the stored LF form.
        return ServedNotice + "\n\n" + NormalizeLf(body);
    }

    /// <summary>False when required toolsets are disabled.</summary>
    internal static bool IsAvailable(
        UserSkillRecord? skill,
        HashSet<string> enabled,
        RvtMcpConfig? config,
        out string? unavailableNotice)
    {
        unavailableNotice = null;
        if (skill == null)
            return false;

        // A skill with no required toolsets is always available. Otherwise availability is the
        // inverse of TryGetUnavailableNotice, and its notice text is passed out for the caller to
        // show.
        if (skill.RequiredToolsets is not { Length: > 0 })
            return true;

        return !PromptBody.TryGetUnavailableNotice(
            skill.RequiredToolsets,
            false,
            null,
            enabled,
            config,
            out unavailableNotice);
    }

    /// <summary>Canonical SKILL.md as served to MCP clients.</summary>
    internal static string BuildServedSkillMarkdown(
        UserSkillRecord skill,
        HashSet<string> enabled,
        RvtMcpConfig? config)
    {
        // Differs from the stored file only in its body, which carries ServedNotice and any
        // toolset rendering. The frontmatter is rebuilt with the same BuildCanonicalMarkdown used
        // for saving.
        var body = RenderBody(skill, enabled, config);
        return BuildCanonicalMarkdown(skill.Name, skill.Description, body, skill.RequiredToolsets);
    }

    internal static McpServerSkillPackage BuildPackage(
        UserSkillRecord skill,
        HashSet<string> enabled,
        RvtMcpConfig? config)
    {
        var markdown = BuildServedSkillMarkdown(skill, enabled, config);
        // Packages the served Markdown as a single SKILL.md file under the skill's own URI.
        return McpServerSkillPackage.Create(
            new[] { McpServerSkillFile.FromText("SKILL.md", markdown, null) },
            new McpServerSkillPackageCreateOptions { Uri = skill.SkillUri });
    }

    /// <summary>
    /// All checks that don't touch the disk run before the lock: name, description, content,
    /// toolsets, pasted frontmatter, size and package validation. Only path resolution, existence,
    /// the count limit and the write happen under WriteGate. Validation failures come back as Fail
    /// results. I/O errors from creating the folder, writing or moving the file propagate as
    /// exceptions.
    /// </summary>
    internal static UserSkillMutationResult Save(
        string name,
        string description,
        string content,
        string? requiredToolsetsCsv = null,
        bool overwrite = false)
    {
        if (!Enabled)
            return UserSkillMutationResult.Fail(DisabledError);

        if (!TryValidateName(name, out var normalizedName, out var nameError))
            return UserSkillMutationResult.Fail(nameError!);

        if (string.IsNullOrWhiteSpace(description) || description.IndexOf('\0') >= 0)
        {
            return UserSkillMutationResult.Fail(
                "INVALID_ARGUMENT: description is required and must be plain text.");
        }

        // Whitespace runs, including newlines, collapse to single spaces, so "  Company\n  BEP "
        // becomes "Company BEP". The length limit is checked on that collapsed form.
        var normalizedDescription = NormalizeSingleLine(description);
        if (normalizedDescription.Length == 0)
            return UserSkillMutationResult.Fail("INVALID_ARGUMENT: description cannot be empty.");

        if (normalizedDescription.Length > MaxDescriptionLength)
        {
            return UserSkillMutationResult.Fail(
                "INVALID_ARGUMENT: description exceeds " + MaxDescriptionLength + " characters.");
        }

        if (string.IsNullOrWhiteSpace(content) || content.IndexOf('\0') >= 0)
        {
            return UserSkillMutationResult.Fail(
                "INVALID_ARGUMENT: content is required and must be non-empty Markdown text.");
        }

        if (!TryParseRequiredToolsets(requiredToolsetsCsv, out var toolsets, out var toolsetError))
            return UserSkillMutationResult.Fail(toolsetError!);

        var body = NormalizeLf(content);
        // Content may start with its own frontmatter. It is removed here after checking that it
        // agrees with the arguments, so the stored file never carries two headers.
        if (!TryStripPastedFrontmatter(body, normalizedName, toolsets, out body, out var frontmatterError))
            return UserSkillMutationResult.Fail(frontmatterError!);

        body = body.Trim();
        if (body.Length == 0)
            return UserSkillMutationResult.Fail("INVALID_ARGUMENT: skill Markdown body cannot be empty.");

        // The limit is measured on exactly the text that will be written, including the header, so
        // a body just under the limit can still fail once the frontmatter is added.
        var canonicalMarkdown = BuildCanonicalMarkdown(normalizedName, normalizedDescription, body, toolsets);
        var sizeBytes = Utf8NoBom.GetByteCount(canonicalMarkdown);
        if (sizeBytes > MaxSkillFileBytes)
        {
            return UserSkillMutationResult.Fail(
                "INVALID_ARGUMENT: skill content is " + sizeBytes + " bytes, exceeding the "
                + MaxSkillFileBytes + "-byte limit.");
        }

        try
        {
            // A dry run of the same package construction BuildPackage performs. Content the SDK
            // would refuse when serving is rejected now, with the SDK's message passed through.
            McpServerSkillPackage.Create(
                new[] { McpServerSkillFile.FromText("SKILL.md", canonicalMarkdown, null) },
                new McpServerSkillPackageCreateOptions { Uri = BuildSkillUri(normalizedName) });
        }
        catch (Exception ex)
        {
            return UserSkillMutationResult.Fail(
                "INVALID_ARGUMENT: skill failed MCP Skills validation: " + ex.Message);
        }

        // Serializes the existence check, count check and write against other Save and Delete
        // calls in this process.
        lock (WriteGate)
        {
            var root = SkillsDirectory;
            var skillDir = ResolveSkillDir(root, normalizedName);
            if (skillDir == null)
            {
                return UserSkillMutationResult.Fail(
                    "INVALID_ARGUMENT: resolved skill path escapes the skills root.");
            }

            var path = Path.Combine(skillDir, "SKILL.md");
            if (BakedToolStartupPolicy.HasUnsafeReparsePointOrError(
                    path,
                    out var destinationExists))
            {
                return UserSkillMutationResult.Fail(ReparsePointError);
            }

            // A folder named SKILL.md in the target location is refused rather than replaced.
            if (destinationExists && Directory.Exists(path))
                return UserSkillMutationResult.Fail("INVALID_ARGUMENT: skill target path is a directory.");

            var existed = destinationExists && File.Exists(path);
            if (existed && !overwrite)
            {
                return UserSkillMutationResult.Fail(
                    "CONFLICT: user skill '" + normalizedName + "' already exists. "
                    + "Pass overwrite=true to update it.");
            }

            // ListAll counts only valid skills and stops at MaxUserSkills. Overwriting an existing
            // file is allowed even at the limit, because it adds no new skill.
            var currentCount = ListAll().Count;
            if (!existed && currentCount >= MaxUserSkills)
            {
                return UserSkillMutationResult.Fail(
                    "LIMIT_EXCEEDED: maximum of " + MaxUserSkills
                    + " user skills reached. Delete an unused skill first.");
            }

            Directory.CreateDirectory(skillDir);
            // Writing to a uniquely named temp file in the same folder and then moving it over
            // SKILL.md means readers see either the old file or the complete new one.
            var tmpPath = Path.Combine(skillDir, "SKILL.md." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(tmpPath, canonicalMarkdown, Utf8NoBom);
                File.Move(tmpPath, path, overwrite: true);
            }
            catch
            {
                // The temp file is removed on failure, and any error from that cleanup is ignored
                // so the original exception is the one rethrown.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                throw;
            }

            // The timestamp comes from the file system after the move. It is read as UTC, so
            // UpdatedUtc matches what a later load reports.
            var last = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            var record = new UserSkillRecord
            {
                Name = normalizedName,
                SkillUri = BuildSkillUri(normalizedName),
                Description = normalizedDescription,
                Body = body,
                RequiredToolsets = toolsets,
                FilePath = path,
                SizeBytes = sizeBytes,
                Sha256 = ComputeSha256Hex(canonicalMarkdown),
                UpdatedUtc = last
            };

            return UserSkillMutationResult.Success(existed ? "updated" : "created", record);
        }
    }

    internal static UserSkillMutationResult Delete(string? nameOrUri)
    {
        if (!Enabled)
            return UserSkillMutationResult.Fail(DisabledError);

        if (string.IsNullOrWhiteSpace(nameOrUri))
            return UserSkillMutationResult.Fail("INVALID_ARGUMENT: skill name is required.");

        var raw = nameOrUri!.Trim();
        if (IsBuiltInQuery(raw))
        {
            return UserSkillMutationResult.Fail(
                "INVALID_ARGUMENT: built-in skill '" + raw + "' cannot be deleted.");
        }

        var candidate = ExtractNameFromUriOrRaw(raw);
        if (!TryValidateName(candidate, out var normalizedName, out var nameError))
            return UserSkillMutationResult.Fail(nameError!);

        lock (WriteGate)
        {
            var root = SkillsDirectory;
            var skillDir = ResolveSkillDir(root, normalizedName);
            if (skillDir == null)
            {
                return UserSkillMutationResult.Fail(
                    "INVALID_ARGUMENT: resolved skill path escapes the skills root.");
            }

            var path = Path.Combine(skillDir, "SKILL.md");
            if (BakedToolStartupPolicy.HasUnsafeReparsePointOrError(
                    path,
                    out var deleteExists))
            {
                return UserSkillMutationResult.Fail(ReparsePointError);
            }

            // A missing path, a directory named SKILL.md, or anything that is not a regular file
            // all report NOT_FOUND.
            if (!deleteExists || Directory.Exists(path) || !File.Exists(path))
            {
                return UserSkillMutationResult.Fail(
                    "NOT_FOUND: user skill '" + normalizedName + "' does not exist.");
            }

            File.Delete(path);
            try
            {
                // The non-recursive delete removes the folder only when it is empty, so any other
                // files placed next to SKILL.md are left alone.
                if (Directory.Exists(skillDir) &&
                    !Directory.EnumerateFileSystemEntries(skillDir).Any())
                {
                    Directory.Delete(skillDir, recursive: false);
                }
            }
            catch
            {
                // Leftover empty folder is harmless for startup discovery.
            }

            // The deleted record carries only its name, URI and path. Description, body and hash
            // stay unset.
            return UserSkillMutationResult.Success("deleted", new UserSkillRecord
            {
                Name = normalizedName,
                SkillUri = BuildSkillUri(normalizedName),
                FilePath = path
            });
        }
    }

    /// <summary>
    /// Produces the single form used for storage, size limits and hashing. For example, name "a",
    /// description He said "hi" and toolsets ["x"] give "---\nname: a\ndescription: \"He said
    /// \\\"hi\\\"\"\nrequired_toolsets: x\n---\n\n" plus the body with trailing whitespace removed
    /// and one final "\n".
    /// </summary>
    internal static string BuildCanonicalMarkdown(
        string name,
        string description,
        string body,
        string[]? requiredToolsets)
    {
        var sb = new StringBuilder();
        sb.Append("---\n");
        sb.Append("name: ").Append(name).Append('\n');
        // The description is written as a JSON string literal, so quotes, colons and '#' survive.
        // UnquoteYamlScalar decodes it back with the same library. The name needs no quoting
        // because it has already passed ValidNameRegex.
        sb.Append("description: ").Append(JsonConvert.ToString(description)).Append('\n');
        if (requiredToolsets is { Length: > 0 })
            sb.Append("required_toolsets: ").Append(string.Join(",", requiredToolsets)).Append('\n');
        sb.Append("---\n\n");
        sb.Append(NormalizeLf(body).TrimEnd());
        sb.Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// The folder name is the skill's identity. Any frontmatter name must match it
    /// case-insensitively or be absent. Size and hash come from the rebuilt canonical text, not the
    /// raw file, so a hand-edited file with CRLF endings or extra spacing hashes the same as its
    /// canonical form.
    /// </summary>
    private static bool TryLoadFromDirectory(string root, string folderName, out UserSkillRecord? record)
    {
        record = null;
        var skillDir = ResolveSkillDir(root, folderName);
        if (skillDir == null)
            return false;

        var path = Path.Combine(skillDir, "SKILL.md");
        if (BakedToolStartupPolicy.HasUnsafeReparsePointOrError(path, out var exists) || !exists)
            return false;
        if (Directory.Exists(path) || !File.Exists(path))
            return false;

        try
        {
            var full = new FileInfo(path);
            // An empty or oversized file is skipped before it is read, which bounds the memory a
            // single folder can cost.
            if (full.Length <= 0 || full.Length > MaxSkillFileBytes)
                return false;

            var raw = File.ReadAllText(path, Encoding.UTF8);
            if (raw.IndexOf('\0') >= 0)
                return false;

            var normalized = NormalizeLf(raw);
            if (!TryParseSkillFile(normalized, folderName, out var description, out var body, out var toolsets))
                return false;

            var canonicalMarkdown = BuildCanonicalMarkdown(folderName, description, body, toolsets);
            var sizeBytes = Utf8NoBom.GetByteCount(canonicalMarkdown);
            if (sizeBytes > MaxSkillFileBytes)
                return false;

            record = new UserSkillRecord
            {
                Name = folderName,
                SkillUri = BuildSkillUri(folderName),
                Description = description,
                Body = body,
                RequiredToolsets = toolsets,
                FilePath = path,
                SizeBytes = sizeBytes,
                Sha256 = ComputeSha256Hex(canonicalMarkdown),
                UpdatedUtc = new DateTimeOffset(full.LastWriteTimeUtc, TimeSpan.Zero)
            };
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the skill is skipped so one bad file does not
            // hide the others.
            DiagnosticLog.Write("Skills", "user_skill_load_skipped name=" + folderName + " reason=" + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Requires the file to open with a "---\n" header closed by "\n---\n". For "---\nname:
    /// x\n---\n\nBody", close is 11, the header is Substring(4, 7) = "name: x", and the body starts
    /// at 16 and trims to "Body". A missing description, an empty body, a name mismatch or an
    /// invalid toolset list rejects the whole file.
    /// </summary>
    private static bool TryParseSkillFile(
        string normalizedLf,
        string expectedName,
        out string description,
        out string body,
        out string[] requiredToolsets)
    {
        description = null!;
        body = null!;
        requiredToolsets = Array.Empty<string>();
        if (!normalizedLf.StartsWith("---\n", StringComparison.Ordinal))
            return false;

        var close = normalizedLf.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (close < 0)
            return false;

        var header = normalizedLf.Substring(4, close - 4);
        var markdownBody = normalizedLf.Substring(close + 5).Trim();
        if (markdownBody.Length == 0)
            return false;

        ReadFrontmatterKeys(header, out var name, out var rawDescription, out var rawToolsets);
        if (!string.IsNullOrEmpty(name) && !string.Equals(name, expectedName, StringComparison.OrdinalIgnoreCase))
            return false;

        var normalizedDescription = NormalizeSingleLine(rawDescription ?? string.Empty);
        if (normalizedDescription.Length == 0 || normalizedDescription.Length > MaxDescriptionLength)
            return false;

        if (!string.IsNullOrWhiteSpace(rawToolsets)
            && !TryParseRequiredToolsets(UnwrapToolsetList(rawToolsets), out requiredToolsets, out _))
            return false;

        description = normalizedDescription;
        body = markdownBody;
        return true;
    }

    /// <summary>
    /// Without a leading header or a closing "---", or when the header has none of the known keys,
    /// the content is kept whole. This lets Markdown that merely starts with a rule pass through. A
    /// pasted description is ignored in favor of the argument, while pasted name and toolsets must
    /// agree with the arguments.
    /// </summary>
    private static bool TryStripPastedFrontmatter(
        string normalizedLf,
        string name,
        string[] toolsets,
        out string body,
        out string? error)
    {
        body = normalizedLf;
        error = null;
        if (!normalizedLf.StartsWith("---\n", StringComparison.Ordinal))
            return true;

        var close = normalizedLf.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (close < 0)
            return true;

        if (!ReadFrontmatterKeys(normalizedLf.Substring(4, close - 4), out var pastedName, out _, out var pastedToolsets))
            return true;

        if (!string.IsNullOrEmpty(pastedName) && !string.Equals(pastedName, name, StringComparison.OrdinalIgnoreCase))
        {
            error = "INVALID_ARGUMENT: the name in the content's frontmatter does not match name. "
                + "Remove the frontmatter or use the same name.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(pastedToolsets))
        {
            // The pasted list is parsed and sorted like the argument before comparing. This also
            // means a pasted list is refused when the argument is empty.
            if (!TryParseRequiredToolsets(UnwrapToolsetList(pastedToolsets), out var parsed, out _)
                || !parsed.SequenceEqual(toolsets, StringComparer.Ordinal))
            {
                error = "INVALID_ARGUMENT: the content's frontmatter sets required_toolsets. Pass the same "
                    + "value in the required_toolsets argument, or remove it from the content.";
                return false;
            }
        }

        body = normalizedLf.Substring(close + 5);
        return true;
    }

    /// <summary>
    /// A line-based reader, not full YAML. Blank lines, '#' lines, lines without a colon and lines
    /// starting with one are skipped. The first colon splits, so "description: a: b" gives "a: b".
    /// A repeated key keeps its last value, and each value comes from its own line only. The return
    /// value tells whether any known key was present.
    /// </summary>
    private static bool ReadFrontmatterKeys(
        string header,
        out string? name,
        out string? description,
        out string? requiredToolsets)
    {
        name = null;
        description = null;
        requiredToolsets = null;
        var sawKey = false;
        foreach (var rawLine in header.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                continue;
            var colon = line.IndexOf(':');
            if (colon <= 0)
                continue;

            var key = line[..colon].Trim();
            var value = UnquoteYamlScalar(line[(colon + 1)..].Trim());
            if (string.Equals(key, "name", StringComparison.OrdinalIgnoreCase))
                name = value;
            else if (string.Equals(key, "description", StringComparison.OrdinalIgnoreCase))
                description = value;
            else if (string.Equals(key, "required_toolsets", StringComparison.OrdinalIgnoreCase))
                requiredToolsets = value;
            else
                continue;
            sawKey = true;
        }

        return sawKey;
    }

    /// <summary>
    /// Accepts flow-list or quoted forms; for example ["x", 'y'] becomes "x, y", which
    /// TryParseRequiredToolsets then splits.
    /// </summary>
    private static string UnwrapToolsetList(string value)
        => value.Trim().TrimStart('[').TrimEnd(']').Replace("\"", "").Replace("'", "");

    private static string UnquoteYamlScalar(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // Double-quoted values are decoded as JSON strings to mirror BuildCanonicalMarkdown. If
        // that fails, only the outer quotes are stripped.
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            try
            {
                return JsonConvert.DeserializeObject<string>(value) ?? string.Empty;
            }
            catch
            {
                return value[1..^1];
            }
        }

        // Single-quoted values follow the YAML rule that a doubled quote stands for one, so
        // 'it''s' becomes it's.
        if (value.Length >= 2 && value[0] == '\'' && value[^1] == '\'')
            return value[1..^1].Replace("''", "'");

        return value;
    }

    private static string? ResolveSkillDir(string root, string normalizedName)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullSkillDir = Path.GetFullPath(Path.Combine(fullRoot, normalizedName));
        // The separator is appended so that a root like "C:\skills" does not accept a sibling such
        // as "C:\skills2\x" by plain prefix match. A path equal to the root itself also fails,
        // because it lacks the trailing separator.
        var prefix = fullRoot.EndsWith(Path.DirectorySeparatorChar) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        if (!fullSkillDir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        return fullSkillDir;
    }

    private static string? ExtractNameFromUriOrRaw(string raw)
    {
        return raw.StartsWith("skill://", StringComparison.OrdinalIgnoreCase)
               ? ExtractNameFromUri(raw)
               : raw;
    }

    private static string? ExtractNameFromUri(string uri)
    {
        const string prefix = "skill://";
        const string suffix = "/SKILL.md";
        if (!uri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || !uri.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var inner = uri.Substring(prefix.Length, uri.Length - prefix.Length - suffix.Length);
        return inner.IndexOf('/') >= 0 ? null : inner;
    }

    /// <summary>
    /// CRLF is replaced before lone CR so that "\r\n" becomes one "\n", not two.
    /// </summary>
    private static string NormalizeLf(string text) =>
        (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n");

    private static string NormalizeSingleLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        return Regex.Replace(text.Trim(), "\\s+", " ");
    }

    /// <summary>
    /// Returns 64 lowercase hex characters over the BOM-less UTF-8 bytes, so the value matches a
    /// hash of the written file's contents.
    /// </summary>
    internal static string ComputeSha256Hex(string text)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Utf8NoBom.GetBytes(text));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// A single process-wide lock shared by Save and Delete. It does not coordinate with other
    /// processes using the same folder.
    /// </summary>
    private static readonly object WriteGate = new();
}
