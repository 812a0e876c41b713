/*
 * Coordinates a player-built provisioning cache between clients and the server over routed RPCs.
 * Update runs every frame. It registers the RPC handlers and resets all state when the world
 * object changes. On the server it scans cache pieces and account records over several frames and
 * reconciles them to one cache per owner; on clients it resends the pending command and pays out
 * stored refunds. Each client action is encoded as a Command, escrowed as base64 in the player's
 * custom data and resent every three seconds until a reply with the same nonce arrives, while the
 * server deduplicates by per-player receipts before changing the account. Separate request and
 * reply pairs serve access status, admin debug commands and remote opening of a cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn;
using ProvisioningCache.Core;
using UnityEngine;

namespace ProvisioningCache
{
    /// <summary>
    /// One instance holds both the server role (scanning, reconciling, answering requests) and the
    /// client role (escrow, snapshot, refunds); each handler decides which side it is on through
    /// ZNet.instance.IsServer() and its sender checks.
    /// </summary>
    internal sealed class MultiplayerCache
    {
        /// <summary>
        /// Access status query, sent by clients at most every five seconds; its reply reports
        /// remote unlock and free upgrade mode for the asking player.
        /// </summary>
        private const string AccessRequestRpc = "PC_AccessQuery";
        private const string AccessReplyRpc = "PC_AccessStatus";
        /// <summary>
        /// A client action as it travels over the wire. Encode and Read must handle the same fields
        /// in the same order: world, cache, nonce, action, argument, the four quoted ranks, then
        /// counts.
        /// </summary>
        private sealed class Command
        {
            /// <summary>
            /// World guards against replay in another world; Nonce orders a player's requests and
            /// keys the server's receipts and collection ledger.
            /// </summary>
            internal long World, Nonce;
            internal ZDOID Cache;
            internal string Action, Argument;
            internal CacheAccess Access = CacheAccess.Nearby;
            /// <summary>
            /// Ranks the client saw when sending, so the server can refuse a purchase whose quote
            /// no longer matches the stored state.
            /// </summary>
            internal int Tier, Speed, Storage, Allocation;
            internal ZPackage Encode()
            {
                ZPackage p = new ZPackage();
                // Access is not a wire field of its own; it rides as a prefix on the action. For
                // example OwnerRemote with action "collect" is sent as "remote_collect", and Read
                // strips the seven characters back off.
                var prefix = Access == CacheAccess.AdminRemote ? "admin_" : Access == CacheAccess.OwnerRemote ? "remote_" : "";
                p.Write(World); p.Write(Cache); p.Write(Nonce); p.Write(prefix + Action); p.Write(Argument);
                p.Write(Tier); p.Write(Speed); p.Write(Storage); p.Write(Allocation); WriteCounts(p, Counts);
                return p;
            }
            internal static Command Read(ZPackage p)
            {
                Command c = new Command
                {
                    World = p.ReadLong(), Cache = p.ReadZDOID(), Nonce = p.ReadLong(),
                    Action = p.ReadString(), Argument = p.ReadString(),
                    Tier = p.ReadInt(), Speed = p.ReadInt(), Storage = p.ReadInt(), Allocation = p.ReadInt(),
                    Counts = ReadCounts(p)
                };
                // The limits are checked before the prefix is stripped, so the 32-character action
                // limit includes "admin_" or "remote_". A throw here reaches the caller's catch,
                // which on the server drops the request without any reply.
                if (c.Nonce <= 0 || c.Argument.Length > 32768 ||
                    c.Action.Length > 32) throw new InvalidDataException("Invalid cache request.");
                // With no prefix, Access keeps its field initializer value of Nearby.
                if (c.Action.StartsWith("admin_", StringComparison.Ordinal))
                {
                    c.Access = CacheAccess.AdminRemote;
                    c.Action = c.Action.Substring(6);
                }
                else if (c.Action.StartsWith("remote_", StringComparison.Ordinal))
                {
                    c.Access = CacheAccess.OwnerRemote;
                    c.Action = c.Action.Substring(7);
                }
                return c;
            }
            /// <summary>
            /// Item id to amount, used for collect requests, collection acknowledgements and
            /// allocation; ReadCounts bounds its size and values.
            /// </summary>
            internal Dictionary<string, int> Counts = new Dictionary<string, int>();
        }
        /// <summary>
        /// Server-side outcome of one debug command, cached per admin so that a resent nonce gets
        /// the same answer.
        /// </summary>
        private sealed class DebugResult
        {
            internal long Request, Owner, Revision;
            internal string Message;
            /// <summary>
            /// Starts empty rather than null because RespondDebug writes it as a string in every
            /// reply.
            /// </summary>
            internal string Data = "";
        }

        /// <summary>
        /// ZDO field holding the encoded CacheState, read from both cache pieces and account
        /// records.
        /// </summary>
        internal const string StateKey = "pc.mp.state";
        private const string RequestRpc = "PC_Request_v2";
        private const string ReplyRpc = "PC_Reply_v2";
        private const string PlacementRpc = "PC_PlacementRejected";
        /// <summary>
        /// Shown to an owner whose second cache was removed; Select also uses it when a flagged
        /// duplicate is opened.
        /// </summary>
        internal const string DuplicateMessage =
            "You already have a Provisioning Cache. Remove it before building another.";
        /// <summary>
        /// The routed-RPC instance the handlers were registered on; a different instance means they
        /// must be registered again.
        /// </summary>
        private ZRoutedRpc registered;
        /// <summary>
        /// The ZDO manager this state belongs to; when it changes, Update clears every list,
        /// snapshot and escrow pointer.
        /// </summary>
        private ZDOMan world;
        private CacheAccounts accounts;
        /// <summary>
        /// Player id that the cached access fields belong to; compared with the local player so
        /// values never carry over to another character.
        /// </summary>
        private long accessPlayer;
        /// <summary>
        /// Revisions start at -1 so that any reply is accepted first, even one with revision 0 for
        /// a player without an account.
        /// </summary>
        private long accessRevision = -1;
        private bool ownRemoteUnlocked, ownFreeUpgrades;
        private long ownFreeRevision = -1;
        /// <summary>
        /// Unscaled time after which the next access query may be sent.
        /// </summary>
        private float nextAccessQuery;
        /// <summary>
        /// Filled incrementally by the server scan; Reconcile reads caches and accountRecords only
        /// once both scans have finished.
        /// </summary>
        private readonly List<ZDO> caches = new List<ZDO>();
        private readonly List<ZDO> accountRecords = new List<ZDO>();
        /// <summary>
        /// Owner id to the single cache piece accepted for that owner in the last Reconcile; used
        /// to enforce one cache per player and to find placed caches.
        /// </summary>
        private readonly Dictionary<long, ZDO> owners = new Dictionary<long, ZDO>();
        /// <summary>
        /// Resume positions for the incremental prefab scans; 0 means a fresh scan, which first
        /// clears its list.
        /// </summary>
        private int scan, accountScan;
        private bool scannedCaches, scannedAccounts;
        /// <summary>
        /// Server flag set after the first complete reconcile; requests arriving before it are
        /// ignored or answered with a "registering" message. It stays true during later rescans.
        /// </summary>
        private bool ready;
        /// <summary>
        /// nextScan spaces full rescans two seconds apart, retry spaces resends of the pending
        /// command three seconds apart, and nextRefund runs refund payout once a second.
        /// </summary>
        private float nextScan, retry, nextRefund;
        /// <summary>
        /// Base64 of the encoded pending Command, mirrored in the player's custom data under
        /// EscrowKey; empty means nothing is in flight.
        /// </summary>
        private string pending = "";
        /// <summary>
        /// Last nonce issued by Send; it is raised with the maximum of the current ticks and the
        /// previous value plus one, so it only grows.
        /// </summary>
        private long requestId;
        /// <summary>
        /// Local player object the escrow was last loaded for; a different object triggers a reload
        /// from custom data.
        /// </summary>
        private Player escrowPlayer;

        /// <summary>
        /// True while a command is pending; Send refuses new commands and Refresh does nothing
        /// while it is set.
        /// </summary>
        internal bool Busy;
        internal ZDOID Selected;
        internal CacheState Snapshot;
        /// <summary>
        /// Revision of Snapshot; states arriving with a lower revision are discarded.
        /// </summary>
        private long snapshotRevision;
        /// <summary>
        /// Reports the cached flag only while the world is still the current ZDO manager and the
        /// flag was gathered for the current local player; otherwise false.
        /// </summary>
        internal bool OwnRemoteUnlocked
        {
            get
            {
                return Player.m_localPlayer && ZNet.instance && world != null &&
                    ReferenceEquals(world, ZDOMan.instance) &&
                    accessPlayer == Player.m_localPlayer.GetPlayerID() && ownRemoteUnlocked;
            }
        }
        /// <summary>
        /// Guarded the same way as OwnRemoteUnlocked, so a free mode learned in another world or
        /// for another character reads as false.
        /// </summary>
        internal bool DebugFreeUpgrades
        {
            get
            {
                return Player.m_localPlayer && ZNet.instance && world != null && ReferenceEquals(world, ZDOMan.instance) &&
                    accessPlayer == Player.m_localPlayer.GetPlayerID() && ownFreeUpgrades;
            }
        }
        /// <summary>
        /// Clears the cached access and zeroes nextAccessQuery so the next update queries the
        /// server at once.
        /// </summary>
        private void ResetOwnAccess()
        {
            accessPlayer = 0; accessRevision = -1;
            ownRemoteUnlocked = ownFreeUpgrades = false; ownFreeRevision = -1;
            nextAccessQuery = 0;
        }
        /// <summary>
        /// Free mode changes carry a server revision; an older revision is ignored and an equal one
        /// is accepted, so a repeated reply is harmless.
        /// </summary>
        private void RememberFreeMode(bool enabled, long revision)
        {
            if (revision < ownFreeRevision) return;
            ownFreeUpgrades = enabled;
            ownFreeRevision = revision;
        }
        /// <summary>
        /// Called every frame from Update. For the owner of the selected cache, a snapshot at least
        /// as new as the last access reply also supplies the remote-unlock flag, so it updates
        /// without waiting for the next query.
        /// </summary>
        private void UpdateOwnAccess()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                ResetOwnAccess();
                return;
            }
            if (accessPlayer != player.GetPlayerID())
            {
                ResetOwnAccess();
                accessPlayer = player.GetPlayerID();
            }
            if (IsOwner && Snapshot != null && snapshotRevision >= accessRevision)
            {
                ownRemoteUnlocked = Snapshot.RemoteAccessUnlocked;
                accessRevision = snapshotRevision;
            }
            // Without a server peer (ServerId 0) no query is sent; otherwise queries are throttled
            // to one per five seconds.
            if (ServerId == 0 || Time.unscaledTime < nextAccessQuery) return;
            nextAccessQuery = Time.unscaledTime + 5f;
            registered.InvokeRoutedRPC(ServerId, AccessRequestRpc, ZNet.instance.GetWorldUID());
        }
        /// <summary>
        /// Server handler. Queries from another world, queries before the first reconcile and
        /// queries from senders without a resolvable player are ignored; such a client simply asks
        /// again five seconds later.
        /// </summary>
        private void AccessRequest(long sender, long worldId)
        {
            long playerId;
            ZDO playerZdo;
            bool isAdmin;
            if (!ZNet.instance.IsServer() || !ready || worldId != ZNet.instance.GetWorldUID() ||
                !GetActor(sender, out playerId, out playerZdo, out isAdmin)) return;
            ZDO account = accounts.Find(playerId);
            try
            {
                // A player with no account is reported as locked, with revision 0.
                bool unlocked = account != null && StateCodec.Decode(account.GetString(StateKey)).RemoteAccessUnlocked;
                ZPackage p = new ZPackage();
                // The field order must match AccessReply's reads: world, player, account revision,
                // unlocked, free mode, free revision.
                p.Write(worldId); p.Write(playerId); p.Write(account?.GetLong(CacheAccounts.RevisionKey) ?? 0L);
                p.Write(unlocked); p.Write(FreeFor(playerId, isAdmin)); p.Write(FreeRevision(playerId));
                registered.InvokeRoutedRPC(sender, AccessReplyRpc, p);
            }
            catch (Exception e) { Plugin.Instance.ReportError("Cache access status: " + e.Message); }
        }
        /// <summary>
        /// Client handler; a reply is applied only if it comes from the server, names the current
        /// world and local player, and is not older than the last accepted revision.
        /// </summary>
        private void AccessReply(long sender, ZPackage p)
        {
            if (sender != ServerId || !Player.m_localPlayer) return;
            try
            {
                long world = p.ReadLong(), player = p.ReadLong(), revision = p.ReadLong();
                bool unlocked = p.ReadBool(), freeMode = p.ReadBool();
                long freeRevision = p.ReadLong();
                if (world != ZNet.instance.GetWorldUID() || player != Player.m_localPlayer.GetPlayerID() ||
                    revision < accessRevision) return;
                accessPlayer = player; accessRevision = revision; ownRemoteUnlocked = unlocked;
                RememberFreeMode(freeMode, freeRevision);
            }
            catch (Exception e) { Plugin.Instance.ReportError("Cache access reply: " + e.Message); }
        }

        /// <summary>
        /// Custom data keys include the world UID, so escrowed commands, deliveries and refunds
        /// from one world are never replayed in another.
        /// </summary>
        private static string WorldKey { get { return ZNet.instance.GetWorldUID().ToString(); } }
        private static string EscrowKey { get { return "pc.mp.pending.v1." + WorldKey; } }
        private static string DeliveryKey { get { return "pc.mp.delivery.v1." + WorldKey; } }
        private static string RefundKey { get { return "pc.mp.refund.v1." + WorldKey; } }
        /// <summary>
        /// On the server, including a host, this is its own UID, so the host routes its requests to
        /// itself through the same handlers; on a client it is the server peer, or 0 when not
        /// connected.
        /// </summary>
        private static long ServerId
        {
            get
            {
                return ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
            }
        }

        /// <summary>
        /// Must be called every frame. The order matters: handlers and world state are refreshed
        /// first, then the server scan runs, then the client updates, escrow reload, refund payout
        /// and resend.
        /// </summary>
        internal void Update()
        {
            // Without a network, RPC system or ZDO manager everything is dropped; setting
            // registered and world to null forces re-registration and a full reset when they
            // return.
            if (!ZNet.instance || ZRoutedRpc.instance == null || ZDOMan.instance == null)
            {
                registered = null; world = null; ready = false;
                return;
            }
            if (!ReferenceEquals(registered, ZRoutedRpc.instance))
            {
                registered = ZRoutedRpc.instance;
                registered.Register<ZPackage>(RequestRpc, Request);
                registered.Register<ZPackage>(ReplyRpc, Reply);
                registered.Register<string>(PlacementRpc, PlacementRejected);
                registered.Register<ZPackage>(RemoteRequestRpc, RemoteRequest);
                registered.Register<ZPackage>(RemoteReplyRpc, RemoteReply);
                registered.Register<long>(AccessRequestRpc, AccessRequest);
                registered.Register<ZPackage>(AccessReplyRpc, AccessReply);
                registered.Register<ZPackage>(DebugRequestRpc, DebugRequest);
                registered.Register<ZPackage>(DebugReplyRpc, DebugReply);
            }
            if (!ReferenceEquals(world, ZDOMan.instance))
            {
                world = ZDOMan.instance; accounts = new CacheAccounts(world);
                caches.Clear(); accountRecords.Clear(); owners.Clear();
                scan = accountScan = 0; scannedCaches = scannedAccounts = ready = false; nextScan = 0;
                Snapshot = null; Selected = ZDOID.None; snapshotRevision = 0; pending = "";
                Busy = false; escrowPlayer = null;
                ResetRemote(); ResetOwnAccess(); ResetDebug();
            }
            // GetAllZDOsWithPrefabIterative continues from scan or accountScan and returns true
            // once the whole list is done, so a large world is scanned across several frames.
            if (ZNet.instance.IsServer() && ObjectDB.instance && Time.unscaledTime >= nextScan)
            {
                if (!scannedCaches)
                {
                    if (scan == 0) caches.Clear();
                    scannedCaches = world.GetAllZDOsWithPrefabIterative(Plugin.PrefabName, caches, ref scan);
                }
                if (!scannedAccounts)
                {
                    if (accountScan == 0) accountRecords.Clear();
                    scannedAccounts = world.GetAllZDOsWithPrefabIterative(Plugin.AccountPrefabName, accountRecords, ref accountScan);
                }
                // Reconcile waits for both scans so that accounts and caches come from the same
                // pass; the counters are then reset so the next pass, two seconds later, starts
                // fresh.
                if (scannedCaches && scannedAccounts)
                {
                    Reconcile();
                    ready = true; scan = accountScan = 0; scannedCaches = scannedAccounts = false;
                    nextScan = Time.unscaledTime + 2f;
                }
            }
            Player me = Player.m_localPlayer;
            UpdateRemote();
            UpdateOwnAccess();
            UpdateDebug();
            // A new local player object reloads the escrowed command, so a command sent before a
            // logout or crash is resent on return; setting retry to 0 sends it at once.
            if (me && !ReferenceEquals(escrowPlayer, me))
            {
                escrowPlayer = me;
                pending = me.m_customData.TryGetValue(EscrowKey, out string saved) ? saved : "";
                Busy = pending.Length > 0;
                retry = 0;
            }
            // Refunds are paid only while the player is alive, because paying them adds items to
            // the inventory.
            if (me && !me.IsDead() && ObjectDB.instance && Time.unscaledTime >= nextRefund)
            {
                nextRefund = Time.unscaledTime + 1f;
                FlushRefunds();
            }
            // The pending command is resent every three seconds until Reply clears it, and the
            // server's receipts make the duplicates harmless. A failed resend is reported and the
            // command stays pending.
            if (me && Busy && pending.Length > 0 && ServerId != 0 && Time.unscaledTime >= retry)
            {
                retry = Time.unscaledTime + 3f;
                try { registered.InvokeRoutedRPC(ServerId, RequestRpc, new ZPackage(Convert.FromBase64String(pending))); }
                catch (Exception e) { Plugin.Instance.ReportError("Cache request retry: " + e.Message); }
            }
        }

        /// <summary>
        /// Server only. Caches that already hold state sort first, then by ZDO id, so the same
        /// piece is kept for an owner on each pass.
        /// </summary>
        private void Reconcile()
        {
            accounts.Load(accountRecords); owners.Clear();
            foreach (ZDO z in caches
                .OrderByDescending(z => z.GetString(StateKey).Length > 0).ThenBy(z => z.m_uid.UserID)
                .ThenBy(z => z.m_uid.ID))
            {
                long owner = z.GetLong("creator");
                // Pieces without a creator are not tied to any account and are skipped.
                if (owner == 0) continue;
                // This is a second cache for the same owner. The server takes ownership of the
                // ZDO, flags it so Select refuses it, drops the build materials and destroys it.
                // If a step throws, the flag remains and the ZDO survives, so a later pass can
                // retry, and DropBuildRefund tracks what was already dropped.
                if (owners.ContainsKey(owner))
                {
                    z.SetOwner(ZNet.GetUID());
                    z.Set("pc.mp.duplicate", true);
                    try
                    {
                        DropBuildRefund(z, "Wood", 20);
                        DropBuildRefund(z, "Stone", 10);
                        world.DestroyZDO(z);
                        NotifyPlacementRejected(owner);
                    }
                    catch (Exception e) { Plugin.Instance.ReportError("Duplicate cache refund will retry: " + e.Message); }
                    continue;
                }
                owners.Add(owner, z);
                // Links the owner's account record to the accepted piece, creating the account
                // first when it is missing.
                try { accounts.Attach(accounts.GetOrCreate(owner, z), z); }
                catch (Exception e) { Plugin.Instance.ReportError("Cache data preserved: " + e.Message); }
            }
            // Accounts whose owner has no accepted cache are paused rather than deleted, so their
            // progress is kept.
            foreach (ZDO a in accounts.Records.Where(
                a => !owners.ContainsKey(a.GetLong(CacheAccounts.OwnerKey))))
            {
                try { accounts.Pause(a); }
                catch (Exception e) { Plugin.Instance.ReportError("Unplaced cache account preserved: " + e.Message); }
            }
        }
        /// <summary>
        /// Client entry point when a nearby cache is opened. Returns false with a message for the
        /// user when the piece is a flagged duplicate, is not yet registered (no state or account
        /// link), or holds state that cannot be decoded.
        /// </summary>
        internal bool Select(ZDO z, out string error)
        {
            if (z.GetBool("pc.mp.duplicate"))
            {
                error = DuplicateMessage
                    + " Building materials are being returned beside it.";
                return false;
            }
            // Selecting a nearby cache leaves any remote view.
            ResetRemote();
            Selected = z.m_uid; snapshotRevision = z.GetLong(CacheAccounts.RevisionKey);
            string data = z.GetString(StateKey);
            if (data.Length == 0 || z.GetZDOID(CacheAccounts.LinkKey) == ZDOID.None)
            {
                error = "Server is registering this cache. Try again shortly.";
                return false;
            }
            try { Snapshot = StateCodec.Decode(data); }
            catch (Exception e)
            {
                error = "Cache data could not be read."; Plugin.Instance.ReportError(e.ToString());
                return false;
            }
            // The owner's first open of an unused cache sends "initialize", which marks the cache
            // used so visitors may collect.
            if (IsOwner && !Busy && z.GetInt("pc.mp.used") == 0) Send("initialize", "");
            error = "";
            return true;
        }

        /// <summary>
        /// Remote views use the owner reported by the server. Nearby views compare the piece's
        /// creator, and a missing ZDO compares as null, which yields false.
        /// </summary>
        internal bool IsOwner
        {
            get { return Player.m_localPlayer && (Remote ? remoteOwner == Player.m_localPlayer.GetPlayerID() :
                world?.GetZDO(Selected)?.GetLong("creator") == Player.m_localPlayer.GetPlayerID()); }
        }
        internal string OwnerName { get { return Remote ? remoteOwnerName : CacheOwner.Name(world?.GetZDO(Selected)); } }

        /// <summary>
        /// Polls the selected piece for a newer state. It is skipped while a command is pending so
        /// that the reply decides the snapshot, and remote views ask the server instead.
        /// </summary>
        internal void Refresh()
        {
            if (Busy || world == null) return;
            if (Remote) { RefreshRemote(); return; }
            ZDO z = world.GetZDO(Selected);
            if (z == null) { Snapshot = null; return; }
            string data = z.GetString(StateKey);
            long revision = z.GetLong(CacheAccounts.RevisionKey);
            // An older revision or empty data keeps the current snapshot; a piece that has
            // vanished clears it.
            if (revision < snapshotRevision || data.Length == 0) return;
            try { Snapshot = StateCodec.Decode(data); snapshotRevision = revision; }
            catch (Exception e) { Plugin.Instance.ReportError("Cache snapshot: " + e.Message); }
        }

        /// <summary>
        /// Queues one command and returns the status text to show; the same "Waiting" text is
        /// returned when another command is already pending.
        /// </summary>
        internal string Send(string action, string argument, Dictionary<string, int> counts = null)
        {
            if (Busy) return "Waiting for the server…";
            if (!Player.m_localPlayer || Snapshot == null) return "Cache unavailable.";
            // Ticks keep nonces unique across sessions, and previous plus one keeps them
            // increasing within one tick or if the clock steps back; for example, a previous nonce
            // of 500 with ticks at 400 gives 501.
            requestId = Math.Max(DateTime.UtcNow.Ticks, requestId + 1);
            // The current snapshot ranks are attached as the quote, and selectedAccess adds the
            // remote or admin prefix when the cache was opened remotely.
            SetPending(new Command
            {
                World = ZNet.instance.GetWorldUID(), Cache = Selected, Nonce = requestId,
                Action = action, Argument = argument, Access = selectedAccess,
                Tier = Snapshot.Tier, Speed = Snapshot.SpeedRank, Storage = Snapshot.StorageRank,
                Allocation = Snapshot.AllocationRank,
                Counts = counts ?? new Dictionary<string, int>()
            });
            return "Waiting for the server…";
        }
        /// <summary>
        /// Writes the command to escrow and sets Busy; setting retry to 0 makes the next Update
        /// send it immediately.
        /// </summary>
        private void SetPending(Command command)
        {
            pending = Convert.ToBase64String(command.Encode().GetArray());
            Busy = true; retry = 0;
            Player.m_localPlayer.m_customData[EscrowKey] = pending;
        }
        /// <summary>
        /// Server handler for all cache commands. The order is: decode and actor lookup, collection
        /// acknowledgements and repeated collects matched by the ledger, nonce deduplication,
        /// authorization, then the action itself. Any exception is reported and no reply is sent,
        /// so the client's resend retries it.
        /// </summary>
        private void Request(long sender, ZPackage p)
        {
            if (!ZNet.instance.IsServer() || !ready) return;
            try
            {
                Command c = Command.Read(p);
                if (c.World != ZNet.instance.GetWorldUID()) return;
                long player; ZDO playerZdo; bool isAdmin;
                if (!GetActor(sender, out player, out playerZdo, out isAdmin)) return;
                ZDO piece = world.GetZDO(c.Cache); ZDO account = accounts.FindForPiece(c.Cache);
                // An unknown cache still gets a reply, with no state, so the client stops waiting
                // and refunds an unpaid purchase.
                if (account == null)
                {
                    Respond(sender, c, null, "Cache is unavailable; pending payments will be returned.");
                    return;
                }
                CacheState state = StateCodec.Decode(account.GetString(StateKey));
                CollectionLedger ledger = CollectionLedger.Decode(account.GetString(CacheAccounts.LedgerKey), state);
                CollectionReservation receipt = ledger.Find(player);
                // collect_ack carries the nonce of the original collect, since ReceiveGrant reuses
                // it, together with the counts the client actually added; the ledger settles the
                // reservation with them.
                if (c.Action == "collect_ack")
                {
                    if (receipt == null || receipt.Request != c.Nonce)
                    { Respond(sender, c, account, "Collection receipt not found."); return; }
                    accounts.Advance(account, state);
                    ledger.Acknowledge(state, player, c.Nonce, c.Counts);
                    accounts.Save(account, state, ledger);
                    Record(account, player, c, CollectionMessage(receipt)); Respond(sender, c, account, CollectionMessage(receipt));
                    return;
                }
                // A resent collect for an existing reservation returns the same grant instead of
                // reserving again, or the final message once the reservation is complete.
                if (c.Action == "collect" && receipt?.Request == c.Nonce)
                {
                    Respond(sender, c, account, receipt.Complete ? CollectionMessage(receipt) : "Adding items to inventory…", false,
                        receipt.Complete ? null : receipt.Granted);
                    return;
                }
                string receiptField = "pc.receipt." + player;
                long last = account.GetLong(receiptField); // default 0 = no prior receipt
                // A nonce equal to the last recorded one gets the stored message and paid flag
                // again, so a lost reply can be recovered; any other nonce that IsNewRequest
                // rejects is answered as stale.
                if (!NetworkPolicy.IsNewRequest(c.Nonce, last))
                {
                    Respond(sender, c, account, c.Nonce == last ? account.GetString(receiptField + ".result") : "Stale request rejected.", c.Nonce == last && account.GetInt(receiptField + ".paid") == 1);
                    return;
                }
                // A removed piece keeps its account; the outcome is recorded against the nonce so
                // that a resend gets the same answer.
                if (piece == null || piece.GetPrefab() != Plugin.PrefabName.GetStableHashCode())
                {
                    Record(account, player, c,
                        "Cache was removed; progress is preserved. Pending payments will be returned.");
                    Respond(sender, c, account, "Cache was removed; progress is preserved. Pending payments will be returned."); return;
                }
                long owner = account.GetLong(CacheAccounts.OwnerKey);
                // purchase_free is authorized as a purchase; the free-mode check follows
                // separately.
                string action = c.Action == "purchase_free" ? "purchase" : c.Action;
                // Distance is passed as infinity when the sender's character ZDO cannot be found.
                string error = NetworkPolicy.Authorize(player, owner,
                    playerZdo == null ? double.PositiveInfinity
                        : Vector3.Distance(playerZdo.GetPosition(), piece.GetPosition()), action, c.Access, isAdmin, state);
                if (c.Action == "purchase_free" && !FreeFor(player, isAdmin)) error = "Free upgrade mode is off. Refresh and try again.";
                // These checks run after Authorize and overwrite its message, so the last failing
                // check decides the reply.
                if (account.GetInt("pc.mp.used") == 0 && player != owner &&
                    !(c.Access == CacheAccess.AdminRemote && isAdmin))
                    error = "The owner must open this cache before visitors can collect.";
                if (!owners.TryGetValue(owner, out ZDO ownerCache) || ownerCache.m_uid != c.Cache)
                    error = "Only one cache per player is allowed.";
                // ok means the request was authorized; for lock and purchase the message may still
                // report a refusal, since error also carries the success text.
                bool ok = error.Length == 0, paid = false;
                // Production is brought up to date before any change, whether or not the request
                // is allowed.
                accounts.Advance(account, state);
                if (ok && c.Action == "collect")
                {
                    // Requested ids without an item prefab are dropped before reserving. The
                    // ledger is saved with the state, and the reply carries the grant until the
                    // reservation is complete.
                    Dictionary<string, int> granted = c.Counts
                        .Where(pair => ObjectDB.instance.GetItemPrefab(pair.Key)).ToDictionary(
                            pair => pair.Key, pair => pair.Value);
                    receipt = ledger.Reserve(state, player, c.Nonce, granted);
                    if (player == owner || c.Access == CacheAccess.AdminRemote) account.Set("pc.mp.used", 1);
                    accounts.Save(account, state, ledger);
                    if (receipt.Complete) Record(account, player, c, CollectionMessage(receipt));
                    Respond(sender, c, account, receipt.Complete
                        ? CollectionMessage(receipt) : "Adding items to inventory…", false,
                        receipt.Complete ? null : receipt.Granted);
                    return;
                }
                else if (ok && c.Action == "initialize") error = "Cache ready. Visitors can now collect.";
                else if (ok && c.Action == "allocate") Production.Allocate(state, c.Counts, out error);
                else if (ok && c.Action == "lock")
                {
                    // Only "0" and "1" are accepted as lock settings.
                    if (c.Argument != "0" && c.Argument != "1") error = "Invalid lock setting.";
                    else
                    {
                        state.Locked = c.Argument == "1";
                        error = state.Locked ? "Cache locked. Only you can collect." :
                            "Cache unlocked. Visitors can collect.";
                    }
                }
                else if (ok && (c.Action == "purchase" || c.Action == "purchase_free"))
                {
                    // Gates are checked with unlimited stock and no look at inventory. On a
                    // purchase reply, paid false makes the client refund the offer's coins and
                    // sample through QueueRefund.
                    Offer offer = Upgrades.Offers(state).Find(o => o.Id == c.Argument);
                    error = offer == null ? "Already purchased." :
                        !NetworkPolicy.QuoteMatches(state, c.Tier, c.Speed, c.Storage, c.Allocation)
                        ? "Upgrade changed; try again."
                        : Upgrades.BlockReason(state, offer, int.MaxValue,
                            key => ZoneSystem.instance.GetGlobalKey(key),
                            _ => int.MaxValue);
                    if (error.Length == 0)
                    {
                        Upgrades.Apply(state, offer);
                        // purchase_free never sets paid, and neither does a purchase by an admin
                        // whose free mode is on, so that client gets its refund.
                        paid = c.Action == "purchase" && !FreeFor(player, isAdmin);
                        error = offer.Name + " purchased.";
                    }
                }
                // An authorized request from the owner or from an admin opening remotely marks the
                // cache used, which lets visitors collect.
                if (ok && (player == owner || c.Access == CacheAccess.AdminRemote)) account.Set("pc.mp.used", 1);
                // Every command other than collect and collect_ack ends here: the state is saved,
                // then the outcome is recorded and sent back.
                accounts.Save(account, state);
                Record(account, player, c, error, paid); Respond(sender, c, account, error, paid);
            }
            catch (Exception e) { Plugin.Instance.ReportError("Cache server request failed: " + e); }
        }
        /// <summary>
        /// Example: with 10 items granted and 7 accepted, the message reads "Collected 7 items.
        /// Remaining items stayed in the cache."
        /// </summary>
        private static string CollectionMessage(CollectionReservation receipt)
        {
            int count = receipt.Accepted.Values.Sum();
            return "Collected " + count + " items." + (count < receipt.Granted.Values.Sum() ? " Remaining items stayed in the cache." : "");
        }
        /// <summary>
        /// Stores the outcome per player keyed by nonce; an older nonce never overwrites a newer
        /// receipt.
        /// </summary>
        private static void Record(ZDO z, long player, Command c, string message, bool paid = false)
        {
            string field = "pc.receipt." + player;
            if (c.Nonce < z.GetLong(field)) return;
            z.Set(field, c.Nonce); z.Set(field + ".result", message); z.Set(field + ".paid", paid ? 1 : 0);
        }
        /// <summary>
        /// The field order must match Reply's reads: nonce, cache id, state, message, paid,
        /// revision, grant flag, counts. A null account sends empty state and revision 0; a null
        /// grant writes the flag as false and zero counts.
        /// </summary>
        private void Respond(long sender, Command c, ZDO z, string message, bool paid = false,
            Dictionary<string, int> grant = null)
        {
            ZPackage p = new ZPackage();
            p.Write(c.Nonce); p.Write(c.Cache); p.Write(z?.GetString(StateKey) ?? "");
            p.Write(message); p.Write(paid); p.Write(z?.GetLong(CacheAccounts.RevisionKey) ?? 0L);
            p.Write(grant != null); WriteCounts(p, grant);
            registered.InvokeRoutedRPC(sender, ReplyRpc, p);
        }
        /// <summary>
        /// Client handler. Only a server reply for the escrowed command, with the same nonce and
        /// cache, is applied; replies to older commands are dropped.
        /// </summary>
        private void Reply(long sender, ZPackage p)
        {
            if (sender != ServerId || !Busy || !Player.m_localPlayer) return;
            try
            {
                long nonce = p.ReadLong(); ZDOID id = p.ReadZDOID();
                string data = p.ReadString(), message = p.ReadString();
                bool paid = p.ReadBool(); long revision = p.ReadLong();
                bool grantReceived = p.ReadBool();
                Dictionary<string, int> grant = ReadCounts(p);
                Command active = Command.Read(new ZPackage(Convert.FromBase64String(pending)));
                if (active.Nonce != nonce || active.Cache != id) return;
                CacheState response = data.Length > 0 ? StateCodec.Decode(data) : null;
                // The reply counts for the open view when it names the selected piece or when its
                // state is bound to that piece.
                bool cacheUpdated = id == Selected ||
                    (response != null && response.BoundUser == Selected.UserID && response.BoundId == Selected.ID);
                if (cacheUpdated && response != null && revision >= snapshotRevision)
                {
                    Snapshot = response; snapshotRevision = revision;
                }
                // A grant keeps the command pending: ReceiveGrant replaces it with collect_ack,
                // and Busy stays set until the server answers that acknowledgement.
                if (grantReceived)
                {
                    if (active.Action != "collect" && active.Action != "collect_ack") return;
                    ReceiveGrant(active, grant);
                    return;
                }
                // The refund is queued before the escrow is cleared; if QueueRefund throws, the
                // catch keeps the command pending and the resend gets the recorded answer again.
                if (active.Action == "purchase" && !paid) QueueRefund(active);
                Busy = false; pending = "";
                Player.m_localPlayer.m_customData.Remove(EscrowKey);
                // The delivery record is removed only after the server has confirmed the
                // collection.
                if (active.Action == "collect" || active.Action == "collect_ack")
                    Player.m_localPlayer.m_customData.Remove(DeliveryKey);
                // The second argument is false for collect, acknowledgement and lock replies.
                if (cacheUpdated) Plugin.Instance.Window.NetworkChanged(message,
                    active.Action != "collect" && active.Action != "collect_ack" && active.Action != "lock");
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }
            catch (Exception e) { Plugin.Instance.ReportError("Cache reply preserved for retry: " + e); }
        }
        /// <summary>
        /// Adds granted items to the inventory. The delivery record is written before the first
        /// item is added and updated through the callback, so after a crash the same record is
        /// resumed. A saved record that does not match throws, and Reply reports it while keeping
        /// the command pending. A dead player returns early, and the collect stays pending to be
        /// resent.
        /// </summary>
        private void ReceiveGrant(Command command, Dictionary<string, int> granted)
        {
            Player player = Player.m_localPlayer;
            if (player.IsDead()) return;
            CollectionDelivery delivery;
            string existing;
            if (player.m_customData.TryGetValue(DeliveryKey, out existing))
            {
                delivery = CollectionDelivery.Decode(existing);
                if (delivery.Request != command.Nonce || !delivery.Matches(granted))
                    throw new InvalidDataException("Collection grant changed.");
            }
            else
            {
                delivery = new CollectionDelivery { Request = command.Nonce };
                foreach (KeyValuePair<string, int> item in granted) delivery.Granted.Add(item.Key, item.Value);
                player.m_customData[DeliveryKey] = delivery.Encode(); // durable before touching inventory
            }
            Dictionary<string, int> received = new Dictionary<string, int>();
            delivery.Deliver(id =>
            {
                if (!CacheInventory.TryAddOne(id)) return false;
                received[id] = received.TryGetValue(id, out int n) ? n + 1 : 1;
                return true;
            }, () => player.m_customData[DeliveryKey] = delivery.Encode());
            // The nonce is kept so that the server's ledger can match this acknowledgement to its
            // reservation.
            command.Action = "collect_ack"; command.Argument = "";
            command.Counts = new Dictionary<string, int>(delivery.Accepted);
            SetPending(command);
            CacheInventory.ShowPickups(received);
        }
        /// <summary>
        /// Refunds an unpaid purchase. The last refunded nonce is stored, so a repeated reply for
        /// the same purchase does not refund twice.
        /// </summary>
        private static void QueueRefund(Command c)
        {
            Dictionary<string, string> customData = Player.m_localPlayer.m_customData;
            long last = customData.TryGetValue(RefundKey + ".last", out string seen) &&
                long.TryParse(seen, out long parsed) ? parsed : 0L;
            if (c.Nonce <= last) return;
            // The offer is rebuilt from the ranks quoted in the command, so the refund matches the
            // price used when the request was sent.
            Offer offer = Upgrades.Offers(new CacheState { Tier = c.Tier, SpeedRank = c.Speed,
                StorageRank = c.Storage, AllocationRank = c.Allocation })
                .Find(o => o.Id == c.Argument)
                ?? throw new InvalidDataException("Cannot reconstruct upgrade refund.");
            Dictionary<string, int> credits = customData.TryGetValue(RefundKey, out string saved)
                ? ReadCounts(new ZPackage(Convert.FromBase64String(saved)), true)
                : new Dictionary<string, int>();
            // checked makes an overflow throw instead of wrapping; Reply's catch then keeps the
            // command pending.
            credits["Coins"] = checked((credits.TryGetValue("Coins", out int coins) ? coins : 0) + offer.Coins);
            if (offer.SampleCount > 0)
                credits[offer.Sample] = checked((credits.TryGetValue(offer.Sample, out int n) ? n : 0) + offer.SampleCount);
            StoreRefunds(credits);
            customData[RefundKey + ".last"] = c.Nonce.ToString();
        }
        /// <summary>
        /// Replaces the whole stored credit list with the given one.
        /// </summary>
        private static void StoreRefunds(Dictionary<string, int> credits)
        {
            ZPackage p = new ZPackage(); WriteCounts(p, credits);
            Player.m_localPlayer.m_customData[RefundKey] = Convert.ToBase64String(p.GetArray());
        }
        /// <summary>
        /// Pays stored refunds one item at a time and saves after each, so items already added are
        /// not paid again. A full inventory stops that item and leaves the rest for the next run a
        /// second later.
        /// </summary>
        private static void FlushRefunds()
        {
            Dictionary<string, string> customData = Player.m_localPlayer.m_customData;
            if (!customData.TryGetValue(RefundKey, out string saved)) return;
            try
            {
                Dictionary<string, int> credits = ReadCounts(new ZPackage(Convert.FromBase64String(saved)), true);
                Dictionary<string, int> received = new Dictionary<string, int>();
                foreach (string id in credits.Keys.ToArray())
                {
                    while (credits[id] > 0 && CacheInventory.TryAddOne(id))
                    {
                        credits[id]--;
                        received[id] = received.TryGetValue(id, out int n) ? n + 1 : 1;
                        if (credits[id] == 0) credits.Remove(id);
                        StoreRefunds(credits);
                        // The loop must stop once the id is removed, because credits[id] in the
                        // loop condition would throw for a missing key.
                        if (!credits.ContainsKey(id)) break;
                    }
                }
                if (credits.Count == 0) customData.Remove(RefundKey);
                CacheInventory.ShowPickups(received);
            }
            catch (Exception e) { Plugin.Instance.ReportError("Inventory refund preserved: " + e.Message); }
        }
        /// <summary>
        /// Writes the count first, then id and amount pairs; null writes a count of 0.
        /// </summary>
        private static void WriteCounts(ZPackage p, Dictionary<string, int> counts)
        {
            p.Write(counts?.Count ?? 0);
            if (counts != null) foreach (var pair in counts) { p.Write(pair.Key); p.Write(pair.Value); }
        }
        /// <summary>
        /// Rejects malformed packages: at most one entry per catalog resource (plus Coins for
        /// refunds), only catalog ids, and amounts from 0 to 100000 (any non-negative int for
        /// refunds). A repeated id throws from Dictionary.Add.
        /// </summary>
        private static Dictionary<string, int> ReadCounts(ZPackage p, bool refunds = false)
        {
            int count = p.ReadInt();
            if (count < 0 || count > Catalog.Resources.Length + (refunds ? 1 : 0))
                throw new InvalidDataException("Invalid item count.");
            var result = new Dictionary<string, int>();
            for (int i = 0; i < count; i++)
            {
                string id = p.ReadString(); int amount = p.ReadInt();
                if ((Catalog.Find(id) == null && !(refunds && id == "Coins")) ||
                    amount < 0 || amount > (refunds ? int.MaxValue : 100000))
                    throw new InvalidDataException("Invalid item request.");
                result.Add(id, amount);
            }
            return result;
        }

        /// <summary>
        /// Runs a complete prefab scan within one call, looping until the iterative scan reports
        /// done, then checks for any cache created by the owner.
        /// </summary>
        internal static bool HasPlacedCache(long owner)
        {
            if (owner == 0 || ZDOMan.instance == null) return false;
            List<ZDO> all = new List<ZDO>(); int start = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.PrefabName, all, ref start)) { }
            return all.Any(z => z.GetLong("creator") == owner);
        }

        /// <summary>
        /// The host's own player gets the message directly. A remote owner is found by matching the
        /// player id on each peer's character ZDO, and an owner who is offline gets nothing.
        /// </summary>
        private void NotifyPlacementRejected(long owner)
        {
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == owner)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, DuplicateMessage
                    + " Extra cache removed; building materials returned beside it.");
                return;
            }
            var peer = ZNet.instance.GetPeers().FirstOrDefault(p =>
            {
                ZDO z = world.GetZDO(p.m_characterID);
                return z != null && z.GetLong(ZDOVars.s_playerID) == owner;
            });
            if (peer != null) registered.InvokeRoutedRPC(peer.m_uid, PlacementRpc, DuplicateMessage
                + " Extra cache removed; building materials returned beside it.");
        }
        /// <summary>
        /// Only messages from the server are shown.
        /// </summary>
        private void PlacementRejected(long sender, string message)
        {
            if (sender == ServerId && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }
        /// <summary>
        /// Drops up to amount of an item beside the piece and records progress on the piece after
        /// every stack. Example: 20 Wood with a stack size of 50 drops one stack of 20, and a retry
        /// after the field reaches 20 drops nothing.
        /// </summary>
        private static void DropBuildRefund(ZDO piece, string id, int amount)
        {
            string field = "pc.mp.buildRefund." + id;
            int paid = piece.GetInt(field);
            if (paid >= amount) return;
            ItemDrop.ItemData item = CacheInventory.CreateItem(id)
                ?? throw new InvalidOperationException("Missing item " + id);
            while (paid < amount)
            {
                int stack = Math.Min(item.m_shared.m_maxStackSize, amount - paid);
                ItemDrop.DropItem(item, stack,
                    piece.GetPosition() + Vector3.up * 1.2f + Vector3.right * 1.1f, Quaternion.identity);
                paid += stack;
                piece.Set(field, paid);
            }
        }

        /// <summary>
        /// Admin debug commands: free upgrade toggle, reset, max and fill.
        /// </summary>
        private const string DebugRequestRpc = "PC_DebugRequest";
        private const string DebugReplyRpc = "PC_DebugReply";
        private long debugRequest, debugActor;
        private bool debugAwaiting;
        private float debugTimeout;
        private Terminal debugTerminal;
        /// <summary>
        /// Server-side set of admins with free upgrades on; cleared when the world changes.
        /// </summary>
        private readonly HashSet<long> freeAdmins = new HashSet<long>();
        /// <summary>
        /// Per-admin toggle count, sent as the free-mode revision so clients can order updates.
        /// </summary>
        private readonly Dictionary<long, long> freeRevisions = new Dictionary<long, long>();
        /// <summary>
        /// Last result per admin, replayed when the same nonce arrives again.
        /// </summary>
        private readonly Dictionary<long, DebugResult> debugResults = new Dictionary<long, DebugResult>();
        /// <summary>
        /// Free mode needs both membership in the set and current admin status, so losing admin
        /// rights ends it.
        /// </summary>
        private bool FreeFor(long actor, bool isAdmin) { return isAdmin && freeAdmins.Contains(actor); }
        private long FreeRevision(long actor) { return freeRevisions.TryGetValue(actor, out long revision) ? revision : 0L; }
        private void ResetDebug() { freeAdmins.Clear(); freeRevisions.Clear(); debugResults.Clear(); debugAwaiting = false; debugRequest = debugActor = 0; debugTerminal = null; }
        /// <summary>
        /// Returns an error message, or an empty string once sent. Only one debug, remote or cache
        /// command runs at a time.
        /// </summary>
        internal string SendDebug(string action, string target, Terminal context)
        {
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || !CacheSession.Supported ||
                registered == null || ServerId == 0)
                return "Join a world with your character before using cache debug commands.";
            if (Busy || remoteAwaiting || debugAwaiting)
                return "Wait for the current cache request to finish.";
            if ((target ?? "").Length > 128) return "Player name or character ID is too long.";
            debugActor = Player.m_localPlayer.GetPlayerID();
            debugTerminal = context;
            debugRequest = Math.Max(DateTime.UtcNow.Ticks, debugRequest + 1);
            debugAwaiting = true; debugTimeout = Time.unscaledTime + 10f;
            ZPackage p = new ZPackage(); p.Write(ZNet.instance.GetWorldUID()); p.Write(debugRequest);
            p.Write(action); p.Write(target ?? "");
            registered.InvokeRoutedRPC(ServerId, DebugRequestRpc, p);
            return "";
        }
        /// <summary>
        /// Drops the wait silently if the character changed; after ten seconds without a reply, it
        /// reports the timeout.
        /// </summary>
        private void UpdateDebug()
        {
            if (!debugAwaiting) return;
            if (!Player.m_localPlayer || Player.m_localPlayer.GetPlayerID() != debugActor) { debugAwaiting = false; return; }
            if (Time.unscaledTime < debugTimeout) return;
            debugAwaiting = false;
            DebugMessage("No response to the debug command. Check the cache before running it again.");
        }
        /// <summary>
        /// Server handler. Non-admins and requests before the first reconcile get a refusal, and a
        /// non-admin reply reports free mode as off because isAdmin is passed as false.
        /// </summary>
        private void DebugRequest(long sender, ZPackage p)
        {
            if (!ZNet.instance.IsServer()) return;
            long nonce = 0, player = 0; bool isAdmin = false;
            try
            {
                long expectedWorld = p.ReadLong(); nonce = p.ReadLong();
                string action = p.ReadString(), target = p.ReadString();
                if (expectedWorld != ZNet.instance.GetWorldUID() || nonce <= 0 ||
                    action.Length > 16 || target.Length > 128) return;
                ZDO actor; if (!GetActor(sender, out player, out actor, out isAdmin)) return;
                if (!isAdmin) { RespondDebug(sender, player, false, new DebugResult { Request = nonce, Message = "Server admin access required." }); return; }
                if (!ready) { RespondDebug(sender, player, true, new DebugResult { Request = nonce, Message = "Server is registering caches. Try again shortly." }); return; }
                // A nonce equal to the last one replays its result; a lower nonce is stale.
                if (debugResults.TryGetValue(player, out DebugResult previous) && nonce <= previous.Request)
                {
                    RespondDebug(sender, player, true, nonce == previous.Request ? previous
                        : new DebugResult { Request = nonce, Message = "Stale debug command rejected." });
                    return;
                }
                DebugResult result = ExecuteDebug(player, nonce, action, target);
                debugResults[player] = result;
                RespondDebug(sender, player, true, result);
            }
            catch (Exception e)
            {
                Plugin.Instance.ReportError("Cache debug command: " + e);
                // A failure reply is sent only when the nonce and player were read, so the
                // client's wait can end.
                if (nonce > 0 && player != 0) RespondDebug(sender, player, isAdmin,
                    new DebugResult { Request = nonce, Message = "Debug command failed. Cache data was preserved; check the server log." });
            }
        }
        /// <summary>
        /// Runs one debug action for the given admin and returns the message; when a cache changed,
        /// the result also carries its owner, state and revision.
        /// </summary>
        private DebugResult ExecuteDebug(long actor, long nonce, string action, string target)
        {
            DebugResult result = new DebugResult { Request = nonce };
            if (action == "free" && target.Length == 0)
            {
                // HashSet.Add returns false when the id is already present, so this call toggles.
                // Example: the first call adds the admin and raises the revision from 0 to 1 (ON);
                // the second removes them and raises it to 2 (OFF).
                if (!freeAdmins.Add(actor)) freeAdmins.Remove(actor);
                freeRevisions[actor] = FreeRevision(actor) + 1;
                result.Message = "Free upgrades " + (freeAdmins.Contains(actor) ? "ON" : "OFF")
                    + " for your admin character. Coins and samples "
                    + (freeAdmins.Contains(actor) ? "are waived; progression gates still apply." : "are required again.");
                return result;
            }
            if (action != "reset" && action != "max" && action != "fill")
            {
                result.Message = CacheDebugCommand.Usage;
                return result;
            }
            long owner = actor;
            // No argument targets the admin's own cache.
            if (target.Length > 0)
            {
                // Names come from every account record, keyed by owner id.
                string error = CacheTarget.Resolve(target,
                    accounts.Records.ToDictionary(a => a.GetLong(CacheAccounts.OwnerKey), CacheOwner.Name), out owner);
                if (error.Length > 0) { result.Message = error; return result; }
            }
            ZDO account = accounts.Find(owner);
            if (account == null) { result.Message = "No cache account found for that character."; return result; }
            CacheState state = StateCodec.Decode(account.GetString(StateKey));
            var ledger = CollectionLedger.Decode(account.GetString(CacheAccounts.LedgerKey), state);
            // A reset is refused while a collection reservation is open, and fill requires a
            // production allocation.
            if (action == "reset" && ledger.HasPending) { result.Message = "Finish pending collections before resetting this cache."; return result; }
            if (action == "fill" && state.AssignedMultiplier <= 0) { result.Message = "Assign production before filling storage."; return result; }
            // Production is advanced before the change so that elapsed output is counted first.
            accounts.Advance(account, state);
            // Reset also clears "pc.mp.used", so the owner must open the cache again before
            // visitors can collect.
            if (action == "reset") { state = CacheDebug.Reset(state); account.Set("pc.mp.used", 0);
                result.Message = "Reset " + CacheOwner.Name(account) + "'s cache: progress and stored resources cleared; ownership and placement preserved."; }
            else if (action == "max") { CacheDebug.Max(state); result.Message = "Maxed " + CacheOwner.Name(account) + "'s cache: all tiers, upgrades and available licenses unlocked. Allocation and stock preserved."; }
            else { CacheDebug.Fill(state);
                result.Message = "Filled " + CacheOwner.Name(account)
                    + "'s cache using its current production allocation."; }
            accounts.Save(account, state, ledger);
            result.Owner = owner; result.Data = account.GetString(StateKey); result.Revision = account.GetLong(CacheAccounts.RevisionKey);
            return result;
        }
        /// <summary>
        /// The field order must match DebugReply: world, nonce, actor, free mode, free revision,
        /// message, owner, state, revision.
        /// </summary>
        private void RespondDebug(long sender, long actor, bool isAdmin, DebugResult result)
        {
            ZPackage p = new ZPackage(); p.Write(ZNet.instance.GetWorldUID()); p.Write(result.Request);
            p.Write(actor); p.Write(FreeFor(actor, isAdmin)); p.Write(FreeRevision(actor)); p.Write(result.Message);
            p.Write(result.Owner); p.Write(result.Data); p.Write(result.Revision);
            registered.InvokeRoutedRPC(sender, DebugReplyRpc, p);
        }
        /// <summary>
        /// Client handler; applies only the awaited nonce for the same character and world.
        /// </summary>
        private void DebugReply(long sender, ZPackage p)
        {
            if (sender != ServerId || !debugAwaiting || !Player.m_localPlayer) return;
            try
            {
                long world = p.ReadLong(), nonce = p.ReadLong(), actor = p.ReadLong(); bool freeMode = p.ReadBool();
                long freeRevision = p.ReadLong(); string message = p.ReadString(); long owner = p.ReadLong(); string data = p.ReadString(); long stateRevision = p.ReadLong();
                if (world != ZNet.instance.GetWorldUID() || nonce != debugRequest || actor != debugActor ||
                    actor != Player.m_localPlayer.GetPlayerID()) return;
                debugAwaiting = false; RememberFreeMode(freeMode, freeRevision); bool cacheUpdated = false;
                if (data.Length > 0)
                {
                    CacheState state = StateCodec.Decode(data);
                    // When an admin changed their own cache, its remote-unlock flag is taken from
                    // the new state.
                    if (owner == actor && stateRevision >= accessRevision) { accessPlayer = actor; accessRevision = stateRevision;
                        ownRemoteUnlocked = state.RemoteAccessUnlocked; }
                    // The open view is updated when it is bound to the selected piece or shows
                    // this owner remotely, provided the revision is not older.
                    if ((state.BoundUser == Selected.UserID && state.BoundId == Selected.ID)
                        || (Remote && remoteOwner == owner))
                    {
                        if (stateRevision >= snapshotRevision)
                        {
                            Snapshot = state; snapshotRevision = stateRevision; cacheUpdated = true;
                        }
                    }
                    // An owner-remote view is closed once the new state shows remote access
                    // locked.
                    if (cacheUpdated && Remote && !AdminOverride && !state.RemoteAccessUnlocked)
                    {
                        Plugin.Instance.Window.Close();
                        ResetRemote();
                    }
                }
                Plugin.Instance.Window.NetworkChanged(message, cacheUpdated);
                DebugMessage(message);
            }
            catch (Exception e) { Plugin.Instance.ReportError("Cache debug reply: " + e.Message); }
        }
        /// <summary>
        /// Writes to the terminal that ran the command, or to the console, and also shows the
        /// message on screen.
        /// </summary>
        private void DebugMessage(string message)
        {
            Terminal terminal = debugTerminal ? debugTerminal : Console.instance;
            terminal?.AddString(message);
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        private const string RemoteRequestRpc = "PC_RemoteOpen";
        private const string RemoteReplyRpc = "PC_RemoteSnapshot";
        private CacheAccess selectedAccess;
        private long remoteOwner, remoteRequest;
        private string remoteOwnerName = "";
        private bool remoteAwaiting, remoteOpening;
        private float nextRemoteSnapshot, remoteTimeout;
        private Terminal remoteTerminal;
        /// <summary>
        /// Nearby means the cache was opened in the world; OwnerRemote and AdminRemote mean it was
        /// opened through a command.
        /// </summary>
        internal bool Remote { get { return selectedAccess != CacheAccess.Nearby; } }
        internal bool AdminOverride { get { return selectedAccess == CacheAccess.AdminRemote; } }
        private void ResetRemote()
        { selectedAccess = CacheAccess.Nearby; remoteOwner = remoteRequest = 0; remoteOwnerName = "";
            remoteAwaiting = remoteOpening = false; remoteTerminal = null; }

        /// <summary>
        /// Returns an error message, or an empty string once sent; an admin with no target asks for
        /// the list of owners.
        /// </summary>
        internal string OpenRemote(bool admin, string target, Terminal context)
        {
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || !CacheSession.Supported ||
                registered == null || ServerId == 0)
                return "Join a world with your character before opening a cache.";
            if (Busy) return "Wait for the current cache transaction to finish.";
            if ((target ?? "").Length > 128)
                return "Player name or character ID is too long.";
            remoteTerminal = context;
            remoteOpening = true;
            RequestRemoteSnapshot(admin, admin && string.IsNullOrWhiteSpace(target), target ?? "");
            return "";
        }
        /// <summary>
        /// Takes a new increasing nonce, sets a ten-second timeout and a one-second minimum between
        /// snapshot refreshes, then sends.
        /// </summary>
        private void RequestRemoteSnapshot(bool admin, bool listing, string target)
        {
            remoteRequest = Math.Max(DateTime.UtcNow.Ticks, remoteRequest + 1);
            remoteAwaiting = true; remoteTimeout = Time.unscaledTime + 10f;
            nextRemoteSnapshot = Time.unscaledTime + 1f;
            ZPackage p = new ZPackage(); p.Write(remoteRequest); p.Write(admin);
            p.Write(listing); p.Write(target);
            registered.InvokeRoutedRPC(ServerId, RemoteRequestRpc, p);
        }
        /// <summary>
        /// Times out a remote request; only an opening request reports the timeout, while refresh
        /// timeouts stay silent.
        /// </summary>
        private void UpdateRemote()
        {
            if (!remoteAwaiting || Time.unscaledTime < remoteTimeout) return;
            remoteAwaiting = false; remoteRequest = 0;
            if (remoteOpening) RemoteMessage("The server did not answer the cache command. Try again.");
            remoteOpening = false;
        }
        /// <summary>
        /// Periodic refresh of the remote view while the window is open, using the owner's id as
        /// the target.
        /// </summary>
        private void RefreshRemote()
        {
            if (!Plugin.Instance.Window.IsOpen || remoteAwaiting || Time.unscaledTime < nextRemoteSnapshot) return;
            remoteOpening = false;
            RequestRemoteSnapshot(AdminOverride, false, remoteOwner.ToString());
        }
        /// <summary>
        /// Resolves who sent a request. The host's own messages use the local player and others use
        /// the peer's character ZDO; a host with a local player counts as admin. Returns false when
        /// no player id can be found, for example for a peer without a character.
        /// </summary>
        private bool GetActor(long sender, out long playerId, out ZDO playerZdo, out bool isAdmin)
        {
            bool self = sender == ZNet.GetUID();
            bool local = self && Player.m_localPlayer;
            var playerZdoId = local ? Player.m_localPlayer.GetZDOID() : ZNet.instance.GetPeer(sender)?.m_characterID ?? ZDOID.None;
            playerZdo = world.GetZDO(playerZdoId);
            playerId = local ? Player.m_localPlayer.GetPlayerID() : playerZdo?.GetLong(ZDOVars.s_playerID) ?? 0;
            isAdmin = self ? Player.m_localPlayer : ZNet.instance.IsAdmin(sender);
            return playerId != 0;
        }
        /// <summary>
        /// The owners map comes from the last reconcile, so the piece is fetched again and checked
        /// for prefab, creator and duplicate flag.
        /// </summary>
        private ZDO PlacedCache(long owner)
        {
            if (!owners.TryGetValue(owner, out ZDO listed)) return null;
            ZDO z = world.GetZDO(listed.m_uid);
            return z != null && z.GetPrefab() == Plugin.PrefabName.GetStableHashCode() &&
                z.GetLong("creator") == owner && !z.GetBool("pc.mp.duplicate") ? z : null;
        }
        /// <summary>
        /// Server handler for remote opening, refresh and the admin list of owners. Owners may open
        /// only their own cache, while admins resolve any owner by name or id.
        /// </summary>
        private void RemoteRequest(long sender, ZPackage p)
        {
            if (!ZNet.instance.IsServer()) return;
            long nonce = 0; bool admin = false, listing = false;
            try
            {
                nonce = p.ReadLong(); admin = p.ReadBool(); listing = p.ReadBool();
                string target = p.ReadString();
                if (nonce <= 0 || target.Length > 128) return;
                long requester; bool isAdmin;
                if (!GetActor(sender, out requester, out _, out isAdmin)) return;
                string error = admin && !isAdmin ? "Server admin access required."
                    : listing && !admin ? "Server admin access required."
                    : !ready ? "Server is registering caches. Try again shortly." : "";
                if (error.Length > 0) { RespondRemote(sender, nonce, admin, listing, null, null, error); return; }
                // Owner id to display name for every account.
                var names = accounts.Records.ToDictionary(a => a.GetLong(CacheAccounts.OwnerKey), CacheOwner.Name);
                if (listing)
                {
                    string body = string.Join("\n", names.OrderBy(n => n.Value, StringComparer.OrdinalIgnoreCase)
                        .Select(n => n.Value + "  ·  " + n.Key + (PlacedCache(n.Key) == null ? "  (not placed)" : "")));
                    RespondRemote(sender, nonce, admin, true, null, null,
                        names.Count == 0 ? "No cache accounts exist yet." : "Cache owners — use cache_admin <name or character ID>:\n" + body);
                    return;
                }
                long owner = requester;
                if (admin)
                {
                    error = CacheTarget.Resolve(target, names, out owner);
                }
                else if (target.Length > 0 && target != requester.ToString())
                {
                    error = "You can only open your own cache remotely.";
                }
                CacheAccess access = admin ? CacheAccess.AdminRemote : CacheAccess.OwnerRemote;
                // For admins, authorization is first checked without state, so a refused admin
                // gets the error before the cache is looked up.
                if (error.Length == 0 && admin) error = NetworkPolicy.Authorize(requester, owner,
                    double.PositiveInfinity, "initialize", access, isAdmin, null);
                if (error.Length > 0) { RespondRemote(sender, nonce, admin, false, null, null, error); return; }
                ZDO z = accounts.Find(owner); ZDO piece = PlacedCache(owner);
                if (z == null || piece == null)
                {
                    RespondRemote(sender, nonce, admin, false, null, null,
                        "No placed cache found. Build or replace that player's cache first.");
                    return;
                }
                CacheState loaded = StateCodec.Decode(z.GetString(StateKey));
                error = NetworkPolicy.Authorize(requester, owner, double.PositiveInfinity,
                    "initialize", access, isAdmin, loaded);
                if (error.Length > 0) { RespondRemote(sender, nonce, admin, false, null, null, error); return; }
                // Production is advanced and saved so that the snapshot sent back is current.
                accounts.Advance(z, loaded); accounts.Save(z, loaded); RespondRemote(sender, nonce, admin, false, z, piece, "");
            }
            catch (Exception e)
            {
                Plugin.Instance.ReportError("Remote cache command: " + e);
                if (nonce > 0) RespondRemote(sender, nonce, admin, listing, null, null, "Cache data could not be read.");
            }
        }
        /// <summary>
        /// The field order must match RemoteReply: nonce, admin, listing, message, piece id, owner,
        /// owner name, state, revision, used flag.
        /// </summary>
        private void RespondRemote(long sender, long nonce, bool admin, bool listing, ZDO account, ZDO piece, string message)
        {
            ZPackage p = new ZPackage(); p.Write(nonce); p.Write(admin); p.Write(listing); p.Write(message);
            p.Write(piece?.m_uid ?? ZDOID.None); p.Write(account?.GetLong(CacheAccounts.OwnerKey) ?? 0L);
            p.Write(CacheOwner.Name(account)); p.Write(account?.GetString(StateKey) ?? "");
            p.Write(account?.GetLong(CacheAccounts.RevisionKey) ?? 0L); p.Write(account?.GetInt("pc.mp.used") == 1);
            registered.InvokeRoutedRPC(sender, RemoteReplyRpc, p);
        }
        /// <summary>
        /// Client handler for the awaited remote nonce. remoteOpening is captured before it is
        /// cleared, to tell an explicit open from a periodic refresh.
        /// </summary>
        private void RemoteReply(long sender, ZPackage p)
        {
            if (sender != ServerId || !remoteAwaiting || !Player.m_localPlayer) return;
            try
            {
                if (p.ReadLong() != remoteRequest) return;
                bool admin = p.ReadBool(), listing = p.ReadBool();
                string message = p.ReadString(); ZDOID id = p.ReadZDOID();
                long owner = p.ReadLong(); string ownerName = p.ReadString();
                string data = p.ReadString(); long revision = p.ReadLong(); bool used = p.ReadBool();
                bool opening = remoteOpening;
                remoteAwaiting = remoteOpening = false;
                // A message means a refusal or a list of owners, and a list goes to the terminal
                // only. A refused refresh closes the window and leaves remote mode.
                if (message.Length > 0)
                {
                    RemoteMessage(message, !listing);
                    if (!opening)
                    {
                        Snapshot = null;
                        Plugin.Instance.Window.Close();
                        ResetRemote();
                    }
                    return;
                }
                // The snapshot is not replaced while a command is pending.
                if (Busy)
                {
                    if (opening) RemoteMessage("Wait for the current cache transaction to finish, then run the command again.");
                    return;
                }
                if (Player.m_localPlayer.IsDead()) return;
                CacheState state = StateCodec.Decode(data);
                // A refresh is dropped when the owner changed or when it is older than the current
                // snapshot.
                if (!opening && (owner != remoteOwner || revision < snapshotRevision)) return;
                selectedAccess = admin ? CacheAccess.AdminRemote : CacheAccess.OwnerRemote;
                Selected = id; remoteOwner = owner; remoteOwnerName = ownerName;
                Snapshot = state; snapshotRevision = revision;
                if (opening)
                {
                    if (Console.instance && Console.instance.m_chatWindow)
                        Console.instance.m_chatWindow.gameObject.SetActive(false);
                    Plugin.Instance.Window.Open();
                }
                // An unused cache is initialized when opened; Send adds the remote prefix from
                // selectedAccess.
                if (!used) Send("initialize", "");
            }
            catch (Exception e) { Plugin.Instance.ReportError("Remote cache reply: " + e); }
        }
        /// <summary>
        /// Terminal output is split into one line per entry, while the popup shows the whole
        /// message.
        /// </summary>
        private void RemoteMessage(string message, bool popup = true)
        {
            Terminal terminal = remoteTerminal ? remoteTerminal : Console.instance;
            if (terminal) foreach (string line in message.Split('\n')) terminal.AddString(line);
            if (popup && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }
    }
}
