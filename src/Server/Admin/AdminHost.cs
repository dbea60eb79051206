/*
 * Serves a loopback-only admin web console beside the stdio server: it parses and strips its own
 * command-line flags, then starts an ASP.NET Core app whose routes return static assets, rendered
 * docs, JSON status and a plain-text diagnostics report. The JSON and report routes share the
 * helpers below: SafeTools lists registered tools, Discovery reads the JSON files that running
 * plugin instances leave in the data folder and scans for installs, and Diagnostics finds and
 * tails logs. Each request rereads disk and processes, so nothing is cached between calls. Console
 * output goes to standard error so standard output stays reserved for the stdio protocol.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RvtMcp.Plugin;

namespace RvtMcp.Server.Admin;

/// <summary>
/// Small optional Web UI. It is intentionally a localhost-only sidecar: the MCP stdio
/// hosts keep the same protocol shape, while the admin page helps users configure/diagnose.
/// </summary>
internal static class AdminHost
{
    private static readonly Regex Heading = new(@"^(#{1,6})\s+(.+?)\s*#*\s*$", RegexOptions.Compiled);
    private static readonly Regex Fence = new(@"^\s*(```|~~~)", RegexOptions.Compiled);

    /// <summary>
    /// Takes the admin flags out of args and returns the options they set; the caller's array is
    /// replaced so only the remaining arguments reach the rest of startup. A "--admin-port" whose
    /// next value is not an integer is not consumed and stays in args.
    /// </summary>
    internal static AdminOptions ParseArguments(ref string[] args)
    {
        var options = new AdminOptions();
        if (args == null) return options;
        var remaining = args.ToList();
        bool seenPort = false;
        for (int i = 0; i < remaining.Count; i++)
        {
            var arg = remaining[i];
            if (string.Equals(arg, "--admin-only", StringComparison.OrdinalIgnoreCase))
            {
                // RemoveAt(i--) steps the index back so the element shifted into slot i is still
                // examined on the next pass.
                options.AdminOnly = true; remaining.RemoveAt(i--); continue;
            }
            if (string.Equals(arg, "--open-admin", StringComparison.OrdinalIgnoreCase))
            {
                options.OpenAdmin = true; remaining.RemoveAt(i--); continue;
            }
            if (string.Equals(arg, "--admin-port", StringComparison.OrdinalIgnoreCase) && i + 1 < remaining.Count && int.TryParse(remaining[i + 1], out var p))
            {
                // Removes both the flag and its value, then steps back one so the loop resumes at
                // the element that followed them.
                options.Port = p; seenPort = true; remaining.RemoveRange(i, 2); i--; continue;
            }
            if (arg != null && arg.StartsWith("--admin-port=", StringComparison.OrdinalIgnoreCase) && int.TryParse(arg.Substring("--admin-port=".Length), out var p2))
            {
                options.Port = p2; seenPort = true; remaining.RemoveAt(i--); continue;
            }
        }
        // Any port outside 1–65535 falls back to 8778, so "--admin-port=70000" still enables the
        // console, but on 8778.
        if (options.Port <= 0 || options.Port > 65535) options.Port = 8778;
        // The console runs only when at least one admin flag was given; for example "--admin-port
        // 9000" alone enables it.
        options.Enabled = options.AdminOnly || options.OpenAdmin || seenPort;
        args = remaining.ToArray();
        return options;
    }

    /// <summary>
    /// Starts the web app, reports its URL, optionally opens a browser, then blocks until the host
    /// shuts down.
    /// </summary>
    internal static async Task RunAsync(RvtMcpConfig config, AdminOptions options)
    {
        var app = Build(config, options.Port);
        await app.StartAsync().ConfigureAwait(false);
        Console.Error.WriteLine($"[RVT-MCP] admin console: http://127.0.0.1:{options.Port}/admin");
        if (options.OpenAdmin) OpenBrowser($"http://127.0.0.1:{options.Port}/admin");
        await app.WaitForShutdownAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the console on a thread-pool task without awaiting it; a startup or runtime failure is
    /// written to standard error and never reaches the caller.
    /// </summary>
    internal static void StartBackground(RvtMcpConfig config, AdminOptions options)
    {
        _ = Task.Run(async () =>
        {
            try { await RunAsync(config, options).ConfigureAwait(false); }
            catch (Exception ex) { Console.Error.WriteLine("[RVT-MCP] admin console failed: " + ex.Message); }
        });
    }

    private static WebApplication Build(RvtMcpConfig config, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        // A threshold of Trace sends every console log level to standard error.
        builder.Logging.AddConsole(opts => opts.LogToStandardErrorThreshold = LogLevel.Trace);
        var app = builder.Build();

        app.MapGet("/", () => Results.Redirect("/admin"));
        app.MapGet("/admin/favicon.ico", () =>
        {
            var path = AssetPath("favicon.ico");
            return System.IO.File.Exists(path) ? Results.File(path, "image/x-icon") : Results.NotFound();
        });

        app.MapGet("/admin", () =>
        {
            var path = AssetPath("index.html");
            // When the page asset is missing, a minimal HTML page naming the expected path is
            // returned instead of a 404.
            if (!System.IO.File.Exists(path)) return Results.Text("<h1>RVT-MCP</h1><p>管理页资源缺失：" + path + "</p>", "text/html", Encoding.UTF8);
            // The {{VERSION}} placeholder in the page is replaced with the running server version
            // on every request.
            var html = System.IO.File.ReadAllText(path, Encoding.UTF8).Replace("{{VERSION}}", Program.ServerVersion);
            return Results.Text(html, "text/html", Encoding.UTF8);
        });

        app.MapGet("/skill.md", () => Results.Text(ReadAsset("skill.md", "# RVT-MCP 技能说明\n"), "text/markdown", Encoding.UTF8));
        app.MapGet("/docs", () =>
        {
            var doc = ReadAsset("docs.md", "# RVT-MCP\n");
            // Wraps the Markdown-rendered docs in a self-contained HTML page with inline styles
            // and links to the skill file, the diagnostics report and the admin page.
            var html = "<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>RVT-MCP 说明</title><style>body{margin:0;background:#f6f7f9;color:#1c1e21;font:14px/1.75 -apple-system,'Segoe UI','Microsoft YaHei',sans-serif}header{padding:14px 26px;background:#fff;border-bottom:1px solid #e3e6ea;display:flex;justify-content:space-between;align-items:center}header h1{margin:0;font-size:16px}header a{color:#2f6fed;text-decoration:none}main{max-width:900px;margin:0 auto;padding:24px 28px 80px}.doc h1{font-size:22px;border-bottom:2px solid #e3e6ea;padding-bottom:.3em}.doc h2{font-size:18px;margin-top:1.7em;border-bottom:1px solid #e3e6ea;padding-bottom:.25em}.doc h3{font-size:15px;margin-top:1.3em}.doc code{background:#eef1f5;padding:.1em .38em;border-radius:4px;font-family:Consolas,monospace;font-size:12.5px}.doc pre{background:#0f1115;color:#d7dce3;padding:12px 14px;border-radius:8px;overflow:auto;font:12.5px/1.6 Consolas,monospace}.doc pre code{background:none;color:inherit;padding:0}.doc table{border-collapse:collapse;width:100%;margin:1em 0;font-size:13px}.doc th,.doc td{border:1px solid #e3e6ea;padding:6px 10px;text-align:left;vertical-align:top}.doc th{background:#f0f2f5}.doc blockquote{margin:1em 0;padding:.4em 1em;border-left:3px solid #2f6fed;background:#eef3fe;color:#33415c}.doc a{color:#2f6fed}</style></head><body><header><h1>RVT-MCP 说明</h1><a href=\"/skill.md\">下载技能文件</a> · <a href=\"/diagnose\">诊断报告</a> · <a href=\"/admin\">← 返回管理页</a></header><main><article class=\"doc\">" + Markdown.ToHtml(doc) + "</article></main></body></html>";
            return Results.Text(html, "text/html", Encoding.UTF8);
        });
        app.MapGet("/diagnose", () => Results.Text(Diagnostics.Build(config, port), "text/plain", Encoding.UTF8));

        app.MapGet("/admin/api/ping", () => Results.Json(new { name = "RVT-MCP", version = Program.ServerVersion }));
        // Gathers server, config, install and running-instance data in one response;
        // health.connected is true only when at least one target file was read, whether or not its
        // process is still alive.
        app.MapGet("/admin/api/status", () =>
        {
            var tools = SafeTools(config);
            var targets = Discovery.ReadTargets();
            return Results.Json(new
            {
                server = new { name = "RVT-MCP", version = Program.ServerVersion, pid = Environment.ProcessId, transport = "stdio", adminPort = port, toolCount = tools.Count, readOnly = config.ReadOnlyOrDefault, uptimeSeconds = (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds },
                config = new { target = config.Target, toolsets = config.Toolsets ?? new List<string>(), configPath = RvtMcpConfig.DefaultConfigFilePath, dataDir = Diagnostics.DataDir(), readOnly = config.ReadOnlyOrDefault, sendCode = config.EnableSendCodeOrDefault, toolbaker = config.EnableToolbakerOrDefault },
                revit = new { installs = Discovery.RevitInstalls(), targets },
                health = new { connected = targets.Count > 0, targetCount = targets.Count, warning = targets.Count == 0 ? "未检测到运行中的 Revit 插件；请打开 Revit 并在 Add-Ins 中启用 RvtMcp。" : null }
            });
        });
        app.MapGet("/admin/api/tools", () => Results.Json(new { tools = SafeTools(config) }));
        app.MapGet("/admin/api/config", () => Results.Json(new
        {
            dataDir = Diagnostics.DataDir(),
            configPath = RvtMcpConfig.DefaultConfigFilePath,
            server = Environment.ProcessPath,
            adminPort = port,
            toolsets = config.Toolsets ?? new List<string>(),
            readOnly = config.ReadOnlyOrDefault,
            target = config.Target,
            revitInstalls = Discovery.RevitInstalls()
        }));
        app.MapGet("/admin/api/targets", () => Results.Json(new { targets = Discovery.ReadTargets() }));
        // Returns the tail of a log file; "lines" is clamped to 20–2000, so 5 becomes 20 and 5000
        // becomes 2000, and a missing or non-numeric value gives 200.
        app.MapGet("/admin/api/logs", (HttpRequest request) =>
        {
            var kind = request.Query["kind"].ToString();
            var lines = 200;
            if (int.TryParse(request.Query["lines"].ToString(), out var parsed)) lines = Math.Max(20, Math.Min(parsed, 2000));
            var path = Diagnostics.LogPath(kind);
            // An empty or blank kind is reported as "server", matching the path LogPath picks for
            // anything other than "call".
            return Results.Json(new { kind = string.IsNullOrWhiteSpace(kind) ? "server" : kind, path, lines = Diagnostics.Tail(path, lines) });
        });
        app.MapPost("/admin/api/open-logs", () =>
        {
            try
            {
                var dir = Diagnostics.DataDir();
                // Creating the folder first means the shell open has a folder to show even before
                // any log is written.
                System.IO.Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
                return Results.Json(new { ok = true, path = dir });
            }
            catch (Exception ex) { return Results.Json(new { ok = false, error = ex.Message }); }
        });
        app.MapGet("/admin/api/docs", () => Results.Json(Markdown.BuildPayload(ReadAsset("docs.md", "# RVT-MCP\n"))));
        app.MapPost("/admin/api/launch-revit", () =>
        {
            try
            {
                // Uses the first install found; RevitInstalls orders each Program Files base by
                // descending folder name and checks the 64-bit base first, so this is the highest
                // year there.
                var install = Discovery.RevitInstalls().FirstOrDefault();
                if (install == null) return Results.Json(new { ok = false, error = "未检测到 Revit 安装" });
                Process.Start(new ProcessStartInfo { FileName = (string)install["exe"], WorkingDirectory = System.IO.Path.GetDirectoryName((string)install["exe"]), UseShellExecute = true });
                return Results.Json(new { ok = true, launched = install });
            }
            catch (Exception ex) { return Results.Json(new { ok = false, error = ex.Message }); }
        });
        return app;
    }

    /// <summary>
    /// Assets are looked up in an "Admin" folder next to the application binaries.
    /// </summary>
    private static string AssetPath(string name)
    {
        return System.IO.Path.Combine(AppContext.BaseDirectory, "Admin", name);
    }

    /// <summary>
    /// Returns the fallback text when the asset file is missing or cannot be read.
    /// </summary>
    private static string ReadAsset(string name, string fallback)
    {
        var path = AssetPath(name);
        try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path, Encoding.UTF8) : fallback; }
        catch { return fallback; }
    }

    /// <summary>
    /// Lists the tools that would be registered under the current toolset filter as name,
    /// description and input schema; any failure is logged and the tools collected so far are
    /// returned, so the admin page and report still render.
    /// </summary>
    private static List<object> SafeTools(RvtMcpConfig config)
    {
        var list = new List<object>();
        try
        {
            foreach (var tool in Program.CreateRegisteredTools(ToolsetFilter.Resolve(config), config))
            {
                var protocol = tool.ProtocolTool;
                object schema = new { };
                try
                {
                    var raw = protocol.InputSchema.GetRawText();
                    // Clone detaches the element from the parsed JsonDocument so it stays valid
                    // for serialization after this scope; an unparseable schema leaves the empty
                    // object.
                    if (!string.IsNullOrWhiteSpace(raw)) schema = JsonDocument.Parse(raw).RootElement.Clone();
                }
                catch { }
                list.Add(new { name = protocol.Name, description = protocol.Description ?? string.Empty, schema });
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[RVT-MCP] admin tools failed: " + ex.Message);
        }
        return list;
    }

    internal static class Discovery
    {
        internal static string DataDir()
        {
            // Per-user local application data folder shared by target files, logs and the call
            // log.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnorix", "rvt-mcp");
        }

        /// <summary>
        /// Reads the instance files in a folder into one file per instance (process id and host
        /// year), ordered by pid: its name and its JSON.
        /// </summary>
        internal static IEnumerable<(int Pid, string File, Newtonsoft.Json.Linq.JObject Json)> ReadFiles(string root)
        {
            var byPid = new Dictionary<(int Pid, int? Year), (string File, Newtonsoft.Json.Linq.JObject Json)>();
            if (!System.IO.Directory.Exists(root)) return [];
            // Files are read in name order, so a name like "revit-2024-x.json" sorts before
            // "revit-2024.json" because '-' precedes '.'.
            foreach (var path in System.IO.Directory.GetFiles(root, "revit-*.json").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var obj = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(path));
                    int pid = obj.Value<int?>("pid") ?? 0;
                    // Files without a positive pid, or that fail to parse, are skipped.
                    if (pid <= 0) continue;
                    // A year-only file such as "revit-2024.json" never replaces an entry already
                    // read for the same pid; any other matching file overwrites the entry of its
                    // pid and year, so the last one in name order wins.
                    if (Regex.IsMatch(System.IO.Path.GetFileName(path), @"^revit-\d{4}\.json$") && byPid.Keys.Any(k => k.Pid == pid)) continue;
                    byPid[(pid, Year(obj))] = (System.IO.Path.GetFileName(path), obj);
                }
                catch { }
            }
            return byPid.OrderBy(p => p.Key.Pid).ThenBy(p => p.Key.Year).Select(p => (p.Key.Pid, p.Value.File, p.Value.Json));
        }

        /// <summary>An instance file's host year: revit_year, else host_year.</summary>
        internal static int? Year(Newtonsoft.Json.Linq.JObject obj) => obj.Value<int?>("revit_year") ?? obj.Value<int?>("host_year");

        /// <summary>
        /// The instance files in the data folder, one entry per instance, ordered by pid, adding
        /// whether that process is alive and its main window title.
        /// </summary>
        internal static List<object> ReadTargets()
        {
            var list = new List<object>();
            foreach (var (pid, _, obj) in ReadFiles(DataDir()))
            {
                string title = null;
                bool alive = false;
                try
                {
                    // Looking up the process fails when it has exited; alive stays false and the
                    // title null, but the entry is still listed.
                    using var process = Process.GetProcessById(pid);
                    alive = !process.HasExited;
                    title = process.MainWindowTitle;
                }
                catch { }
                list.Add(new
                {
                    pid,
                    alive,
                    year = Year(obj),
                    targetId = obj.Value<string>("target_id"),
                    transport = obj.Value<string>("transport"),
                    port = obj.Value<int?>("port"),
                    pipeName = obj.Value<string>("pipe_name"),
                    windowTitle = title,
                    revitBuild = obj.Value<string>("revit_build"),
                    revitLanguage = obj.Value<string>("revit_language")
                });
            }
            return list;
        }

        /// <summary>
        /// Scans the vendor folder under both Program Files locations for year-named application
        /// folders that contain the executable, newest name first within each base.
        /// </summary>
        internal static List<Dictionary<string, object>> RevitInstalls()
        {
            var installs = new List<Dictionary<string, object>>();
            foreach (var programFilesBase in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                var autodesk = System.IO.Path.Combine(programFilesBase, "Autodesk");
                if (!System.IO.Directory.Exists(autodesk)) continue;
                foreach (var dir in System.IO.Directory.GetDirectories(autodesk, "Revit 20*").OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    var exe = System.IO.Path.Combine(dir, "Revit.exe");
                    if (!System.IO.File.Exists(exe)) continue;
                    string version = null;
                    try { version = FileVersionInfo.GetVersionInfo(exe).ProductVersion; } catch { }
                    // The year is the first run of four digits in the folder name, for example
                    // "2025" from "... 2025"; version stays null when file version info cannot be
                    // read.
                    installs.Add(new Dictionary<string, object> { ["year"] = Regex.Match(System.IO.Path.GetFileName(dir), @"\d{4}").Value, ["exe"] = exe, ["root"] = dir, ["version"] = version });
                }
            }
            return installs;
        }
    }

    internal static class Diagnostics
    {
        internal static string DataDir()
        {
            return Discovery.DataDir();
        }

        /// <summary>
        /// "call" always maps to the JSONL call log; every other kind uses the main server log if
        /// it exists, otherwise the most recently written .log file.
        /// </summary>
        internal static string LogPath(string kind)
        {
            var dataDir = DataDir();
            if (string.Equals(kind, "call", StringComparison.OrdinalIgnoreCase))
                return System.IO.Path.Combine(dataDir, "mcp-calls.jsonl");
            var server = System.IO.Path.Combine(dataDir, "rvt-mcp.log");
            if (System.IO.File.Exists(server)) return server;
            // With no .log files this returns null; if the data folder does not exist GetFiles
            // throws and the server log path is returned, which Tail then treats as empty.
            try { return System.IO.Directory.GetFiles(dataDir, "*.log").OrderByDescending(System.IO.File.GetLastWriteTimeUtc).FirstOrDefault(); }
            catch { return server; }
        }

        /// <summary>
        /// Returns the last lines of a file, for example skipping 300 of 500 lines when 200 are
        /// requested; a missing path gives an empty list and a read error gives a single message
        /// line.
        /// </summary>
        internal static List<string> Tail(string path, int lines)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return new List<string>();
            try
            {
                // The whole file is read into memory before the tail is taken.
                var all = System.IO.File.ReadAllLines(path, Encoding.UTF8);
                return all.Skip(Math.Max(0, all.Length - lines)).ToList();
            }
            catch (Exception ex) { return new List<string> { "读取失败：" + ex.Message }; }
        }

        /// <summary>
        /// Builds the plain-text report section by section from the same helpers as the JSON
        /// endpoints, so it reflects disk and process state at the moment of the request.
        /// </summary>
        internal static string Build(RvtMcpConfig config, int port)
        {
            var sb = new StringBuilder();
            sb.AppendLine("RVT-MCP 诊断报告");
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("版本：" + Program.ServerVersion + "　进程：" + Environment.ProcessId);
            sb.AppendLine(new string('-', 60));
            sb.AppendLine("一、程序与系统");
            sb.AppendLine("程序路径：" + Environment.ProcessPath);
            sb.AppendLine("操作系统：" + Environment.OSVersion);
            sb.AppendLine("64 位：" + Environment.Is64BitProcess);
            sb.AppendLine();
            sb.AppendLine("二、服务与配置");
            sb.AppendLine("MCP 传输：stdio　管理台端口：" + port);
            sb.AppendLine("配置： " + RvtMcpConfig.DefaultConfigFilePath);
            sb.AppendLine("数据： " + DataDir());
            sb.AppendLine("工具集： " + string.Join(",", config.Toolsets ?? new List<string>()));
            sb.AppendLine("只读： " + config.ReadOnlyOrDefault + "　目标：" + (config.Target ?? "auto"));
            sb.AppendLine("工具数： " + SafeTools(config).Count);
            sb.AppendLine();
            sb.AppendLine("三、Revit 安装");
            var installs = Discovery.RevitInstalls();
            if (installs.Count == 0) sb.AppendLine("  未检测到 Revit 安装");
            foreach (var install in installs) sb.AppendLine("  Revit " + install["year"] + "　" + install["exe"]);
            sb.AppendLine();
            sb.AppendLine("四、运行中的 Revit 插件");
            var targets = Discovery.ReadTargets();
            if (targets.Count == 0) sb.AppendLine("  未检测到 RvtMcp 插件；打开 Revit 并在 Add-Ins 中启用。");
            // Each target is an anonymous object, so its ToString prints its property names and
            // values.
            foreach (var target in targets) sb.AppendLine("  " + target);
            sb.AppendLine();
            sb.AppendLine("五、最近日志");
            // Shows the last 20 lines of both the server log and the call log; a null path is
            // printed with a placeholder.
            foreach (var kind in new[] { "server", "call" })
            {
                var path = LogPath(kind);
                sb.AppendLine("  " + kind + "：" + (path ?? "（无）"));
                foreach (var line in Tail(path, 20)) sb.AppendLine("    " + line);
                sb.AppendLine();
            }
            sb.AppendLine("六、建议");
            if (targets.Count == 0) sb.AppendLine("  - 打开 Revit，确认 Add-Ins → RvtMcp 为 ON；必要时重启 Revit。");
            sb.AppendLine("  - 首次使用请在 Revit 中打开模型，再调用 revit_get_current_view_info。");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Opens the URL through the shell's default handler; a failure is only logged, so the console
    /// keeps running without a browser.
    /// </summary>
    private static void OpenBrowser(string url)
    {
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) { Console.Error.WriteLine("[RVT-MCP] cannot open browser: " + ex.Message); }
    }
}
