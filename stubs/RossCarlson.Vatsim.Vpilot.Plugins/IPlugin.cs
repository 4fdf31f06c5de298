/*
 * Stand-in for vPilot's plug-in SDK (vPilot itself can't be had here). A plug-in is a class with a
 * public parameterless constructor that implements this interface; the host creates it and calls
 * Initialize once with its broker.
 */
namespace RossCarlson.Vatsim.Vpilot.Plugins
{
    /// <summary>A plug-in the pilot client loads.</summary>
    public interface IPlugin
    {
        /// <summary>The plug-in's display name.</summary>
        string Name { get; }

        /// <summary>Called once after loading; the plug-in attaches to the broker's events here.</summary>
        void Initialize(IBroker broker);
    }
}
