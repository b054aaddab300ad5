/*
 * Builds a removal plan for duplicate saved portal records and keeps enough of each record to
 * check it again before removal. Each record becomes a Snapshot holding its id, ship, prefab,
 * exact and rounded position, tag and the ZDO object itself. Only persistent snapshots are
 * grouped, and unsaved ones are counted as skipped. Matches later tells whether the live record is
 * still the same object under its id, with unchanged ship, prefab, exact position and tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimVehicles.Shared.Constants;
namespace ValheimVehicles.Fork;
// Saved ship-portal records that share ship, prefab and saved position are duplicates: the lowest id is kept, the rest removed.
public sealed class PortalDuplicatePlan
{
    public sealed class Snapshot(ZDO z)
    {
        public readonly ZDOID Id = z.m_uid; public readonly int Ship = z.GetInt(VehicleZdoVars.MBParentId, 0), Prefab = z.GetPrefab();
        /// <summary>
        /// Frame rounds each axis to hundredths for grouping, so x = 10.004 and x = 10.001 both
        /// give 10.00 and fall in one group, while Matches compares the unrounded Position.
        /// </summary>
        public readonly Vector3 Position = z.GetPosition(), Frame = new(MathF.Round(z.GetPosition().x, 2), MathF.Round(z.GetPosition().y, 2), MathF.Round(z.GetPosition().z, 2));
        public readonly string Tag = z.GetString(ZDOVars.s_tag); public readonly ZDO Record = z;
        /// <summary>
        /// This is false once the id is gone from ZDOMan or maps to a different object, even if
        /// that object has equal values.
        /// </summary>
        public bool Matches() => ReferenceEquals(ZDOMan.instance?.GetZDO(Id), Record) && Record.GetInt(VehicleZdoVars.MBParentId, 0) == Ship && Record.GetPrefab() == Prefab && Record.GetPosition() == Position && Record.GetString(ZDOVars.s_tag) == Tag;
    }
    public readonly Dictionary<ZDOID, Snapshot> Records;
    public readonly List<Snapshot> Removals = new();
    public readonly Dictionary<ZDOID, ZDOID> KeepForRemoval = new();
    public readonly int Skipped;
    public PortalDuplicatePlan(IEnumerable<ZDO> records)
    {
        Records = records.ToDictionary(z => z.m_uid, z => new Snapshot(z));
        // Unsaved records never enter a group below, so they are never chosen for removal. They
        // are only counted here and reported as skipped-local.
        Skipped = Records.Values.Count(s => !s.Record.Persistent);
        foreach (var g in Records.Values.Where(s => s.Record.Persistent).GroupBy(s => (s.Ship, s.Prefab, s.Frame)))
        {
            // Sorting by UserID, then ID, makes the kept record independent of input order: ids
            // 1:3, 1:1, 1:2 keep 1:1 and remove 1:2 and 1:3.
            var sorted = g.OrderBy(s => s.Id.UserID).ThenBy(s => s.Id.ID).ToList();
            foreach (var s in sorted.Skip(1)) { Removals.Add(s); KeepForRemoval[s.Id] = sorted[0].Id; }
        }
    }
    public string Summary => $"saved={Records.Count - Skipped} duplicates={Removals.Count} skippedLocal={Skipped}";
    /// <summary>
    /// The removal check comes first, then the unsaved check. Any other id, including one not in
    /// the plan, reads as keep.
    /// </summary>
    public string Describe(ZDOID id) => KeepForRemoval.TryGetValue(id, out var keep) ? $"plan=remove keep={keep}" : Records.TryGetValue(id, out var s) && !s.Record.Persistent ? "plan=skipped-local" : "plan=keep";
}
