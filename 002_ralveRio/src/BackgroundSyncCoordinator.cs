/*
 * Coordinates preparing a selected background and publishing its state. Each accepted selection
 * gets a higher revision, runs the preparation callback, and is published first as not ready and
 * then as ready. Only the latest revision may mark itself ready, so a slow older preparation can't
 * overwrite a newer one. A failed preparation blocks retries of the same selection for 30 seconds.
 */
using System;
using System.Threading.Tasks;

namespace ralveRio;

internal sealed class BackgroundSyncCoordinator
{
    private readonly Func<string, Task> prepareBackground;
    private readonly Func<BackgroundSyncCoordinator.State, Task> publishState;
    private readonly object gate = new();
    /// <summary>
    /// Fixed for each instance and copied into every State.
    /// </summary>
    private readonly string epoch = Guid.NewGuid().ToString("N");
    private State? state;
    private DateTime retryAfter;
    private bool running;
    public BackgroundSyncCoordinator(Func<string,Task> prepare,Func<State,Task> publish){prepareBackground=prepare;publishState=publish;}
    internal State? Current { get { lock(gate) return state; } }
    internal Task SelectAsync(Selection selection)
    {
        State pending;
        lock (gate)
        {
            // Record equality compares every Selection field, so an identical selection is skipped
            // while it is ready, in progress, or within the retry delay.
            if (state?.Selection == selection && (state.Ready || running || DateTime.UtcNow < retryAfter))
            {
                return Task.CompletedTask;
            }
            // Revision starts at 1 and rises by one for each accepted selection.
            pending = new State(epoch, (state?.Revision ?? 0) + 1, selection, false);
            state = pending;
            running = true;
        }
        return PrepareAsync(pending);
    }

    private async Task PrepareAsync(State pending)
    {
        try
        {
            // The not-ready state is published without awaiting, so preparation doesn't wait on
            // subscribers.
            _ = PublishSafelyAsync(pending);
            // A null Preset needs no preparation and becomes ready at once.
            if (pending.Selection.Preset != null) await prepareBackground(pending.Selection.Preset);
            State snapshot;
            lock (gate)
            {
                // A newer selection has replaced this one, so its state and running flag are left
                // alone.
                if (state?.Revision != pending.Revision) return;
                snapshot = pending with { Ready = true };
                state = snapshot;
                running = false;
            }
            await PublishSafelyAsync(snapshot);
        }
        catch
        {
            lock (gate)
            {
                if (state?.Revision == pending.Revision)
                {
                    running = false;
                    // Only the current revision records the failure; repeats of the same selection
                    // are ignored until 30 seconds have passed.
                    retryAfter = DateTime.UtcNow.AddSeconds(30);
                }
            }
        }
    }

    private async Task PublishSafelyAsync(State snapshot)
    {
        // Publish errors are swallowed so they never fail a preparation.
        try { await publishState(snapshot); } catch { }
    }

    internal sealed record Selection(string UserId,string Manual,bool SyncAirline,bool Premium,string Preset);
    internal sealed record State(string Epoch,long Revision,Selection Selection,bool Ready);
}
