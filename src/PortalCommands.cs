/*
 * Server-side tools that audit the saved records of ship-mounted portals, write report files, and
 * delete chosen duplicate records in throttled batches while also removing extra loaded copies of
 * the same portal. A console call enters through Run: on the server it goes straight to Execute,
 * and on a client it is sent to the server as a Request RPC, with the reply coming back as
 * Response. An audit is stored in audits and must be followed by a repair from the same owner. The
 * repair checks the world again and starts the RunRepair coroutine, which calls RepairStep until
 * every batch is confirmed gone. TickAutomatic starts the same pipeline on a timer. The static
 * fields running, generation and the cooldown times are shared by every path, and Register (which
 * calls Reset) must run before the RPC handlers exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn;
using UnityEngine;
using ValheimVehicles.Controllers;
namespace ValheimVehicles.Fork;
public static class PortalCommands
{
    /// <summary>
    /// RPC names shared by server and clients; each side must register the same strings.
    /// </summary>
    const string Request = "MivavikRAFT.PortalRequest", Response = "MivavikRAFT.PortalResponse", LocalRepair = "MivavikRAFT.PortalLocalRepair";
    /// <summary>
    /// Largest number of saved records destroyed per RepairStep call; for example 70 removals run
    /// as batches of 32, 32 and 6.
    /// </summary>
    public const int RepairBatchLimit = 32;
    /// <summary>
    /// Added to Time.realtimeSinceStartup to gate audit and repair requests.
    /// </summary>
    public const double RequestCooldownSeconds = 5;
    /// <summary>
    /// Pending audits keyed by report id, matched case-insensitively so a typed id in any case
    /// finds its audit. Expired entries are pruned at the start of each Execute call.
    /// </summary>
    static readonly Dictionary<string, Audit> audits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Captures what a repair must re-check: the records and plan seen at audit time, the ZDOMan
    /// instance (to detect a world change), and the optional ship filter.
    /// </summary>
    sealed class Audit { public long Owner; public DateTime Expires; public Dictionary<ZDOID, ZDO> Records = new(); public PortalDuplicatePlan Plan; public ZDOMan World; public int? Ship; }
    /// <summary>
    /// Removals[0..Next) have been destroyed. Pending holds destroyed records not yet confirmed
    /// gone from ZDOMan, and Removed counts confirmed ones. Generation is compared with the static
    /// counter so that a Reset ends the job's coroutine.
    /// </summary>
    sealed class RepairJob { public string Id = ""; public Audit Audit; public int Next, Removed, Waits, Generation; public List<PortalDuplicatePlan.Snapshot> Removals = new(), Pending = new(); public bool Initialized; public bool Dedupe, Automatic; public string? ReportPath; public DateTime NextProgress = DateTime.UtcNow.AddSeconds(5); }
    /// <summary>
    /// running allows one repair job at a time. scheduledWorld and automaticInterval let
    /// TickAutomatic notice a new world or a changed setting and re-arm. nextAutomatic uses the
    /// caller's clock, while the request gates use realtimeSinceStartup.
    /// </summary>
    static RepairJob? running; static int generation; static ZDOMan? scheduledWorld; static int automaticInterval; static double nextAutomatic, nextAuditRequest, nextRepairRequest;
    /// <summary>
    /// Incrementing generation makes any RunRepair loop still in flight exit on its next check
    /// without reporting.
    /// </summary>
    public static void Reset() { audits.Clear(); running = null; generation++; scheduledWorld = null; automaticInterval = 0; nextAutomatic = 0; nextAuditRequest = nextRepairRequest = 0; }
    /// <summary>
    /// Summary counters for all ship portals, without per-record lines or a duplicate plan.
    /// </summary>
    public static void LogCounters() => Print("Mivavik portal counters " + Describe(SelectRecords(null), false).Summary);
    /// <summary>
    /// Runs only on a fully started server that knows the portal prefab hashes. The interval is
    /// clamped to 0–1440 minutes, and 0 disables runs. After a world or interval change the first
    /// run is armed at min(120 s, interval): 30 minutes gives 120 s, and 1 minute gives 60 s. Runs
    /// are skipped while a job is running or the repair cooldown is active.
    /// </summary>
    public static void TickAutomatic(double now, int intervalMinutes)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || Game.instance == null || ZNetScene.instance == null || ZRoutedRpc.instance == null || Game.instance.PortalPrefabHash.Count == 0) return;
        intervalMinutes = Math.Max(0, Math.Min(1440, intervalMinutes));
        if (!ReferenceEquals(scheduledWorld, ZDOMan.instance) || automaticInterval != intervalMinutes)
        { scheduledWorld = ZDOMan.instance; automaticInterval = intervalMinutes; nextAutomatic = now + Math.Min(120, intervalMinutes * 60); return; }
        if (intervalMinutes == 0 || now < nextAutomatic || running != null || now < nextRepairRequest) return;
        // The next run is scheduled before starting, so a failed start waits a full interval
        // rather than retrying every tick.
        nextAutomatic = now + intervalMinutes * 60d;
        try { StartAutomatic(); } catch (Exception e) { Jotunn.Logger.LogWarning("Automatic portal cleanup could not start; retrying next interval: " + e.Message); }
    }
    /// <summary>
    /// With no saved duplicates, this only normalizes the registry and trims extra loaded instances
    /// here and on every peer. Otherwise it writes a report and starts a dedupe job owned by the
    /// server session.
    /// </summary>
    static void StartAutomatic()
    {
        var records = SelectRecords(null);
        var plan = new PortalDuplicatePlan(records.Values);
        if (plan.Removals.Count == 0)
        {
            // Read before Normalize so the map is refreshed only if normalization or instance
            // trimming changed something.
            int c = PortalRegistry.CorrectedMemberships;
            PortalRegistry.Normalize();
            int n = RepairInstances(null);
            // Target 0 routes to every peer; "*" tells each receiver to trim all ship portals
            // rather than a list of ids.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, LocalRepair, "*");
            if (n > 0 || c != PortalRegistry.CorrectedMemberships) PortalMapRefresh.AfterRepair();
            Jotunn.Logger.LogInfo($"Automatic portal cleanup: saved={records.Count}, duplicates=0, extraLocalInstances={n}, skippedLocal={plan.Skipped}.");
            nextRepairRequest = Time.realtimeSinceStartup + RequestCooldownSeconds;
            return;
        }
        var dir = Path.Combine(BepInEx.Paths.ConfigPath, "PortalAudits"); Directory.CreateDirectory(dir);
        var latest = Path.Combine(dir, "automatic-latest.txt");
        // Keeps one earlier automatic report by copying the latest over the previous one before it
        // is overwritten.
        if (File.Exists(latest)) File.Copy(latest, Path.Combine(dir, "automatic-previous.txt"), true);
        // The collision check always answers false; the AUTO- prefix keeps these ids apart from
        // manual audits.
        var id = "AUTO-" + PortalAuditReport.NewId(_ => false);
        File.WriteAllText(latest, DateTime.UtcNow.ToString("O") + " " + id + " " + plan.Summary + "\n" + string.Join("\n", plan.Removals.Select(s => $"remove={s.Id} ship={s.Ship} prefab={s.Prefab} frame={s.Frame} {plan.Describe(s.Id)}")) + "\n");
        // ReportPath makes AppendRepair write to automatic-latest.txt. Dedupe turns on the
        // survivor check in RepairStep.
        var job = new RepairJob { Id = id, Audit = new Audit { Owner = ZDOMan.GetSessionID(), World = ZDOMan.instance, Records = records, Plan = plan }, Removals = plan.Removals, Automatic = true, ReportPath = latest, Dedupe = true, Generation = generation };
        running = job;
        nextRepairRequest = Time.realtimeSinceStartup + RequestCooldownSeconds;
        // running is set before the coroutine starts. If StartCoroutine throws, running is cleared
        // so later audits and runs are not blocked, and the exception reaches TickAutomatic's
        // handler.
        try { Game.instance.StartCoroutine(RunRepair(job)); }
        catch { running = null; throw; }
        Print($"CLEANUP {id} automatic start: {plan.Removals.Count} saved duplicates; at most {RepairBatchLimit} per batch.");
    }
    /// <summary>
    /// True only when ZNet finds a peer for this id that has a socket.
    /// </summary>
    static bool RemotePlayer(long sender) => ZNet.instance?.GetPeer(sender)?.m_socket != null;
    static void Print(string message) { if (Console.instance != null) Console.instance.Print(message); Jotunn.Logger.LogInfo(message); }
    public static void Register()
    {
        Reset();
        // The command text is split on single spaces. Any exception from Execute is turned into a
        // failure reply instead of escaping the handler.
        ZRoutedRpc.instance.Register<string>(Request, (sender, command) =>
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!RemotePlayer(sender)) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, Response, "Portal tools require a connected player session."); return; }
            try { ZRoutedRpc.instance.InvokeRoutedRPC(sender, Response, Execute(command.Split(' '), sender)); }
            catch (Exception e) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, Response, "Portal operation failed: " + e.Message); }
        });
        // Text is printed only when it comes from the server peer.
        ZRoutedRpc.instance.Register<string>(Response, (sender, text) => { if (sender == ZNet.instance.GetServerPeer()?.m_uid) Print(text); });
        // Ignored unless sent by the server. "*" means every ship portal; otherwise the payload is
        // a comma-separated list of ZDOID strings.
        ZRoutedRpc.instance.Register<string>(LocalRepair, (sender, ids) => { if (sender != ZNet.instance.GetServerPeer()?.m_uid) return; RepairInstances(ids == "*" ? null : new HashSet<string>(ids.Split(','))); PortalRegistry.Normalize(); PortalMapRefresh.AfterRepair(); });
    }
    /// <summary>
    /// On the server the console owner is the local session id. On a client, an audit first prints
    /// local counts; then the arguments are rejoined with spaces and sent to the server.
    /// </summary>
    public static void Run(string[] args)
    {
        if (ZNet.instance == null) return;
        if (ZNet.instance.IsServer()) { try { Print(Execute(args, ZDOMan.GetSessionID())); } catch (Exception e) { Print("Portal operation failed: " + e.Message); } return; }
        // More instances than unique records means some portal is loaded twice here; for example 3
        // instances of 2 records.
        if (args.Length > 0 && args[0] == "audit") { var views = Resources.FindObjectsOfTypeAll<TeleportWorld>().Select(p => p.m_nview).Where(v => v != null && v.IsValid() && PortalRegistry.IsShipPortal(v.GetZDO())).ToList(); Print($"CLIENT ship portal instances={views.Count} uniqueRecords={views.Select(v => v.GetZDO().m_uid).Distinct().Count()}. Requesting server audit..."); }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, Request, string.Join(" ", args));
    }
    /// <summary>
    /// A ship filter keeps records whose parent id equals it, and a missing parent id reads as 0.
    /// The result is keyed by ZDOID.
    /// </summary>
    static Dictionary<ZDOID, ZDO> SelectRecords(int? ship) => ZDOMan.instance.m_objectsByID.Values.Where(z => PortalRegistry.IsShipPortal(z) && (!ship.HasValue || z.GetInt(ValheimVehicles.Shared.Constants.VehicleZdoVars.MBParentId, 0) == ship.Value)).ToDictionary(z => z.m_uid);
    /// <summary>
    /// Cross-checks each record against loaded TeleportWorld views, the sector-keyed portal
    /// registry and the ordinary sector lists. registry counts how many registry lists hold a
    /// record (above 1 means it is listed twice). wrongSector counts entries filed under a sector
    /// other than the record's own.
    /// </summary>
    static PortalAuditReport Describe(Dictionary<ZDOID, ZDO> records, bool includeRecords = true, PortalDuplicatePlan? plan = null)
    {
        var instances = Resources.FindObjectsOfTypeAll<TeleportWorld>().Select(p => p.m_nview).Where(v => v != null && v.IsValid()).ToList();
        var byRecord = instances.GroupBy(v => v.GetZDO()).ToDictionary(g => g.Key, g => g.ToList());
        var registered = ZDOMan.instance.m_portalObjects.Values.SelectMany(l => l).Where(z => z != null).GroupBy(z => z).ToDictionary(g => g.Key, g => g.Count());
        var wrongSector = ZDOMan.instance.m_portalObjects.SelectMany(p => p.Value.Where(z => z != null && z.GetSectorIndex() != p.Key)).GroupBy(z => z).ToDictionary(g => g.Key, g => g.Count());
        var ordinary = ZDOMan.instance.m_objectsBySector.Where(l => l != null).SelectMany(l => l).Where(z => z != null && records.ContainsKey(z.m_uid)).GroupBy(z => z).ToDictionary(g => g.Key, g => g.Count());
        var lines = new List<string>();
        if (includeRecords) foreach (var z in records.Values)
        {
            registered.TryGetValue(z, out var r); ordinary.TryGetValue(z, out var o); wrongSector.TryGetValue(z, out var ws);
            byRecord.TryGetValue(z, out var list);
            var locations = list == null ? "" : string.Join(",", list.Select(v => v.GetInstanceID() + "@" + v.transform.position));
            lines.Add($"id={z.m_uid} ship={z.GetInt(ValheimVehicles.Shared.Constants.VehicleZdoVars.MBParentId, 0)} tag='{z.GetString(ZDOVars.s_tag)}' pos={z.GetPosition()} sector={z.GetSectorIndex()} registry={r} wrongSector={ws} ordinary={o} instances=[{locations}]" + (plan == null ? "" : " " + plan.Describe(z.m_uid)));
        }
        // Counts registry entries that are not portals, or that are not the same object ZDOMan
        // returns for their id.
        var invalidRegistry = ZDOMan.instance.m_portalObjects.Values.Sum(l => l.Count(z => !PortalRegistry.IsPortal(z) || !ReferenceEquals(ZDOMan.instance.GetZDO(z.m_uid), z)));
        // Portal memberships held by active vehicle controllers, summed across all of them.
        var localMembers = VehiclePiecesController.ActiveInstances.Values.Where(c => c != null).Sum(c => c.m_portals.Count);
        // Only instances of the selected records are counted, so a ship-filtered audit ignores
        // other portals.
        int selectedInstances = byRecord.Where(p => records.ContainsKey(p.Key.m_uid)).Sum(p => p.Value.Count);
        return new PortalAuditReport($"portals={records.Count} instances={selectedInstances} registry={records.Values.Sum(z => registered.TryGetValue(z, out var c) ? c : 0)} ordinary={ordinary.Values.Sum()} invalidRegistry={invalidRegistry} tracked={localMembers} preventedCreates={PortalRegistry.PreventedCreations}" + (plan == null ? "" : " " + plan.Summary), lines);
    }
    /// <summary>
    /// While a job runs, every command is refused with its progress, including audits.
    /// </summary>
    static string Execute(string[] args, long owner)
    {
        if (args.Length == 0) return "vehicle portals audit [ship-id] | repair <audit-id> [--dedupe --confirm | --remove ID,ID --confirm]";
        if (running != null) return $"Portal cleanup {running.Id} in progress: {running.Removed}/{running.Removals.Count} saved records removed. Wait for completion before another audit/repair.";
        foreach (var id in audits.Where(p => p.Value.Expires < DateTime.UtcNow).Select(p => p.Key).ToList()) audits.Remove(id);
        if (args[0] == "audit")
        {
            if (Time.realtimeSinceStartup < nextAuditRequest) return Cooldown("audit", nextAuditRequest);
            nextAuditRequest = Time.realtimeSinceStartup + RequestCooldownSeconds;
            // A ship id that is not a number makes int.Parse throw; the callers report that as a
            // failure.
            int? ship = args.Length > 1 ? int.Parse(args[1]) : null;
            var records = SelectRecords(ship);
            var plan = new PortalDuplicatePlan(records.Values);
            var report = Describe(records, plan: plan);
            var directory = Path.Combine(BepInEx.Paths.ConfigPath, "PortalAudits");
            Directory.CreateDirectory(directory);
            // Picks an id that is unused both in memory and as a report file.
            var id = PortalAuditReport.NewId(id => audits.ContainsKey(id) || File.Exists(Path.Combine(directory, id + ".txt")));
            File.WriteAllText(Path.Combine(directory, id + ".txt"), report.FullText);
            // Each owner keeps only its newest audit, so a repair must name the latest id.
            foreach (var old in audits.Where(p => p.Value.Owner == owner).Select(p => p.Key).ToList()) audits.Remove(old);
            audits[id] = new Audit { Owner = owner, Expires = DateTime.UtcNow.AddMinutes(5), Records = records, Plan = plan, World = ZDOMan.instance, Ship = ship };
            return report.Preview(id, plan.Removals.Count);
        }
        // Ownership ties an audit to the session that made it. An audit run from the server
        // console cannot be repaired by a remote player, and a remote player's audit cannot be
        // repaired from the console.
        if (args[0] != "repair" || args.Length < 2 || !audits.TryGetValue(args[1], out var audit) || audit.Owner != owner) throw new InvalidOperationException("A fresh audit belonging to this player connection is required.");
        if (!ReferenceEquals(audit.World, ZDOMan.instance)) throw new InvalidOperationException("World changed; run a new audit.");
        // The cooldown is checked after the validity checks, so a rejected repair does not start a
        // new cooldown.
        if (Time.realtimeSinceStartup < nextRepairRequest) return Cooldown("repair", nextRepairRequest);
        nextRepairRequest = Time.realtimeSinceStartup + RequestCooldownSeconds;
        var currentRecords = SelectRecords(audit.Ship);
        // The set is re-read with the same ship filter, and each snapshot must still exist and
        // match. Any change forces a new audit.
        if (currentRecords.Count != audit.Records.Count) throw new InvalidOperationException("Portal records changed; run a new audit.");
        foreach (var s in audit.Plan.Records.Values) if (!currentRecords.ContainsKey(s.Id) || !s.Matches()) throw new InvalidOperationException("World records changed; run a new audit.");
        int removeArg = Array.IndexOf(args, "--remove");
        bool dedupe = args.Contains("--dedupe");
        if (dedupe && removeArg >= 0) throw new InvalidOperationException("Choose --dedupe or --remove, not both.");
        if (removeArg == args.Length - 1) throw new InvalidOperationException("--remove requires saved record IDs.");
        // The token after --remove is split on commas and de-duplicated; "1:2,1:2" selects one
        // record.
        var selectedIds = removeArg < 0 ? Array.Empty<string>() : args[removeArg + 1].Split(',').Distinct().ToArray();
        // --confirm is needed only when saved records would be deleted. Without --dedupe or
        // --remove, control falls through to the registry-only repair.
        if ((dedupe || selectedIds.Length > 0) && !args.Contains("--confirm")) throw new InvalidOperationException("Saved record deletion requires --confirm.");
        // Ids are matched by their ZDOID string form, which is how they appear in the report.
        var byId = audit.Plan.Records.Values.ToDictionary(s => s.Id.ToString());
        if (selectedIds.Any(id => !byId.ContainsKey(id))) throw new InvalidOperationException("Removal ID was not included in this audit.");
        var removals = dedupe ? audit.Plan.Removals : selectedIds.Select(id => byId[id]).ToList();
        if (removals.Count > 0)
        {
            // Without ReportPath, AppendRepair writes the job log to PortalAudits/<Id>.txt.
            var job = new RepairJob { Id = args[1].ToUpperInvariant(), Audit = audit, Removals = removals, Generation = generation, Dedupe = dedupe };
            AppendRepair(job, $"REPAIR START mode={(dedupe ? "dedupe" : "explicit-ids")} confirmed=true planned={removals.Count} selected={string.Join(",", removals.Select(s => s.Id))}");
            running = job;
            nextRepairRequest = Time.realtimeSinceStartup + RequestCooldownSeconds;
            // The audit is consumed once its job starts, so it cannot be replayed.
            audits.Remove(args[1]);
            try { Game.instance.StartCoroutine(RunRepair(job)); }
            catch { running = null; throw; }
            return $"CLEANUP {job.Id} started: {removals.Count} selected extra saved records, at most {RepairBatchLimit} per batch. Keep connected until COMPLETE. No resources refunded.";
        }
        PortalRegistry.Normalize();
        // Only loaded instances of the audited records are trimmed on the server, while clients
        // are told to trim all ship portals.
        int n = RepairInstances(new HashSet<string>(audit.Records.Keys.Select(id => id.ToString())));
        ZRoutedRpc.instance.InvokeRoutedRPC(0, LocalRepair, "*");
        PortalMapRefresh.AfterRepair();
        audits.Remove(args[1]);
        nextRepairRequest = Time.realtimeSinceStartup + RequestCooldownSeconds;
        return $"Registry repaired; removed {n} extra local instances and 0 explicitly selected saved records. No resources refunded." + (audit.Plan.Removals.Count > 0 ? $" Saved position duplicates remain: {audit.Plan.Removals.Count}. Run a new audit, then its printed --dedupe --confirm command." : "");
    }
    /// <summary>
    /// Remaining wait is rounded up with a floor of 1; 0.2 s left reads as 1 second.
    /// </summary>
    static string Cooldown(string operation, double until) => $"Portal {operation} cooldown: retry in {Math.Max(1, (int)Math.Ceiling(until - Time.realtimeSinceStartup))} seconds. No request was queued.";
    static void AppendRepair(RepairJob job, string message) => File.AppendAllText(job.ReportPath ?? Path.Combine(BepInEx.Paths.ConfigPath, "PortalAudits", job.Id + ".txt"), "\n" + DateTime.UtcNow.ToString("O") + " " + message + "\n");
    /// <summary>
    /// Always printed locally. For a manual job it is also sent to the owner when that owner is a
    /// connected remote player other than this session.
    /// </summary>
    static void Reply(RepairJob job, string message)
    {
        Print(message);
        if (!job.Automatic && job.Audit.Owner != ZDOMan.GetSessionID() && RemotePlayer(job.Audit.Owner)) ZRoutedRpc.instance.InvokeRoutedRPC(job.Audit.Owner, Response, message);
    }
    /// <summary>
    /// Each call either waits for the previous batch to disappear or destroys one new batch, and it
    /// returns true only when all removals are confirmed. Throwing stops the job, which RunRepair
    /// reports as STOPPED.
    /// </summary>
    static bool RepairStep(RepairJob job)
    {
        if (!ReferenceEquals(ZDOMan.instance, job.Audit.World)) throw new InvalidOperationException("World changed.");
        if (job.Automatic && automaticInterval == 0) throw new InvalidOperationException("Automatic cleanup disabled; no more batches will be queued.");
        if (!job.Automatic && job.Audit.Owner != ZDOMan.GetSessionID() && !RemotePlayer(job.Audit.Owner)) throw new InvalidOperationException("Requesting player disconnected.");
        if (!job.Initialized) { PortalRegistry.Normalize(); job.Initialized = true; }
        if (job.Pending.Count > 0)
        {
            if (job.Pending.Any(s => ZDOMan.instance.GetZDO(s.Id) != null))
            {
                // Up to 200 polls at intervals of at least 0.05 s, so at least about 10 seconds,
                // before giving up.
                if (++job.Waits > 200) throw new InvalidOperationException("Timed out waiting for saved-record removal acknowledgement.");
                return false;
            }
            job.Removed += job.Pending.Count; job.Pending.Clear(); job.Waits = 0;
        }
        // Reached only when Pending is empty, so completion means every destroyed record has been
        // confirmed gone.
        if (job.Next == job.Removals.Count) return true;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        int count = Math.Min(RepairBatchLimit, job.Removals.Count - job.Next);
        var batch = job.Removals.GetRange(job.Next, count);
        foreach (var snapshot in batch)
        {
            // The whole batch is checked before anything is destroyed, so a changed record aborts
            // without a partial batch.
            if (!snapshot.Matches()) throw new InvalidOperationException("Selected portal changed; run a new audit for the remaining records.");
            // In dedupe mode the portal kept in place of a removed record must also be unchanged.
            if (job.Dedupe && job.Audit.Plan.KeepForRemoval.TryGetValue(snapshot.Id, out var keep) && !job.Audit.Plan.Records[keep].Matches()) throw new InvalidOperationException("Surviving portal changed; run a new audit.");
        }
        PortalRegistry.DetachRepairBatch(batch.Select(s => s.Record));
        foreach (var snapshot in batch)
        {
            // The server takes ownership of each record before destroying it.
            snapshot.Record.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(snapshot.Record);
            job.Pending.Add(snapshot);
            job.Next++;
        }
        // Progress messages are throttled to one per five seconds.
        if (DateTime.UtcNow >= job.NextProgress) { job.NextProgress = DateTime.UtcNow.AddSeconds(5); Reply(job, $"CLEANUP {job.Id}: removed {job.Removed}/{job.Removals.Count}; batch queued={batch.Count} ({stopwatch.ElapsedMilliseconds}ms)."); }
        return false;
    }
    static IEnumerator RunRepair(RepairJob job)
    {
        // The first step is deferred to a later frame.
        yield return null;
        while (job.Generation == generation)
        {
            // A world change or lost server role ends the job silently and frees running, without
            // a final report.
            if (!ReferenceEquals(ZDOMan.instance, job.Audit.World) || ZNet.instance == null || !ZNet.instance.IsServer()) { if (running == job) running = null; yield break; }
            string? failure = null; bool complete = false;
            try { complete = RepairStep(job); }
            catch (Exception e) { failure = e.Message; }
            if (complete || failure != null)
            {
                // If the final refresh throws, a finished job is reported as STOPPED. The finally
                // block still frees running and restarts the cooldown.
                try { PortalRegistry.Normalize(); RepairInstances(null); PortalMapRefresh.AfterRepair(); ZRoutedRpc.instance.InvokeRoutedRPC(0, LocalRepair, "*"); }
                catch (Exception e) { complete = false; failure = "Final registry refresh failed: " + e.Message; }
                finally { running = null; nextRepairRequest = Time.realtimeSinceStartup + RequestCooldownSeconds; }
                // The remaining count is taken fresh with the job's ship filter.
                var message = complete ? $"CLEANUP {job.Id} COMPLETE: removed {job.Removed} saved records; {SelectRecords(job.Audit.Ship).Count} ship portals remain. No resources refunded. Reopen the portal map." : $"CLEANUP {job.Id} STOPPED: {job.Removed} removals confirmed, {job.Pending.Count} pending. {failure} Run a fresh audit before continuing.";
                try { AppendRepair(job, message); } catch (Exception e) { Jotunn.Logger.LogWarning("Could not append portal repair result: " + e.Message); }
                Reply(job, message);
                yield break;
            }
            yield return new WaitForSeconds(0.05f);
        }
    }
    /// <summary>
    /// Groups loaded ship-portal views by record id and keeps one per group: the one ZNetScene
    /// returns for that record, else the first. The others are taken out of their vehicle
    /// controller, unparented, cut from their ZDO and destroyed. A null allowed set means every
    /// ship portal. Returns how many were destroyed; a group of 3 yields 2.
    /// </summary>
    static int RepairInstances(HashSet<string>? allowed)
    {
        int removed = 0;
        foreach (var group in Resources.FindObjectsOfTypeAll<TeleportWorld>().Select(p => p.m_nview).Where(v => v != null && v.IsValid() && PortalRegistry.IsShipPortal(v.GetZDO()) && (allowed == null || allowed.Contains(v.GetZDO().m_uid.ToString()))).GroupBy(v => v.GetZDO().m_uid).ToList())
        {
            var canonical = ZNetScene.instance.FindInstance(group.First().GetZDO()) ?? group.First();
            foreach (var v in group.Where(v => v != canonical))
            {
                var controller = v.GetComponentInParent<VehiclePiecesController>();
                controller?.RemovePiece(v);
                if (controller != null) controller.m_portals.Remove(v);
                v.transform.SetParent(null, true); v.m_zdo = null; UnityEngine.Object.Destroy(v.gameObject); removed++;
            }
        }
        return removed;
    }
}
