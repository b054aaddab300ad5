using System;
using System.Collections.Generic;
using System.Linq;
namespace ValheimVehicles.Fork;
public sealed class PortalAuditReport(string summary, List<string> lines)
{
    static readonly Random random = new();
    public string Summary => summary;
    public string FullText => summary + "\n" + string.Join("\n", lines) + "\n";
    public string Preview(string id, int duplicates) => $"AUDIT {id}: {summary}\nReport: PortalAudits/{id}.txt\nNext: vehicle portals repair {id}" + (duplicates > 0 ? " --dedupe --confirm" : "");
    public static string NewId(Func<string, bool> taken)
    {
        string id;
        do id = new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[random.Next(32)]).ToArray()); while (taken(id));
        return id;
    }
}
// After a repair the open large map is closed, so that it is drawn again from the repaired registry; a dedicated server has no map.
public static class PortalMapRefresh
{
    public static void AfterRepair() { if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) Minimap.instance.SetMapMode(Minimap.MapMode.Small); }
}
