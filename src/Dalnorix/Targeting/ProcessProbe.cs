/*
 * Defines process probe states, liveness verdicts and a probe that takes a process id.
 */
namespace Dalnorix.Targeting;

internal enum ProcessState
{
    NotFound,
    Exited,
    Running,
    AccessDenied,
}

internal enum Liveness
{
    Alive,
    ProvenDead,
}

internal interface IProcessProbe
{
    ProcessProbeResult Probe(int pid);
}
