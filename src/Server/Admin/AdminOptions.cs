/*
 * Holds the admin console options that AdminHost.ParseArguments takes from the command line.
 */
namespace RvtMcp.Server.Admin;

internal sealed class AdminOptions
{
    internal bool AdminOnly { get; set; }
    internal bool OpenAdmin { get; set; }
    internal int Port { get; set; }
    internal bool Enabled { get; set; }
}
