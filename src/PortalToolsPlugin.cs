/*
 * Binds the cleanup interval and adds the vehicle console command when the plug-in wakes. Each
 * Update then registers the portal RPC handlers once per routed-RPC instance and passes the clock
 * and interval to the automatic cleanup. The command hands the words after "portals" to
 * PortalCommands and prints its help for anything else.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace ValheimVehicles.Fork;
[BepInPlugin("mivavik.portaltools", "Mivavik portal tools", "1.0.0")]
public class PortalToolsPlugin : BaseUnityPlugin
{
    ConfigEntry<int> cleanupMinutes; ZRoutedRpc? registered;
    void Awake()
    {
        cleanupMinutes = Config.Bind("Portals", "AutomaticCleanupMinutes", 0, "Minutes between automatic portal cleanups on a server; 0 = off.");
        CommandManager.Instance.AddConsoleCommand(new VehicleCommand());
    }
    void Update()
    {
        // Comparing with the stored instance registers again whenever a new ZRoutedRpc replaces
        // the old one, as after another world load. Only a server logs counters then.
        if (ZRoutedRpc.instance != null && registered != ZRoutedRpc.instance)
        { registered = ZRoutedRpc.instance; PortalCommands.Register(); if (ZNet.instance != null && ZNet.instance.IsServer()) PortalCommands.LogCounters(); }
        PortalCommands.TickAutomatic(Time.realtimeSinceStartup, cleanupMinutes.Value);
    }
    sealed class VehicleCommand : ConsoleCommand
    {
        public override string Name => "vehicle";
        public override string Help => "vehicle portals audit [ship-id] | repair <audit-id> [--dedupe --confirm | --remove ID,ID --confirm]";
        public override void Run(string[] args) { if (args.Length > 0 && args[0] == "portals") PortalCommands.Run(args.Skip(1).ToArray()); else Console.instance?.Print(Help); }
    }
}
