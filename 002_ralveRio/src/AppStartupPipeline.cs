/*
 * How far the program's start-up has come, as a phase of AppStartupPhase that only moves forward.
 * Main moves it on; a part that must not act before some phase (the arrival ground-equipment
 * monitor waits for ArrivalObserving) waits for it with a time limit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ralveRio
{
    internal sealed class AppStartupPipeline
    {
        private readonly object _gate = new object();
        private AppStartupPhase _phase = AppStartupPhase.Starting;

        /// <summary>
        /// One completion per phase that someone waits for; completed (true) once reached.
        /// </summary>
        private readonly Dictionary<AppStartupPhase, TaskCompletionSource<bool>> _reached =
            new Dictionary<AppStartupPhase, TaskCompletionSource<bool>>();

        /// <summary>
        /// Records that start-up has reached the phase (and so every earlier one) and releases
        /// their waiters. An earlier phase than the current one changes nothing.
        /// </summary>
        public void Reach(AppStartupPhase phase)
        {
            var released = new List<TaskCompletionSource<bool>>();
            lock (_gate)
            {
                if (phase <= _phase)
                {
                    return;
                }

                _phase = phase;
                foreach (var pair in _reached)
                {
                    if (pair.Key <= phase)
                    {
                        released.Add(pair.Value);
                    }
                }
            }

            foreach (var waiter in released)
            {
                waiter.TrySetResult(true);
            }
        }

        /// <summary>
        /// Completes with true once start-up has reached the phase, at once when it already has,
        /// or with false when the timeout passes first.
        /// </summary>
        public async Task<bool> WaitForPhaseAsync(AppStartupPhase phase, TimeSpan timeout)
        {
            Task<bool> reached;
            lock (_gate)
            {
                if (_phase >= phase)
                {
                    return true;
                }

                if (!_reached.TryGetValue(phase, out var completion))
                {
                    completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _reached[phase] = completion;
                }
                reached = completion.Task;
            }

            Task finished = await Task.WhenAny(reached, Task.Delay(timeout)).ConfigureAwait(false);
            return finished == reached;
        }
    }
}
