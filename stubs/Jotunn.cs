// Small working replacement for Jotunn: the logger (to standard output), console commands and their manager,
// whose commands the game console runs.
using System.Collections.Generic;
namespace Jotunn
{
    public static class Logger
    {
        public static void LogInfo(object message) => System.Console.WriteLine($"[Info   : Jotunn] {message}");
        public static void LogWarning(object message) => System.Console.WriteLine($"[Warning: Jotunn] {message}");
    }
}
namespace Jotunn.Entities
{
    public abstract class ConsoleCommand { public abstract string Name { get; } public abstract string Help { get; } public abstract void Run(string[] args); }
}
namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new();
        internal readonly Dictionary<string, Entities.ConsoleCommand> commands = new();
        public void AddConsoleCommand(Entities.ConsoleCommand command) => commands[command.Name] = command;
    }
}
