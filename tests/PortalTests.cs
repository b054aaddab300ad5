/*
 * Runs the portal tools in-process against a fixed six-record world and checks console output,
 * report files, the registry and the remaining records. Start writes the cleanup interval into a
 * fresh temporary config folder, loads the world as a server and steps one frame, with standard
 * output captured in a buffer that Take empties. Until keeps stepping frames for work spread over
 * several frames. The last test instead starts the example host twice, as a server and a client
 * joined over loopback TCP. Tests run one at a time because they share static instances and
 * redirected output.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimVehicles.Controllers;
using ValheimVehicles.Fork;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
public class PortalTests
{
    // 1:1..1:3 one saved position (1:2, 1:3 duplicates), 1:4 with an extra instance, 1:5 registered twice, 1:6 local only at 1:5's position.
    const string World = "portal_wood 101 10 0 5 home\nportal_wood 101 10 0 5 home\nportal_wood 101 10 0 5 home\nportal_wood 101 -4 0 2 mine instances=2\nportal_stone 202 300 0 40 camp registry=2\nportal_stone 202 300 0 40 camp saved=0";
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder and sees
    /// no report files from another.
    /// </summary>
    readonly string config = Directory.CreateTempSubdirectory().FullName;
    readonly StringWriter log = new();
    string Start(int minutes = 0)
    {
        BepInEx.Paths.ConfigPath = config; System.Console.SetOut(log);
        File.WriteAllText(Path.Combine(config, "mivavik.portaltools.cfg"), $"[Portals]\nAutomaticCleanupMinutes = {minutes}\n");
        // The single Step runs the plug-in's first Update, which registers its RPCs and, on a
        // server, logs the counters that Start returns.
        Host.Load(World.Split('\n'), true); MonoBehaviour.Step(); return Take();
    }
    string Take() { var s = log.ToString(); log.GetStringBuilder().Clear(); return s; }
    string Cmd(string line) { global::Console.instance!.TryRunCommand(line); return Take(); }
    string Audit(string ship = "") => Regex.Match(Cmd("vehicle portals audit " + ship), @"AUDIT (\w+)").Groups[1].Value;
    /// <summary>
    /// After ten seconds this gives up and returns what was gathered, so the caller's assertion
    /// fails showing that output.
    /// </summary>
    string Until(string text) { var s = ""; for (var w = Stopwatch.StartNew(); !s.Contains(text) && w.ElapsedMilliseconds < 10000; Thread.Sleep(10)) { MonoBehaviour.Step(); s += Take(); } return s; }
    /// <summary>
    /// World records carry ids 1:1 to 1:6 in line order.
    /// </summary>
    static ZDO? Get(uint id) => ZDOMan.instance!.GetZDO(new(1, id));
    [Fact] public void UsageAndCounters()
    {
        // There are 7 instances because 1:4 has two, and 7 registry entries because 1:5 is
        // registered twice.
        Assert.Contains("Mivavik portal counters portals=6 instances=7 registry=7", Start());
        Assert.Contains("vehicle portals audit [ship-id] | repair", Cmd("vehicle portals"));
    }
    [Fact] public void AuditWritesReportAndPreview()
    {
        Start(); var text = Cmd("vehicle portals audit");
        var id = Regex.Match(text, @"AUDIT (\w+)").Groups[1].Value;
        Assert.Contains($"Next: vehicle portals repair {id} --dedupe --confirm", text);
        var report = File.ReadAllText(Path.Combine(config, "PortalAudits", id + ".txt"));
        Assert.Contains("id=1:3 ship=101", report); Assert.Contains("plan=remove keep=1:1", report); Assert.Contains("id=1:6 ship=202 tag='camp'", report);
        PortalCommands.Reset();
        // Ship 202 holds only 1:5 and 1:6, hence the count of 2.
        Assert.Contains("portals=2 ", Cmd("vehicle portals audit 202"));
    }
    [Fact] public void RegistryRepairRemovesExtraInstanceAndEntry()
    {
        // The map is opened large to check that a repair switches it back to small.
        Start(); var map = new GameObject("map").AddComponent<Minimap>(); map.SetMapMode(Minimap.MapMode.Large);
        // A repair without flags drops the second instance of 1:4, leaving one object per record,
        // and leaves 1:5 registered once.
        Assert.Contains("removed 1 extra local instances", Cmd($"vehicle portals repair {Audit()}"));
        Assert.Equal(6, Resources.FindObjectsOfTypeAll<TeleportWorld>().Length);
        Assert.Equal(6, ZDOMan.instance!.m_portalObjects.Values.Sum(l => l.Count));
        Assert.Equal(Minimap.MapMode.Small, map.m_mode);
    }
    [Fact] public void DedupeRunsToComplete()
    {
        Start(); var id = Audit();
        // The 2 selected records are 1:2 and 1:3, the duplicates of 1:1.
        Assert.Contains("started: 2 selected", Cmd($"vehicle portals repair {id} --dedupe --confirm"));
        Assert.Contains("in progress", Cmd("vehicle portals audit"));
        MonoBehaviour.Step(); Assert.Equal(4, ZDOMan.instance!.m_portalObjects.Values.Sum(l => l.Count)); // first batch detached
        // The 4 remaining records are 1:1, 1:4, 1:5 and 1:6, all built on ships.
        Assert.Contains("COMPLETE: removed 2 saved records; 4 ship portals remain", Until("COMPLETE"));
        Assert.True(Get(1) != null && Get(2) == null && Get(3) == null);
        Assert.Contains("COMPLETE", File.ReadAllText(Path.Combine(config, "PortalAudits", id + ".txt")));
    }
    [Fact] public void RemoveDeletesNamedRecords()
    {
        // --remove takes the named ids even if they are not duplicates, such as 1:4, and spares
        // unnamed duplicates such as 1:2.
        Start(); Cmd($"vehicle portals repair {Audit()} --remove 1:3,1:4 --confirm");
        Assert.Contains("removed 2 saved records", Until("COMPLETE"));
        Assert.True(Get(2) != null && Get(3) == null && Get(4) == null);
    }
    [Fact] public void AutomaticCleanup()
    {
        Start(1); var dir = Path.Combine(config, "PortalAudits"); Directory.CreateDirectory(dir);
        // This planted report lets the test check that an automatic run moves the old report to
        // automatic-previous.
        File.WriteAllText(Path.Combine(dir, "automatic-latest.txt"), "old");
        // A clock value of 1e6 seconds makes the one-minute interval surely due. The later call
        // with 2e6 runs again and finds nothing left to remove.
        PortalCommands.TickAutomatic(1e6, 1);
        Assert.Contains("automatic start: 2 saved duplicates", Take());
        Assert.Contains("COMPLETE: removed 2", Until("COMPLETE"));
        Assert.Contains("remove=1:3 ship=101", File.ReadAllText(Path.Combine(dir, "automatic-latest.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "automatic-previous.txt")));
        PortalCommands.TickAutomatic(2e6, 1);
        Assert.Contains("duplicates=0, extraLocalInstances=0", Take());
    }
    [Fact] public void PlanKeepsLowestIdAndSkipsLocalRecords()
    {
        Start(); var records = ZDOMan.instance!.m_objectsByID.Values.ToList();
        // The plan is built from both orders to show that the kept record does not depend on input
        // order.
        foreach (var plan in new[] { new PortalDuplicatePlan(records), new PortalDuplicatePlan(records.AsEnumerable().Reverse()) })
        {
            Assert.Equal(new[] { "1:2", "1:3" }, plan.Removals.Select(s => s.Id.ToString()).OrderBy(s => s));
            Assert.All(plan.KeepForRemoval.Values, k => Assert.Equal("1:1", k.ToString()));
            Assert.Equal(1, plan.Skipped); Assert.Equal("plan=skipped-local", plan.Describe(new(1, 6)));
        }
    }
    [Fact] public void NormalizeFixesRegistryAndMemberships()
    {
        Start(); var man = ZDOMan.instance!; var ship = VehiclePiecesController.ActiveInstances.Values.First(c => c.m_portals.Count == 5);
        // Sector 0 gets a record that is absent from m_objectsByID, plus a second entry for 1:1,
        // whose own entry sits in sector 5050.
        man.m_portalObjects[0] = new() { new ZDO(new(9, 9), "portal".GetStableHashCode(), default), Get(1)! };
        // Dropping the first view and repeating another leaves one view missing and one repeated,
        // which gives the 2 corrections checked below.
        ship.m_portals.RemoveAt(0); ship.m_portals.Add(ship.m_portals[0]);
        int prevented = PortalRegistry.PreventedCreations, corrected = PortalRegistry.CorrectedMemberships;
        PortalRegistry.Normalize();
        // Each record must appear exactly once in its own sector's list.
        Assert.All(man.m_objectsByID.Values, z => Assert.Single(man.m_portalObjects[z.GetSectorIndex()], z));
        Assert.Equal(6, man.m_portalObjects.Values.Sum(l => l.Count));
        Assert.Equal(3, PortalRegistry.PreventedCreations - prevented); // stale entry, 1:5 and 1:1 registered twice
        Assert.Equal(2, PortalRegistry.CorrectedMemberships - corrected); Assert.Equal(5, ship.m_portals.Distinct().Count());
    }
    [Theory]
    [InlineData("--dedupe --remove 1:2 --confirm", "Choose --dedupe or --remove")]
    [InlineData("--dedupe", "requires --confirm")]
    [InlineData("--remove 7:7 --confirm", "Removal ID was not included")]
    [InlineData("TAG", "World records changed")]
    public void RepairRefusals(string flags, string error)
    {
        Start(); var id = Audit();
        // Changing 1:4's tag after the audit makes its snapshot stop matching. This case then
        // repairs with no flags.
        if (flags == "TAG") { Get(4)!.Set(ZDOVars.s_tag, "moved"); flags = ""; }
        Assert.Contains(error, Cmd($"vehicle portals repair {id} {flags}"));
        // After a refused repair, both repair and audit answer with a cooldown. After Reset, the
        // old audit is refused and a fresh one is asked for.
        Assert.Contains("cooldown", Cmd($"vehicle portals repair {id}"));
        Assert.Contains("cooldown", Cmd("vehicle portals audit"));
        PortalCommands.Reset(); Assert.Contains("fresh audit", Cmd($"vehicle portals repair {id}"));
        // A routed audit request sent to everybody, this server included, must not add a second
        // report to the one from the first audit.
        ZRoutedRpc.instance!.InvokeRoutedRPC(0, "MivavikRAFT.PortalRequest", "audit");
        Assert.Single(Directory.GetFiles(Path.Combine(config, "PortalAudits")));
    }
    [Fact] public void ClientCommandReachesServer()
    {
        // Binding port 0 and releasing it finds a free port for the server.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var world = Path.Combine(config, "world.txt"); File.WriteAllText(world, World);
        // Reading each process's first line waits until it prints that it is ready or connected.
        var server = Example($"--port {port}"); server.StandardOutput.ReadLine();
        var client = Example($"--connect 127.0.0.1:{port}"); client.StandardOutput.ReadLine();
        try
        {
            client.StandardInput.WriteLine("vehicle portals audit");
            // The client counts 7 instances and 6 unique records in its own loaded copy of the
            // world.
            Assert.StartsWith("CLIENT ship portal instances=7 uniqueRecords=6", Read(client, "CLIENT"));
            var clientAudit = Read(client, "AUDIT ").Split(' ', ':')[1];
            server.StandardInput.WriteLine($"vehicle portals repair {clientAudit}");
            // The server may not repair an audit that the client made.
            Read(server, "Portal operation failed: A fresh audit belonging to this player");
            client.StandardInput.WriteLine($"vehicle portals repair {clientAudit} --dedupe --confirm");
            Read(client, $"CLEANUP {clientAudit} COMPLETE");
            client.StandardInput.WriteLine("vehicle portals audit");
            Assert.StartsWith("CLIENT ship portal instances=6 ", Read(client, "CLIENT"));
        }
        finally { client.Kill(); server.Kill(); }
        // Both processes run the built example assembly on the same world file and config folder.
        Process Example(string mode) => Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\" \"{world}\" {mode} --config \"{config}\"") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        // Each read waits up to 20 seconds for a line. If output ends first, it throws with the
        // prefix it was waiting for.
        static string Read(Process p, string start) { for (string? line; (line = p.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).Result) != null;) if (line.StartsWith(start)) return line; throw new EndOfStreamException(start); }
    }
}
