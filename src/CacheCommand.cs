/*
 * Registers three console commands that only check arguments, hand the request to the plugin's
 * network layer and print any non-empty reply. The player command takes no arguments, the admin
 * command takes a target, and the debug command takes one of four actions.
 */
namespace ProvisioningCache;

internal sealed class CacheCommand(bool admin) : Jotunn.Entities.ConsoleCommand
{
    public override string Name => admin ? "cache_admin" : "cache";
    public override string Help => admin
        ? "Open another player's cache: cache_admin <player name or character ID>. No arguments lists cache owners. Server admins only."
        : "Open your own placed Provisioning Cache from anywhere.";
    public override void Run(string[] args) => Run(args, Console.instance);
    public override void Run(string[] args, Terminal context)
    {
        // The player command opens only the caller's own cache, so any argument is a usage error.
        if (!admin && args.Length != 0) { context?.AddString("Usage: cache"); return; }
        // All arguments are joined with spaces, so a multi-word player name arrives as one target.
        var message = Plugin.Instance.Network.OpenRemote(admin, string.Join(" ", args), context);
        if (message.Length > 0) context?.AddString(message);
    }

    internal static void Register()
    {
        Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new CacheCommand(false));
        Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new CacheCommand(true));
        Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new CacheDebugCommand());
    }
}

internal sealed class CacheDebugCommand : Jotunn.Entities.ConsoleCommand
{
    internal const string Usage = "Admin cache testing: cache_debug reset|max|fill [player name or character ID]; cache_debug free toggles free purchases for you. Targets default to your own cache. Reset deletes progress and stock.";
    public override string Name => "cache_debug";
    public override string Help => Usage;

    public override void Run(string[] args) => Run(args, Console.instance);
    public override void Run(string[] args, Terminal context)
    {
        if (args.Length == 0 || args[0] == "help") { context?.AddString(Usage); return; }
        var action = args[0].ToLowerInvariant();
        // For cache_debug FILL a b, the action becomes fill and the target becomes a b.
        var target = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : "";
        // free acts on the caller's own setting, so it rejects a target.
        if ((action != "reset" && action != "free" && action != "max" && action != "fill") || (action == "free" && target.Length > 0))
        { context?.AddString(Usage); return; }
        var message = Plugin.Instance.Network.SendDebug(action, target, context);
        if (message.Length > 0) context?.AddString(message);
    }
}
