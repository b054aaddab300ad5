// The host's part of the example: loads a world file into the stand-in game and creates the plug-in as BepInEx would.
// A line: prefab ship x y z tag [instances=1] [registry=1] [saved=1]; records of one ship sit under one ship object.
using System.Globalization;
using UnityEngine;
using ValheimVehicles.Controllers;
using ValheimVehicles.Fork;
using ValheimVehicles.Shared.Constants;
public static class Host
{
    /// <summary>
    /// A client also gets a Minimap, while a server gets none.
    /// </summary>
    public static void Load(IEnumerable<string> lines, bool server)
    {
        // Everything a previous load built is destroyed first. This fires OnDestroy, so old ship
        // controllers leave ActiveInstances.
        foreach (var o in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.Destroy(o);
        // Each constructor sets its own static instance. ZDOMan gets a random positive session id,
        // which serves as this process's peer id and is compared with a record's owner in
        // DestroyZDO.
        new ZNet(server); new ZDOMan(Random.Shared.NextInt64(1, long.MaxValue)); new ZNetScene(); new ZRoutedRpc(); new Console();
        new GameObject("Game").AddComponent<Game>();
        if (!server) new GameObject("Minimap").AddComponent<Minimap>();
        var ships = new Dictionary<int, VehiclePiecesController>(); uint n = 0;
        // Lines with fewer than six words, or whose first word starts with '#', are skipped.
        foreach (var f in lines.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length >= 6 && !f[0].StartsWith('#')))
        {
            var opt = f.Skip(6).Select(o => o.Split('=')).ToDictionary(o => o[0], o => int.Parse(o[1]));
            // Any option left out counts as 1.
            int Opt(string key) => opt.TryGetValue(key, out var v) ? v : 1;
            int ship = int.Parse(f[1]); var pos = new Vector3(float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture), float.Parse(f[4], CultureInfo.InvariantCulture));
            // Record ids run 1:1, 1:2 and so on over the kept lines in file order. saved=0 makes a
            // record non-persistent, which the duplicate plan skips.
            var z = new ZDO(new(1, ++n), f[0].GetStableHashCode(), pos) { Persistent = Opt("saved") == 1 };
            z.Set(VehicleZdoVars.MBParentId, ship); z.Set(ZDOVars.s_tag, f[5]); ZDOMan.instance!.AddZDO(z);
            // registry=N puts the record N times into its sector's list, so registry=2 leaves one
            // repeated entry. The list is created on first use.
            for (int i = 0; i < Opt("registry"); i++) (ZDOMan.instance.m_portalObjects.TryGetValue(z.GetSectorIndex(), out var l) ? l : ZDOMan.instance.m_portalObjects[z.GetSectorIndex()] = new()).Add(z);
            if (ship != 0 && !ships.ContainsKey(ship)) ships[ship] = new GameObject($"ship {ship}").AddComponent<VehiclePiecesController>();
            // instances=N builds N objects sharing one record, each added to the ship's portal
            // list. Only the first is stored in ZNetScene, so the rest are extra local instances.
            for (int i = 0; i < Opt("instances"); i++)
            {
                var g = new GameObject(f[0]); g.transform.position = pos;
                if (ship != 0) g.transform.SetParent(ships[ship].transform, true);
                var v = g.AddComponent<ZNetView>(); v.m_zdo = z; g.AddComponent<TeleportWorld>().m_nview = v;
                if (ship != 0) ships[ship].m_portals.Add(v);
                if (i == 0) ZNetScene.instance!.m_instances[z] = v;
            }
        }
        // The plug-in comes last so that its Awake reads config after ConfigPath is set. Its RPC
        // handlers follow on its first Update, at the next Step.
        new GameObject("BepInEx").AddComponent<PortalToolsPlugin>();
    }
}
