/*
 * The state of the simulator link that a long operation sees at a recovery checkpoint
 * (Program.SimOperationRecovery.CheckpointAsync): Ready when the simulator data was ready, Blackout
 * when it was not (a reconnect, loading or stale data) and the checkpoint had to wait for it.
 */
namespace ralveRio
{
    internal enum SimOperationPhase
    {
        Ready,
        Blackout
    }
}
