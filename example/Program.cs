// The example host: dotnet run --project example -- WORLD [--port N | --connect 127.0.0.1:N] [--config DIR]
// Runs frames (network messages, Update, coroutines) and hands each line typed on standard input to the game console; "quit" ends it.
using System.Collections.Concurrent;
using UnityEngine;
string? Opt(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var connect = Opt("--connect");
BepInEx.Paths.ConfigPath = Path.GetFullPath(Opt("--config") ?? "config");
Host.Load(File.ReadAllLines(args[0]), connect == null);
if (connect == null) ZNet.instance!.Listen(int.Parse(Opt("--port") ?? "2456"));
else ZNet.instance!.Connect(connect.Split(':')[0], int.Parse(connect.Split(':')[1]));
System.Console.WriteLine(connect == null ? "Server ready." : "Connected.");
var input = new ConcurrentQueue<string>();
new Thread(() => { for (string? l; (l = System.Console.ReadLine()) != null;) input.Enqueue(l); }) { IsBackground = true }.Start();
while (true)
{
    ZNet.instance.Poll(); MonoBehaviour.Step();
    while (input.TryDequeue(out var line)) { if (line.Trim() == "quit") return; Console.instance!.TryRunCommand(line); }
    Thread.Sleep(20);
}
