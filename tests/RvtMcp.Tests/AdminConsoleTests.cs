/*
 * Test of the admin console as a user starts it: the program run with --admin-only on a free
 * loopback port, with its own data folder, answers the routes that the console page reads.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

public class AdminConsoleTests
{
    [Fact]
    public async Task AdminOnlyStartAnswersTheConsoleRoutesFromItsDataFolder()
    {
        // A temporary home folder stands in for the user's, so the server's data folder, logs and
        // targets start empty and are deleted in the finally block.
        var home = Directory.CreateTempSubdirectory("rvtmcp-admin-");
        // The data folder the test expects the server to find under XDG_DATA_HOME; the files
        // written below are what the console routes must report.
        var data = Directory.CreateDirectory(Path.Combine(home.FullName, "Dalnorix", "rvt-mcp")).FullName;
        var pid = Environment.ProcessId;
        // A target file carrying this test process's own pid, so the server finds a live process
        // behind it; the port in it is never contacted.
        File.WriteAllText(Path.Combine(data, $"revit-2024-{pid}.json"), $"{{\"pid\":{pid},\"host_year\":2024,\"target_id\":\"revit-2024-{pid}\",\"transport\":\"tcp\",\"port\":1}}");
        // Thirty call-log lines numbered 1 to 30, so the tail read below can be checked by the
        // number on its last line.
        File.WriteAllLines(Path.Combine(data, "mcp-calls.jsonl"), Enumerable.Range(1, 30).Select(i => $"{{\"n\":{i}}}"));
        int port;
        // Binding to port 0 lets the system pick a free loopback port; the listener is stopped at
        // once so the server can take that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "RvtMcp.dll"), "--admin-only", "--admin-port", port.ToString() }) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = home.FullName;
        // Started before the launch, so its elapsed time is an upper bound on the server's own
        // uptime.
        var sinceStart = Stopwatch.StartNew();
        using var server = Process.Start(start)!;
        // Reading both redirected streams asynchronously keeps their pipes drained, so the server
        // never blocks on a full output buffer.
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        try
        {
            JObject ping = null!;
            // Polls up to 120 times with 250 ms pauses, about 30 seconds, while the connection is
            // refused; if the server never answers, ping stays null and the next line fails.
            for (var i = 0; i < 120 && ping == null; i++)
            {
                try { ping = JObject.Parse(await http.GetStringAsync("/admin/api/ping")); }
                catch (HttpRequestException) { await Task.Delay(250); }
            }
            Assert.Equal(Program.ServerVersion, (string?)ping["version"]);

            var status = JObject.Parse(await http.GetStringAsync("/admin/api/status"));
            var tools = JObject.Parse(await http.GetStringAsync("/admin/api/tools"));
            // The status route's tool count must agree with the number of entries the tools route
            // lists.
            Assert.Equal(((JArray)tools["tools"]!).Count, (int)status["server"]!["toolCount"]!);
            // The server's own uptime, not the machine's: it cannot exceed the time since the start.
            Assert.InRange((long)status["server"]!["uptimeSeconds"]!, 0, (long)sinceStart.Elapsed.TotalSeconds + 1);

            var target = Assert.Single((JArray)JObject.Parse(await http.GetStringAsync("/admin/api/targets"))["targets"]!);
            Assert.Equal(pid, (int)target["pid"]!);
            Assert.True((bool)target["alive"]!);
            Assert.Equal(2024, (int)target["year"]!);

            // Five lines are asked for, yet the test requires 20 back, ending with the file's last
            // line, n 30.
            var calls = (JArray)JObject.Parse(await http.GetStringAsync("/admin/api/logs?kind=call&lines=5"))["lines"]!;
            Assert.Equal(20, calls.Count);
            Assert.Equal("{\"n\":30}", (string?)calls.Last);

            var page = await http.GetStringAsync("/admin");
            Assert.Contains(Program.ServerVersion, page);
            // The page must reach the client with the version filled in and no unreplaced
            // placeholder left.
            Assert.DoesNotContain("{{VERSION}}", page);
            var docs = JObject.Parse(await http.GetStringAsync("/admin/api/docs"));
            Assert.Equal("RVT-MCP 使用说明", (string?)docs["title"]);
            Assert.NotEmpty((JArray)docs["tree"]!);
        }
        finally
        {
            // Killing the whole tree and waiting for the exit releases the data folder's files
            // before the folder is deleted.
            server.Kill(entireProcessTree: true);
            server.WaitForExit();
            home.Delete(recursive: true);
        }
    }
}
