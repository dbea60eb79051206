/*
 * Stands in for the add-in's listener inside Revit: writes the per-instance discovery file
 * revit-<year>-<pid>.json into the data folder (removed again on Dispose), listens on 127.0.0.1
 * (or a named pipe), checks each connection's token and answers its requests; at start it writes
 * the message catalogue, and it saves each answered request in the failure ledger (StandInLedger).
 *
 * Wire: one JSON object per line, UTF-8.
 *   gateway -> {"frame":"hello","token":"<auth_token from the discovery file>", ...}
 *   host    -> {"frame":"hello","ok":true,"target_id":...} or {"frame":"hello","ok":false,"error":...} and close
 *   gateway -> {"frame":"request","id":"<operation id>","command":"...","parameters":{...},"timeout_seconds":n,
 *               "report_context":{"call_id":...,"client_session":...,"history_requested":false,"client_name":...}, ...}
 *   host    -> frames carrying the same "id": events {"frame":"event","event":"dialog_wait"|"window_closed",...}
 *              and progress frames (_operation.execution running|queued|waiting_for_user) leave it open;
 *              the final frame {"frame":"response","success":...,"data"|"error":...,"_operation":{...},"_target":{...}}
 *              ends it; a command that changed the model adds _changes and _report_capture (StandInReports).
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitStandIn;

public sealed class StandInHost : IDisposable
{
    private readonly StandInOptions _options;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<Stream, byte> _clients = new();
    private TcpListener? _listener;

    public StandInHost(StandInOptions options)
    {
        _options = options;
        DiscoveryFile = Path.Combine(options.DataDir, $"revit-{options.Year}-{Environment.ProcessId}.json");
        TargetId = $"revit-{options.Year}-{Environment.ProcessId}";
        PipeName = $"rvt-mcp-standin-{options.Year}-{Environment.ProcessId}";
        Model = new StandInModel(this);
        Ledger = new StandInLedger(this);
        Reports = new StandInReports(this);
    }

    public string DiscoveryFile { get; }
    public string TargetId { get; }
    public string PipeName { get; }
    public int Year => _options.Year;
    public string Build => $"{_options.Year}.0.0-standin";
    public string Language => "ENU";
    public bool KnowsHealth => _options.KnowsHealth;
    public StandInOptions Options => _options;
    public int Port { get; private set; }
    public StandInModel Model { get; }
    /// <summary>The add-in's message catalogue and failure ledger.</summary>
    public StandInLedger Ledger { get; }
    public StandInReports Reports { get; }
    /// <summary>Every request that passed the token check, in arrival order.</summary>
    public ConcurrentQueue<JObject> Received { get; } = new();

    public void Start()
    {
        if (_options.Transport == "pipe") _ = Task.Run(PipeLoopAsync);
        else
        {
            _listener = new TcpListener(IPAddress.Loopback, _options.Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(TcpLoopAsync);
        }
        Ledger.WriteCatalogue();
        WriteDiscoveryFile();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
        foreach (var client in _clients.Keys) client.Dispose();
        try { File.Delete(DiscoveryFile); } catch (IOException) { }
    }

    private void WriteDiscoveryFile()
    {
        Directory.CreateDirectory(_options.DataDir);
        var descriptor = new JObject
        {
            ["pid"] = Environment.ProcessId,
            ["host_year"] = _options.Year,
            ["target_id"] = TargetId,
            ["transport"] = _options.Transport,
            ["port"] = _options.Transport == "tcp" ? Port : null,
            ["pipe_name"] = _options.Transport == "pipe" ? PipeName : null,
            ["auth_token"] = _options.Token,
            ["revit_build"] = Build,
            ["revit_language"] = Language,
            ["capabilities"] = _options.KnowsHealth ? new JArray("health") : new JArray(),
            ["process_start_utc"] = Process.GetCurrentProcess().StartTime.ToUniversalTime(),
        };
        var temp = DiscoveryFile + ".tmp";
        File.WriteAllText(temp, descriptor.ToString(Formatting.Indented));
        File.Move(temp, DiscoveryFile, true);
    }

    private async Task TcpLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            client.NoDelay = true;
            _ = Task.Run(() => ServeAsync(client.GetStream()));
        }
    }

    private async Task PipeLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(_stop.Token); }
            catch (OperationCanceledException) { pipe.Dispose(); return; }
            _ = Task.Run(() => ServeAsync(pipe));
        }
    }

    private async Task ServeAsync(Stream stream)
    {
        _clients[stream] = 0;
        var writeGate = new SemaphoreSlim(1, 1);
        var reader = new StreamReader(stream, new UTF8Encoding(false));
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };
        async Task Send(JObject frame)
        {
            await writeGate.WaitAsync();
            try { await writer.WriteLineAsync(frame.ToString(Formatting.None)); await writer.FlushAsync(); }
            finally { writeGate.Release(); }
        }
        try
        {
            var hello = await reader.ReadLineAsync(_stop.Token) is { } first ? JObject.Parse(first) : null;
            if (hello?.Value<string>("frame") != "hello" || hello.Value<string>("token") != _options.Token)
            {
                Console.Error.WriteLine("[stand-in] refused a connection: wrong or missing token");
                await Send(new JObject { ["frame"] = "hello", ["ok"] = false, ["error"] = "AUTH_FAILED: the token does not match this instance's discovery file." });
                return;
            }
            await Send(new JObject { ["frame"] = "hello", ["ok"] = true, ["target_id"] = TargetId, ["host_year"] = _options.Year });
            string? line;
            while ((line = await reader.ReadLineAsync(_stop.Token)) != null)
            {
                if (line.Length == 0) continue;
                var request = JObject.Parse(line);
                if (request.Value<string>("frame") != "request") continue;
                Received.Enqueue(request);
                Console.Error.WriteLine($"[stand-in] {request.Value<string>("command")} {request["parameters"]?.ToString(Formatting.None)}");
                _ = Task.Run(() => AnswerAsync(request, Send));
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or JsonException) { }
        finally
        {
            _clients.TryRemove(stream, out _);
            stream.Dispose();
        }
    }

    /// <summary>
    /// Runs one request through the model, saves it in the failure ledger and sends its final frame;
    /// interim frames go out through the call's Emit.
    /// </summary>
    private async Task AnswerAsync(JObject request, Func<JObject, Task> send)
    {
        var id = request.Value<string>("id");
        var call = new StandInCall(request.Value<string>("command") ?? "", request["parameters"] as JObject ?? new JObject(), request,
            frame => { frame["id"] = id; return send(frame); });
        StandInResult result;
        try { result = await Reports.RunAsync(call); }
        catch (Exception ex) { result = StandInResult.Failed("STANDIN_FAILED: " + ex.Message); }
        var operation = Ledger.Complete(id!, call.Command, result);
        var frame = new JObject
        {
            ["frame"] = "response",
            ["id"] = id,
            ["success"] = result.Error == null,
        };
        if (result.Error != null) frame["error"] = result.Error;
        else frame["data"] = result.Data;
        frame["_operation"] = new JObject
        {
            ["operationId"] = id,
            ["execution"] = "completed",
            ["outcome"] = operation.Outcome,
            ["complete"] = true,
            ["mutationApplied"] = operation.MutationApplied,
        };
        if (result.Incident != null) frame["_operation"]!["incidentIds"] = new JArray(result.Incident.IncidentId);
        frame["_target"] = new JObject
        {
            ["target_id"] = TargetId,
            ["pid"] = Environment.ProcessId,
            ["host_year"] = _options.Year,
            ["document_id"] = Model.DocumentId,
            ["document_title"] = Model.DocumentTitle,
        };
        if (result.Frame != null) foreach (var property in result.Frame.Properties()) frame[property.Name] = property.Value;
        Ledger.Save(operation, frame, result.Incident);
        try { await send(frame); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }
}
