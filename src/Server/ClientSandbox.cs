/*
 * Client sandbox detection and the guidance built on it. ClientSandbox.Current observes, from this
 * process alone, whether it runs inside a Windows AppContainer (the process token says so) and
 * whether the discovery folder in the data folder is closed to it. ClientSandboxGuidance decides
 * when a target failure is to be explained as the sandbox and turns a result into JSON.
 */
using System.Runtime.InteropServices;
using Dalnorix.Targeting;
using Newtonsoft.Json.Linq;
using RvtMcp.Server.Admin;

namespace RvtMcp.Server;

internal static class ClientSandbox
{
    /// <summary>Observed afresh on each read.</summary>
    internal static ClientSandboxResult Current => Detect(AuthToken.DiscoveryDir());

    internal static ClientSandboxResult Detect(string discoveryDir)
    {
        var evidence = new List<string>();
        var appContainer = OperatingSystem.IsWindows() && IsAppContainer();
        if (appContainer) evidence.Add("process_token_is_appcontainer");
        try
        {
            if (Directory.Exists(discoveryDir)) Directory.EnumerateFiles(discoveryDir, "revit-*.json").Any();
        }
        catch (UnauthorizedAccessException) { evidence.Add("discovery_dir_access_denied"); }
        return evidence.Count == 0
            ? ClientSandboxResult.NotDetected
            : new ClientSandboxResult(true, appContainer ? "windows_appcontainer" : null, evidence);
    }

    private static bool IsAppContainer()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token)) return false;
        try { return GetTokenInformation(token, TokenIsAppContainer, out int value, sizeof(int), out _) && value != 0; }
        finally { CloseHandle(token); }
    }

    private const uint TokenQuery = 0x0008;
    private const int TokenIsAppContainer = 29;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int informationClass, out int information, int length, out int returned);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}

internal static class ClientSandboxGuidance
{
    /// <summary>
    /// Sandbox guidance replaces a failure only when no target could be found or reached, the
    /// caller did not report a scan that found instances, and a sandbox is detected.
    /// </summary>
    internal static bool Replaces(TargetPayload payload, bool? discoveryEmpty) =>
        discoveryEmpty != false
        && payload.Code is TargetCode.NoTarget or TargetCode.TargetUnavailable
        && ClientSandbox.Current.Detected;

    internal static JObject SandboxJson(ClientSandboxResult sandbox) => new()
    {
        ["detected"] = sandbox.Detected,
        ["kind"] = sandbox.Kind,
        ["evidence"] = new JArray(sandbox.Evidence)
    };
}
