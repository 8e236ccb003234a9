/*
 * Keeps the shared services Config, Logger, Watcher and CommandManager as static GameSystem
 * properties. GameSystem.Initialize rebuilds them through InitializeServices.
 */
namespace Melvezo
{
    public static partial class GameSystem
    {
        public static Config Config { get; private set; } = new Config();
        public static Logger Logger { get; private set; } = new Logger();
        public static Watcher Watcher { get; private set; } = new Watcher();
        public static CommandManager CommandManager { get; private set; } = new CommandManager();

        public static bool IsConfigOn(string key)
        {
            return Config.GetBool(key);
        }

        public static bool IsConfigCase(string key, string value)
        {
            // Uses string equality, which is ordinal and case-sensitive.
            return Config[key] == value;
        }

        // Every Initialize starts the services afresh; the old logger and command binds let go first.
        static partial void InitializeServices()
        {
            // Only Logger and CommandManager get a cleanup call before being replaced; Config and
            // Watcher are simply swapped.
            Logger.Cleanup();
            CommandManager.Cleanup();

            Config = new Config();
            Logger = new Logger();
            Watcher = new Watcher();
            CommandManager = new CommandManager();
        }
    }
}
