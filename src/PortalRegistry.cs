/*
 * Rebuilds the portal registry and the ship controllers' portal lists from the live records, and
 * counts what each rebuild changes. Normalize first counts stale or repeated registry entries into
 * PreventedCreations. It then refills m_portalObjects by sector from every portal record in
 * m_objectsByID. Last, it sets each live controller's list to the valid ship-portal views beneath
 * it, adding dropped and added entries to CorrectedMemberships. DetachRepairBatch takes given
 * records out of both places without destroying them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimVehicles.Controllers;
using ValheimVehicles.Shared.Constants;
namespace ValheimVehicles.Fork;
// Keeps the game's portal registry and the ship controllers' portal lists in step with the live portal records.
public static class PortalRegistry
{
    /// <summary>
    /// These counters are static and only ever grow, so callers compare before and after values.
    /// </summary>
    public static int CorrectedMemberships, PreventedCreations;
    public static bool IsPortal(ZDO? z) => z != null && Game.instance != null && Game.instance.PortalPrefabHash.Contains(z.GetPrefab());
    public static bool IsShipPortal(ZDO? z) => IsPortal(z) && z!.GetInt(VehicleZdoVars.MBParentId, 0) != 0;
    /// <summary>
    /// A record counts as live only if the very same object is still stored under its id.
    /// </summary>
    static bool Live(ZDO? z) => IsPortal(z) && ReferenceEquals(ZDOMan.instance!.GetZDO(z!.m_uid), z);
    public static void Normalize()
    {
        var man = ZDOMan.instance!; var seen = new HashSet<ZDO>();
        // A sector list holding {stale, A, A} adds 2: one for the stale entry and one for the
        // second A.
        PreventedCreations += man.m_portalObjects.Values.Sum(l => l.Count(z => !Live(z) || !seen.Add(z)));
        man.m_portalObjects.Clear();
        foreach (var z in man.m_objectsByID.Values.Where(IsPortal)) (man.m_portalObjects.TryGetValue(z.GetSectorIndex(), out var l) ? l : man.m_portalObjects[z.GetSectorIndex()] = new()).Add(z);
        var views = Resources.FindObjectsOfTypeAll<TeleportWorld>().Select(p => p.m_nview).Where(v => v != null && v.IsValid() && IsShipPortal(v.GetZDO())).ToList();
        foreach (var c in VehiclePiecesController.ActiveInstances.Values.Where(c => c != null))
        {
            // A view belongs to the nearest controller found up its parent chain.
            var valid = views.Where(v => v.GetComponentInParent<VehiclePiecesController>() == c).ToList();
            int kept = c.m_portals.Distinct().Count(valid.Contains);
            // Count minus kept gives the repeated or invalid entries in the old list, and
            // valid.Count minus kept gives the missing ones. For example, [b,c,d,e,b] against
            // valid [a,b,c,d,e] gives 5-4 + 5-4 = 2.
            CorrectedMemberships += c.m_portals.Count - kept + valid.Count - kept;
            c.m_portals.Clear(); c.m_portals.AddRange(valid);
        }
    }
    public static void DetachRepairBatch(IEnumerable<ZDO> records)
    {
        var batch = new HashSet<ZDO>(records);
        foreach (var l in ZDOMan.instance!.m_portalObjects.Values) l.RemoveAll(batch.Contains);
        // Views that are already destroyed are dropped as well as those of the batch.
        foreach (var c in VehiclePiecesController.ActiveInstances.Values.Where(c => c != null)) c.m_portals.RemoveAll(v => v == null || batch.Contains(v.m_zdo!));
    }
}
