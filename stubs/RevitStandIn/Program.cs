/*
 * Stands in for Revit with the rvt-mcp add-in loaded: a console program that announces itself in
 * the data folder as one Revit instance and answers the gateway's commands from a small in-memory
 * model. Arguments: --year <yyyy> (default 2025), --data-dir <folder> (default the data folder
 * under local application data), --transport tcp|pipe, --port <n> (tcp, default any free port),
 * --token <text> (default random), --without-health (answers health as an add-in that does not know
 * it), --dialog-seconds <n> (how long show_message's box stays open, default 5), --export-seconds
 * <n> (how long export_* and clash_detection run, default 0). It runs until Ctrl+C or SIGTERM and
 * then removes its discovery file.
 */
using System.Runtime.InteropServices;

namespace RevitStandIn;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        StandInOptions options;
        try { options = StandInOptions.Parse(args); }
        catch (ArgumentException error)
        {
            Console.Error.WriteLine(error.Message);
            return 2;
        }
        using var host = new StandInHost(options);
        host.Start();
        Console.Error.WriteLine($"[stand-in] Revit {options.Year} stand-in (pid {Environment.ProcessId}) listening on "
            + (options.Transport == "pipe" ? "pipe " + host.PipeName : "127.0.0.1:" + host.Port)
            + "; discovery file " + host.DiscoveryFile + ". Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        await stop.Task;
        return 0;
    }
}

public sealed class StandInOptions
{
    public int Year { get; set; } = 2025;
    public string DataDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Dalnorix", "rvt-mcp");
    public string Transport { get; set; } = "tcp";
    public int Port { get; set; }
    public string Token { get; set; } = Guid.NewGuid().ToString("N");
    public bool KnowsHealth { get; set; } = true;
    public double DialogSeconds { get; set; } = 5;
    public double ExportSeconds { get; set; }

    public static StandInOptions Parse(string[] args)
    {
        var options = new StandInOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value.");
            switch (args[i])
            {
                case "--year": options.Year = int.TryParse(Next(), out var y) && y is >= 2000 and <= 2099 ? y : throw new ArgumentException("--year takes a 4-digit year."); break;
                case "--data-dir": options.DataDir = Path.GetFullPath(Next()); break;
                case "--transport": options.Transport = Next() is var t && t is "tcp" or "pipe" ? t : throw new ArgumentException("--transport is tcp or pipe."); break;
                case "--port": options.Port = int.TryParse(Next(), out var p) && p is >= 0 and <= 65535 ? p : throw new ArgumentException("--port takes 0-65535."); break;
                case "--token": options.Token = Next(); break;
                case "--without-health": options.KnowsHealth = false; break;
                case "--dialog-seconds": options.DialogSeconds = Seconds(Next(), "--dialog-seconds"); break;
                case "--export-seconds": options.ExportSeconds = Seconds(Next(), "--export-seconds"); break;
                default: throw new ArgumentException("Unknown argument " + args[i] + ". Use --year, --data-dir, --transport, --port, --token, --without-health, --dialog-seconds, --export-seconds.");
            }
        }
        return options;
    }

    private static double Seconds(string text, string name) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) && s is >= 0 and <= 3600
            ? s : throw new ArgumentException(name + " takes 0-3600 seconds.");
}
