/*
 * Holds connection details for one discovered running application instance: transport, port or
 * pipe name, token, process id, capabilities and source discovery file.
 */
namespace RvtMcp.Server;

internal sealed class DiscoveredRevit
{
    public string Year { get; set; }
    public string Transport { get; set; }
    public int Port { get; set; }
    public string PipeName { get; set; }
    public string AuthToken { get; set; }
    public int Pid { get; set; }
    public List<string> Capabilities { get; set; }
    public string DiscoveryFilePath { get; set; }
}
