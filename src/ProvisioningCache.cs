/*
 * Plugin entry point and the component on a placed cache. Awake applies patches, binds the scale
 * setting, creates the network, session and window objects and registers the command, then waits
 * for vanilla prefabs before building an account prefab and the cache piece from the personal
 * chest. Each frame drives the network, ticks the session once per unscaled second, then updates
 * the window and remote controls. CacheInteractable shows the owner on hover, records the placer's
 * name and, on use, binds the session to the cache's ZDO before opening the window.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ProvisioningCache.Core;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;

namespace ProvisioningCache
{
    /// <summary>
    /// Jotunn refuses connections unless every peer runs this mod at a matching version, down to
    /// the patch number.
    /// </summary>
    [BepInPlugin(Guid, "Provisioning Cache", "0.4.1")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id, so UnpatchSelf removes only these patches.
        /// </summary>
        public const string Guid = "lormelor.provisioningcache";
        public const string PrefabName = "pc_provisioning_cache";
        internal const string AccountPrefabName = "pc_cache_account";

        internal static Plugin Instance;
        internal MultiplayerCache Network;
        internal CacheSession Session;
        internal CacheWindow Window;
        ConfigEntry<float> modelScale;
        Harmony patches;
        float nextTick;
        internal float ModelScale { get { return modelScale.Value; } }

        void Awake()
        {
            Instance = this;
            patches = new Harmony(Guid);
            patches.PatchAll(typeof(CachePlacement));
            patches.PatchAll(typeof(CachePlacementScale));
            patches.PatchAll(typeof(CacheRemoteControls));
            CacheRemoteControls.Register(ZInput.instance, true);
            // Limited to 0.5 to 3 and marked admin-only, and the value is read when the cache
            // prefab is built.
            modelScale = Config.Bind("Appearance", "CacheScale", 1.5f,
                new ConfigDescription(
                    "Cache size multiplier. 1 = the custom crate fitted to the original chest footprint; 1.5 = 50% larger. The server controls this setting in multiplayer.",
                    new AcceptableValueRange<float>(0.5f, 3f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Network = new MultiplayerCache();
            Session = new CacheSession();
            Window = new CacheWindow();
            CacheCommand.Register();
            // RegisterCache unsubscribes itself only after a successful build, so a missing chest
            // prefab leaves it subscribed for a later raise of the event.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterCache;
            Logger.LogInfo("Provisioning Cache 0.4.1 loaded. Multiplayer beta.");
        }

        void RegisterCache()
        {
            // Created only once. Its collider and mesh components are removed, leaving a
            // persistent, solid-type net object with no visuals.
            if (!PrefabManager.Instance.GetPrefab(AccountPrefabName))
            {
                GameObject account = PrefabManager.Instance.CreateEmptyPrefab(AccountPrefabName, true);
                Object.DestroyImmediate(account.GetComponent<Collider>());
                Object.DestroyImmediate(account.GetComponent<MeshRenderer>());
                Object.DestroyImmediate(account.GetComponent<MeshFilter>());
                ZNetView accountView = account.GetComponent<ZNetView>();
                accountView.m_persistent = true;
                accountView.m_type = ZDO.ObjectType.Solid;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(account, false));
            }
            GameObject original = PrefabManager.Instance.GetPrefab("piece_chest_private");
            if (!original) { Logger.LogError("Personal Chest prefab is unavailable; cache registration deferred."); return; }
            GameObject cache = PrefabManager.Instance.CreateClonedPrefab(PrefabName, original);
            CacheModel.Apply(cache);
            // The unscaled size is stored on the scale component, and the prefab gets that size
            // times the configured scale, 1.5 by default.
            Vector3 baseScale = cache.transform.localScale;
            CacheModelScale scaleController = cache.AddComponent<CacheModelScale>();
            scaleController.BaseScale = baseScale;
            cache.transform.localScale = scaleController.BaseScale * ModelScale;
            cache.GetComponent<ZNetView>().m_syncInitialScale = false;
            // Removing every Container leaves the cloned chest with no inventory.
            foreach (Container container in cache.GetComponentsInChildren<Container>(true))
                Object.DestroyImmediate(container);
            cache.layer = LayerMask.NameToLayer("piece");
            Piece piece = cache.GetComponent<Piece>();
            piece.m_name = "Provisioning Cache"; piece.m_description = "A provisioner's chest that gathers resources over time. One cache per player.";
            piece.m_noClipping = true; piece.m_canBeRemoved = true;
            // Roof and support wear are turned off, and the piece does not support other pieces.
            WearNTear wear = cache.GetComponent<WearNTear>(); wear.m_health = 400f; wear.m_noRoofWear = true; wear.m_noSupportWear = true; wear.m_supports = false; wear.m_autoCreateFragments = false;
            cache.AddComponent<CacheInteractable>();
            PieceConfig config = new PieceConfig { Name = piece.m_name, Description = piece.m_description, PieceTable = "Hammer", Category = "Crafting", CraftingStation = "piece_workbench" };
            // The third argument marks the materials as recoverable on removal.
            config.AddRequirement("Wood", 20, true); config.AddRequirement("Stone", 10, true);
            // The render needs a child named ProvisionCacheModel, because Find returns null
            // without it and the .gameObject access then throws.
            Sprite icon = RenderManager.Instance.Render(
                new RenderManager.RenderRequest(cache.transform.Find("ProvisionCacheModel").gameObject) {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128, Height = 128, UseCache = true, TargetPlugin = Info.Metadata });
            // The fallback is the icon cloned from the personal chest, which the build config then
            // reuses.
            if (icon) piece.m_icon = icon; else Logger.LogWarning("Could not render the custom cache icon; keeping the fallback icon.");
            config.Icon = piece.m_icon;
            if (!PieceManager.Instance.AddPiece(new CustomPiece(cache, false, config))) Logger.LogError("Could not register Provisioning Cache build piece.");
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterCache;
        }

        void Update()
        {
            Network.Update();
            // Unscaled time keeps the one-second tick running while the game's time scale changes.
            if (Time.unscaledTime >= nextTick)
            {
                nextTick = Time.unscaledTime + 1f;
                Session.Tick();
            }
            Window.Update();
            CacheRemoteControls.Update();
        }

        /// <summary>
        /// Null-conditional calls skip objects that were never created.
        /// </summary>
        void OnDestroy() { PrefabManager.OnVanillaPrefabsAvailable -= RegisterCache; Window?.Close(); patches?.UnpatchSelf(); Instance = null; }
        internal void ReportError(string message) { Logger.LogError(message); }
        internal void ReportModel(string message) { Logger.LogInfo(message); }
    }

    public sealed class CacheInteractable : MonoBehaviour, Hoverable, Interactable, IPlaced
    {
        public string GetHoverName() { return "Provisioning Cache"; }
        public float GetHoverOffset() { return 0f; }
        /// <summary>
        /// The owner name is read from the cache's ZDO, and null is passed when there is no net
        /// view.
        /// </summary>
        public string GetHoverText()
        {
            ZNetView view = GetComponent<ZNetView>();
            string action = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Manage cache");
            return "Provisioning Cache\nOwner: " + CacheOwner.Name(view ? view.GetZDO() : null) + "\n" + action;
        }

        public void OnPlaced()
        {
            Player player = Player.m_localPlayer;
            ZNetView view = GetComponent<ZNetView>();
            // Only the player whose id matches the ZDO's creator value stamps their name as owner.
            if (player && view && view.IsValid() &&
                view.GetZDO().GetLong("creator", 0L) == player.GetPlayerID())
                view.GetZDO().Set(CacheOwner.NameKey, player.GetPlayerName());
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold interactions and any user other than the local player are ignored.
            if (hold || user != Player.m_localPlayer) return false;
            if (!CacheSession.Supported) { user.Message(MessageHud.MessageType.Center, "Cache networking is not ready."); return false; }
            // The ward check comes before binding, so a denied player never binds the session.
            if (!PrivateArea.CheckAccess(transform.position, 0, true)) return false;
            ZNetView view = GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return false;
            string error;
            Plugin mod = Plugin.Instance;
            // A failed bind shows its error and leaves the window closed.
            if (!mod.Session.Bind(view.GetZDO(), out error)) { user.Message(MessageHud.MessageType.Center, error); return false; }
            mod.Window.Open(this); return true;
        }
    }
}
