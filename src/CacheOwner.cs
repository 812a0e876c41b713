/*
 * Finds a display name for a cache owner's player ID from the local player or online peers and
 * stores it on both account and piece. It reads the name back with markup characters replaced and
 * its length capped.
 */
namespace ProvisioningCache;

internal static class CacheOwner
{
    internal const string NameKey = "pc.account.ownerName";

    internal static string OnlineName(long owner)
    {
        if (owner == 0) return "";
        var player = Player.m_localPlayer;
        if (player && player.GetPlayerID() == owner) return player.GetPlayerName();
        if (!ZNet.instance || ZDOMan.instance is null) return "";
        // Matches each peer's character ZDO by its stored player ID; an offline or unknown owner
        // gives an empty name.
        foreach (var peer in ZNet.instance.GetPlayerList())
            if (ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) == owner)
                return peer.m_name;
        return "";
    }

    internal static void Remember(ZDO account, ZDO piece)
    {
        var current = OnlineName(account.GetLong(CacheAccounts.OwnerKey));
        // Priority: online name, then the piece's stored name, then the account's; with none,
        // nothing is written.
        var name = string.IsNullOrWhiteSpace(current)
            ? piece.GetString(NameKey, "") : current;
        if (string.IsNullOrWhiteSpace(name)) name = account.GetString(NameKey, "");
        if (string.IsNullOrWhiteSpace(name)) return;

        account.Set(NameKey, name);
        piece.Set(NameKey, name);
    }

    internal static string Name(ZDO? piece)
    {
        if (piece is null) return "Unknown owner";
        var name = piece.GetString(NameKey, "");
        if (string.IsNullOrWhiteSpace(name))
            name = OnlineName(piece.GetLong(CacheAccounts.OwnerKey, piece.GetLong("creator")));
        if (string.IsNullOrWhiteSpace(name)) return "Unknown owner";
        // Angle brackets become look-alike characters so names cannot form rich-text tags.
        name = name.Replace('<', '‹').Replace('>', '›')
            .Replace('\r', ' ').Replace('\n', ' ').Trim();
        // A name over 64 characters becomes its first 61 plus an ellipsis, 62 in all.
        return name.Length <= 64 ? name : name[..61] + "…";
    }
}
