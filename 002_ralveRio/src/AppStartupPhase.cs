/*
 * The phases of the program's start-up pipeline, in order, so a part can wait until start-up has
 * reached the phase it needs. ArrivalObserving: the arrival baseline is in place and arrivals are
 * being observed, which the arrival ground-equipment monitor waits for.
 */
namespace ralveRio
{
    internal enum AppStartupPhase
    {
        Starting,
        ArrivalObserving
    }
}
