/*
 * Follows the simulator camera from the telemetry loop's SingleCameraData packets, so the script
 * events can tell the in-sim side whether the cockpit is in view. CAMERA STATE 2 is the cockpit
 * view; every other state (external, drone, showcase, menus) is not.
 */
using System;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class CockpitCameraStateTracker
        {
            private const int CockpitCameraState = 2;

            /// <summary>True while the cockpit view is shown; null before the first packet.</summary>
            internal static bool? IsCockpitView { get; private set; }

            /// <summary>Takes a camera packet; values that are not finite leave the state as it was.</summary>
            internal static void ApplyCameraState(SingleCameraState state)
            {
                if (!double.IsFinite(state.CameraState) || !double.IsFinite(state.CameraSubstate))
                {
                    return;
                }

                IsCockpitView = (int)Math.Round(state.CameraState) == CockpitCameraState;
            }
        }
    }
}
