/*
 * Harmony patches on Player: one refuses to place a second cache for a local player who already
 * has one, and one refreshes the placement ghost's scale before the game updates it.
 */
namespace ProvisioningCache;

using HarmonyLib;

[HarmonyPatch(typeof(Player), "TryPlacePiece")]
internal static class CachePlacement
{
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        // Returning true lets the original run for other players, other pieces, or a first cache.
        if (__instance != Player.m_localPlayer || !piece || !piece.GetComponent<CacheInteractable>()
            || !MultiplayerCache.HasPlacedCache(__instance.GetPlayerID())) return true;
        __instance.Message(MessageHud.MessageType.Center, MultiplayerCache.DuplicateMessage);
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class CachePlacementScale
{
    internal static void Prefix(UnityEngine.GameObject ___m_placementGhost)
    {
        if (!___m_placementGhost) return;
        var scale = ___m_placementGhost.GetComponent<CacheModelScale>();
        if (scale) scale.ApplyScale();
    }
}
