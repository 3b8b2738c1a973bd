/*
 * Turns a networked creature into a companion owned by one player, keeping its owner ID, follow
 * flag, home coordinates and dead flag on the creature's ZDO so every peer reading that ZDO sees
 * the same state. On the network owner, FixedUpdate runs the AI every 0.1 s: in follow mode it
 * makes the owner the MonsterAI follow target, and otherwise it wanders around home and walks back
 * once it is beyond the configured return distance. Trading pauses all movement while the local
 * store window is open. Private BaseAI movement methods and the Boar's pet effect are reached
 * through reflection. Harmony patches route character death into HandleDeath, mute Message and
 * Trader.Say for the companion, and after a purchase queue a silent pet effect that plays in the
 * next LateUpdate.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace GardaDex
{
    public class KvasturCompanion : MonoBehaviour
    {
        /// <summary>
        /// Keys for the companion's state on its ZDO, read and written through GetLong, GetBool and
        /// GetFloat with defaults, so an unset key falls back to no owner, not following, or the
        /// current position.
        /// </summary>
        private const string OWNER_KEY = "GardaDex_Owner";
        private const string HOME_X_KEY = "GardaDex_HomeX";
        private const string HOME_Y_KEY = "GardaDex_HomeY";
        private const string HOME_Z_KEY = "GardaDex_HomeZ";
        private const string FOLLOW_KEY = "GardaDex_Follow";
        private const string ORIGINAL_VANILLA_KEY = "GardaDex_OriginalVanilla";
        private const string DEAD_KEY = "GardaDex_Dead";
        /// <summary>
        /// Private scene map from ZDO to ZNetView, read only by LogNetworkDiagnostic; if the lookup
        /// fails the field is null and the log shows instancesField=MISSING.
        /// </summary>
        private static readonly FieldInfo ZNetSceneInstancesField =
            AccessTools.Field(typeof(ZNetScene), "m_instances");

        /// <summary>
        /// Resolved by exact signature (float, Vector3, float, bool); it is null if no match
        /// exists, and each caller checks for null before invoking it with a positional object
        /// array.
        /// </summary>
        private static readonly MethodInfo MoveToMethod = AccessTools.Method(
            typeof(BaseAI),
            "MoveTo",
            new System.Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        /// <summary>
        /// Same signature as MoveTo; UpdatePatrol invokes it with the current home as the centre
        /// point and PatrolRadius as the range.
        /// </summary>
        private static readonly MethodInfo RandomMovementAroundPointMethod = AccessTools.Method(
            typeof(BaseAI),
            "RandomMovementArroundPoint",
            new System.Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        /// <summary>
        /// Parameterless; StopKvasturMovement prefers it and only falls back to MoveTo when this
        /// lookup returns null.
        /// </summary>
        private static readonly MethodInfo StopMovingMethod = AccessTools.Method(
            typeof(BaseAI),
            "StopMoving",
            System.Type.EmptyTypes);

        private ZNetView nview;
        private MonsterAI monsterAI;
        private BaseAI baseAI;
        private Humanoid humanoid;
        /// <summary>
        /// Local cache of the home stored on the ZDO; LoadState fills it, UpdatePatrol refreshes it
        /// every patrol tick, and StayHere and Initialize overwrite it.
        /// </summary>
        private Vector3 homePosition;
        /// <summary>
        /// Gates FixedUpdate; Awake and Initialize set it even when components are missing, so
        /// later code null-checks each component.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Kept only on this peer and never written to the ZDO; EndTrading clears it, and so does
        /// FixedUpdate once the store window is no longer visible.
        /// </summary>
        private bool trading;
        /// <summary>
        /// Makes HandleDeath run once per component even if OnDeath fires more than once.
        /// </summary>
        private bool deathHandled;
        /// <summary>
        /// Unscaled time of the next periodic diagnostic; with networkDiagnosticCount it limits the
        /// periodic logs to three.
        /// </summary>
        private float nextNetworkDiagnostic;
        private int networkDiagnosticCount;
        private bool destroyLogged;
        /// <summary>
        /// Measured in scaled Time.time, unlike the diagnostics, so the AI tick slows when game
        /// time slows.
        /// </summary>
        private float nextAIUpdate;

        /// <summary>
        /// Caches components and the home before the first FixedUpdate; on a freshly spawned
        /// companion Initialize later overwrites this state.
        /// </summary>
        private void Awake()
        {
            this.nview = this.GetComponent<ZNetView>();
            this.monsterAI = this.GetComponent<MonsterAI>();
            this.baseAI = this.GetComponent<BaseAI>();
            this.humanoid = this.GetComponent<Humanoid>();

            // Falls back to the current position when the view or ZDO is not usable yet.
            this.LoadState();

            this.initialized = true;

            Logger.LogInfo(
                $"[Kvastur NET-DIAG] Awake: GO='{this.gameObject.name}', " +
                $"active={this.gameObject.activeInHierarchy}, " +
                $"ZNetView={(this.nview != null ? "OK" : "NULL")}, " +
                $"valid={this.nview != null && this.nview.IsValid()}, " +
                $"ZDO={(this.nview != null && this.nview.GetZDO() != null ? "OK" : "NULL")}");

            // First periodic diagnostic one second of real time after Awake.
            this.nextNetworkDiagnostic = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Runs in order: diagnostics, the trading hold, network validity, ownership, then the 0.1
        /// s throttle; the trading hold comes before the ownership check, so the peer with the
        /// store open also stops the creature locally.
        /// </summary>
        private void FixedUpdate()
        {
            if (!this.initialized)
            {
                return;
            }

            // Example: Awake at unscaled time 10 logs periodic#1 at 11 or later, #2 at 16 or
            // later, #3 at 21 or later, and after that the count of 3 stops further logs.
            if (this.networkDiagnosticCount < 3 && Time.unscaledTime >= this.nextNetworkDiagnostic)
            {
                this.networkDiagnosticCount++;
                this.LogNetworkDiagnostic($"periodic#{this.networkDiagnosticCount}");
                this.nextNetworkDiagnostic = Time.unscaledTime + 5f;
            }

            if (this.trading)
            {
                if (!StoreGui.IsVisible())
                {
                    // A store closed without EndTrading clears the flag here, and the same step
                    // continues into normal AI.
                    this.trading = false;
                }
                else
                {
                    // Repeated on every physics step while the store is open, because the AI would
                    // otherwise start moving again between steps.
                    this.StopKvasturMovement();
                    if (this.monsterAI != null)
                    {
                        this.monsterAI.SetFollowTarget(null);
                    }

                    return;
                }
            }

            if (this.nview == null || !this.nview.IsValid())
            {
                return;
            }

            // Only the peer that owns the ZDO drives the AI, so peers do not issue conflicting
            // movement.
            if (!this.nview.IsOwner())
            {
                return;
            }

            if (Time.time < this.nextAIUpdate)
            {
                return;
            }

            // Ten AI decisions per second at most, however often FixedUpdate runs.
            this.nextAIUpdate = Time.time + 0.1f;
            this.UpdateAI();
        }

        /// <summary>
        /// Sets up a newly placed companion: it records owner, home and follow=false on the ZDO
        /// only if this peer owns it, but always updates the local home, the wander settings and
        /// the faction, which are component fields on this peer.
        /// </summary>
        public void Initialize(long ownerID, Vector3 home)
        {
            this.nview = this.GetComponent<ZNetView>();
            this.monsterAI = this.GetComponent<MonsterAI>();
            this.baseAI = this.GetComponent<BaseAI>();
            this.humanoid = this.GetComponent<Humanoid>();
            this.homePosition = home;
            this.initialized = true;

            if (this.nview != null && this.nview.IsValid() && this.nview.IsOwner())
            {
                ZDO zdo = this.nview.GetZDO();
                zdo.Set(OWNER_KEY, ownerID);
                // SaveHome repeats the ownership check and also rejects a null ZDO.
                this.SaveHome(home);
                zdo.Set(FOLLOW_KEY, false);
            }

            if (this.baseAI != null)
            {
                this.baseAI.m_randomMoveRange = Plugin.PatrolRadius.Value;
                // Wander interval, in seconds.
                this.baseAI.m_randomMoveInterval = 20f;
            }

            if (this.humanoid != null)
            {
                // Puts the creature in the players' faction on this instance.
                this.humanoid.m_faction = Character.Faction.Players;
            }
        }

        /// <summary>
        /// Logs whether the ZDO exists, whether the scene's instance map contains it, and whether
        /// it maps back to this very ZNetView; everything runs inside a try so a failing diagnostic
        /// cannot throw into the Unity callbacks that call it.
        /// </summary>
        private void LogNetworkDiagnostic(string reason)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                bool hasScene = scene != null;
                bool hasView = this.nview != null;
                bool valid = hasView && this.nview.IsValid();
                ZDO zdo = valid ? this.nview.GetZDO() : null;
                bool hasZDO = zdo != null;

                bool mapContains = false;
                bool mappedToThisView = false;
                string prefabName = "(unknown)";

                System.Collections.Generic.IDictionary<ZDO, ZNetView> instances = null;
                if (hasScene && ZNetSceneInstancesField != null)
                {
                    // The as-cast gives null if the field's type is not that dictionary, which the
                    // log reports as instancesRead=FAILED.
                    instances = ZNetSceneInstancesField.GetValue(scene) as System.Collections.Generic.IDictionary<ZDO, ZNetView>;
                }

                if (hasScene && hasZDO && instances != null)
                {
                    mapContains = instances.ContainsKey(zdo);
                    if (instances.TryGetValue(zdo, out ZNetView mapped))
                    {
                        mappedToThisView = mapped == this.nview;
                    }

                    // Separate try so a failed prefab lookup still lets the rest of the line be
                    // logged.
                    try
                    {
                        GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                        // Shows the raw prefab hash when the scene has no prefab with that hash.
                        prefabName = prefab != null ? prefab.name : $"(hash:{zdo.GetPrefab()})";
                    }
                    catch
                    {
                        prefabName = "(prefab lookup failed)";
                    }
                }

                Logger.LogInfo(
                    $"[Kvastur NET-DIAG] {reason}: " +
                    $"GO='{(this.gameObject != null ? this.gameObject.name : "<null>")}', " +
                    $"GOActive={(this.gameObject != null && this.gameObject.activeInHierarchy)}, " +
                    $"ZNetScene={hasScene}, ZNetView={hasView}, Valid={valid}, ZDO={hasZDO}, " +
                    $"instancesField={(ZNetSceneInstancesField != null ? "OK" : "MISSING")}, " +
                    $"instancesRead={(instances != null ? "OK" : "FAILED")}, " +
                    $"m_instances.ContainsZDO={mapContains}, mappedToThisView={mappedToThisView}, " +
                    $"prefab='{prefabName}', IsOwner={valid && this.nview.IsOwner()}");
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning($"[Kvastur NET-DIAG] {reason}: diagnostic itself failed: {ex}");
            }
        }

        /// <summary>
        /// Not guarded like OnDestroy, so each disable writes a log line.
        /// </summary>
        private void OnDisable()
        {
            this.LogNetworkDiagnostic("OnDisable");
        }

        private void OnDestroy()
        {
            // Logs the destroy only once per component.
            if (this.destroyLogged)
            {
                return;
            }

            this.destroyLogged = true;
            this.LogNetworkDiagnostic("OnDestroy");
        }

        /// <summary>
        /// Reads each home axis separately, defaulting to the matching coordinate of the current
        /// position; example: at (5, 30, -2) with only HomeX = 12 stored, home becomes (12, 30,
        /// -2).
        /// </summary>
        private void LoadState()
        {
            if (this.nview == null || !this.nview.IsValid())
            {
                this.homePosition = this.transform.position;
                return;
            }

            ZDO zdo = this.nview.GetZDO();
            if (zdo == null)
            {
                this.homePosition = this.transform.position;
                return;
            }

            float x = zdo.GetFloat(HOME_X_KEY, this.transform.position.x);
            float y = zdo.GetFloat(HOME_Y_KEY, this.transform.position.y);
            float z = zdo.GetFloat(HOME_Z_KEY, this.transform.position.z);
            this.homePosition = new Vector3(x, y, z);
        }

        /// <summary>
        /// Stops movement by calling StopMoving, or, when it was not found, MoveTo with the
        /// creature's own position as the target; invocation errors are logged at debug level and
        /// ignored.
        /// </summary>
        private void StopKvasturMovement()
        {
            if (this.baseAI == null)
            {
                return;
            }

            try
            {
                if (StopMovingMethod != null)
                {
                    StopMovingMethod.Invoke(this.baseAI, null);
                }
                else if (MoveToMethod != null)
                {
                    MoveToMethod.Invoke(
                        this.baseAI,
                        new object[] { 0.1f, this.transform.position, 0f, false });
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogDebug("Kvastur stop movement failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The follow flag is read from the ZDO on every tick, so a change written by Follow or
        /// StayHere takes effect within 0.1 s.
        /// </summary>
        private void UpdateAI()
        {
            if (this.baseAI == null)
            {
                return;
            }

            if (this.IsFollowing())
            {
                this.UpdateFollow();
                return;
            }

            this.UpdatePatrol();
        }

        /// <summary>
        /// When the owner is not among the loaded players this returns without changing anything,
        /// so the last follow target and wander range stay in place.
        /// </summary>
        private void UpdateFollow()
        {
            Player owner = this.FindOwner();
            if (owner == null || this.monsterAI == null)
            {
                return;
            }

            // Sets the wander range to zero while following; UpdatePatrol restores it from config.
            this.baseAI.m_randomMoveRange = 0f;
            this.monsterAI.SetFollowTarget(owner.gameObject);
        }

        /// <summary>
        /// Reapplies the config patrol radius on every tick and clears any follow target before
        /// deciding between returning home and wandering.
        /// </summary>
        private void UpdatePatrol()
        {
            if (this.baseAI != null)
            {
                this.baseAI.m_randomMoveRange = Plugin.PatrolRadius.Value;
            }

            if (this.monsterAI != null)
            {
                this.monsterAI.SetFollowTarget(null);
            }

            // Home is read again from the ZDO, because a previous network owner may have saved a
            // new one after Awake; an unset axis keeps the current home.
            ZDO zdo = this.nview.GetZDO();
            this.homePosition = new Vector3(
                zdo.GetFloat(HOME_X_KEY, this.homePosition.x),
                zdo.GetFloat(HOME_Y_KEY, this.homePosition.y),
                zdo.GetFloat(HOME_Z_KEY, this.homePosition.z));

            // Example: with ReturnDistance 30, a creature 35 units from home walks back, and one
            // 20 units away wanders around home within PatrolRadius.
            if (Vector3.Distance(this.transform.position, this.homePosition) > Plugin.ReturnDistance.Value)
            {
                this.MoveToHome();
                return;
            }

            if (RandomMovementAroundPointMethod != null)
            {
                try
                {
                    RandomMovementAroundPointMethod.Invoke(
                        this.baseAI,
                        new object[] { 0.5f, this.homePosition, Plugin.PatrolRadius.Value, false });
                }
                catch (System.Exception ex)
                {
                    Logger.LogDebug("Kvastur random movement failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Walks toward the cached home; it does nothing when MoveTo was not resolved or the
        /// creature has no BaseAI.
        /// </summary>
        private void MoveToHome()
        {
            if (MoveToMethod == null || this.baseAI == null)
            {
                return;
            }

            try
            {
                MoveToMethod.Invoke(
                    this.baseAI,
                    new object[] { 0.5f, this.homePosition, 2f, true });
            }
            catch (System.Exception ex)
            {
                Logger.LogDebug("Kvastur return movement failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Zero means no owner; it is returned for an unusable view, a missing ZDO, an unset key,
        /// or after HandleDeath clears the owner.
        /// </summary>
        public long GetOwnerID()
        {
            if (this.nview == null || !this.nview.IsValid())
            {
                return 0L;
            }

            ZDO zdo = this.nview.GetZDO();
            if (zdo == null)
            {
                return 0L;
            }

            return zdo.GetLong(OWNER_KEY, 0L);
        }

        /// <summary>
        /// Compares the player's ID with the owner ID stored on the ZDO; a null player is never the
        /// owner.
        /// </summary>
        public bool IsOwner(Player player)
        {
            if (player == null)
            {
                return false;
            }

            return this.GetOwnerID() == player.GetPlayerID();
        }

        /// <summary>
        /// False unless the ZDO holds FOLLOW_KEY = true; an unusable view also gives false.
        /// </summary>
        public bool IsFollowing()
        {
            if (this.nview == null || !this.nview.IsValid())
            {
                return false;
            }

            ZDO zdo = this.nview.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            return zdo.GetBool(FOLLOW_KEY, false);
        }

        /// <summary>
        /// Halts movement and clears the follow target without changing the ZDO, so the next owner
        /// tick resumes following or patrolling according to the stored flag.
        /// </summary>
        public void StopForCommand()
        {
            this.StopKvasturMovement();

            if (this.monsterAI != null)
            {
                this.monsterAI.SetFollowTarget(null);
            }
        }

        /// <summary>
        /// Only the network owner may write the flag; on other peers the call does nothing, and
        /// UpdateFollow applies the change on the next tick.
        /// </summary>
        public void Follow()
        {
            if (this.nview == null || !this.nview.IsValid() || !this.nview.IsOwner())
            {
                return;
            }

            this.nview.GetZDO().Set(FOLLOW_KEY, true);
        }

        /// <summary>
        /// Stores the current position as the new home in both the ZDO and the local field.
        /// </summary>
        public void StayHere()
        {
            if (this.nview == null || !this.nview.IsValid() || !this.nview.IsOwner())
            {
                return;
            }

            Vector3 currentPosition = this.transform.position;
            // The follow flag is cleared along with the new home, so the next tick patrols around
            // this spot.
            this.nview.GetZDO().Set(FOLLOW_KEY, false);
            this.SaveHome(currentPosition);
            this.homePosition = currentPosition;

            if (this.monsterAI != null)
            {
                this.monsterAI.SetFollowTarget(null);
            }
        }

        /// <summary>
        /// Stores the three coordinates as separate float keys, which the readers default axis by
        /// axis.
        /// </summary>
        private void SaveHome(Vector3 position)
        {
            if (this.nview == null || !this.nview.IsValid() || !this.nview.IsOwner())
            {
                return;
            }

            ZDO zdo = this.nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            zdo.Set(HOME_X_KEY, position.x);
            zdo.Set(HOME_Y_KEY, position.y);
            zdo.Set(HOME_Z_KEY, position.z);
        }

        /// <summary>
        /// Sets the local hold that FixedUpdate keeps applying until EndTrading or the store
        /// closing clears it.
        /// </summary>
        public void BeginTrading()
        {
            this.trading = true;
            this.StopKvasturMovement();

            if (this.monsterAI != null)
            {
                this.monsterAI.SetFollowTarget(null);
            }
        }

        public void EndTrading()
        {
            this.trading = false;
        }

        public bool IsTrading()
        {
            return this.trading;
        }

        /// <summary>
        /// Marks the companion dead and unowned on the ZDO if this peer owns it, and tells the
        /// owner if the owner is the local player.
        /// </summary>
        public void HandleDeath()
        {
            if (this.deathHandled)
            {
                return;
            }

            this.deathHandled = true;

            // The owner has to be found before OWNER_KEY is reset to 0, because FindOwner reads
            // that key.
            Player owner = this.FindOwner();

            if (this.nview != null && this.nview.IsValid() && this.nview.IsOwner())
            {
                ZDO zdo = this.nview.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(DEAD_KEY, true);
                    zdo.Set(OWNER_KEY, 0L);
                    zdo.Set(FOLLOW_KEY, false);
                }
            }

            // Player.Message is not stopped by the Message patch, because players carry no
            // KvasturCompanion.
            if (owner != null && owner == Player.m_localPlayer)
            {
                owner.Message(MessageHud.MessageType.Center, Plugin.DEATH_TEXT);
            }

            Logger.LogInfo("Kvastur companion died; magical ownership cleared.");
        }

        /// <summary>
        /// Turns the companion back into a contract item: it checks that the local player is the
        /// registered owner, that this peer owns the ZDO and that the prefab exists, adds the item,
        /// and only then destroys the networked object, so a full inventory leaves the companion in
        /// place.
        /// </summary>
        public void Retrieve()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (!this.IsOwner(player))
            {
                player.Message(MessageHud.MessageType.Center, Plugin.NOT_OWNER);
                return;
            }

            // Returns without a message when the player owns the companion but this peer does not
            // own its ZDO.
            if (this.nview == null || !this.nview.IsValid() || !this.nview.IsOwner())
            {
                return;
            }

            // The item is looked up in ObjectDB first and then in Jotunn's prefab registry.
            GameObject contract = ObjectDB.instance.GetItemPrefab(Plugin.CONTRACT_PREFAB);
            if (contract == null)
            {
                contract = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Plugin.CONTRACT_PREFAB);
            }

            if (contract == null)
            {
                Logger.LogError("Kvastur contract prefab not found.");
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            if (!inventory.AddItem(contract, 1))
            {
                player.Message(MessageHud.MessageType.Center, Plugin.INVENTORY_FULL);
                return;
            }

            player.Message(MessageHud.MessageType.Center, Plugin.RETRIEVED_TEXT);
            ZNetScene.instance.Destroy(this.gameObject);
        }

        /// <summary>
        /// Linear scan of the loaded players; null when there is no owner ID or the owner is not
        /// loaded.
        /// </summary>
        private Player FindOwner()
        {
            long ownerID = this.GetOwnerID();
            if (ownerID == 0L)
            {
                return null;
            }

            foreach (Player current in Player.GetAllPlayers())
            {
                if (current != null && current.GetPlayerID() == ownerID)
                {
                    return current;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first companion found whose stored owner matches; with 0 that is the first
        /// companion with no owner.
        /// </summary>
        public static KvasturCompanion FindOwned(long ownerID)
        {
            foreach (KvasturCompanion current in Object.FindObjectsOfType<KvasturCompanion>())
            {
                if (current != null && current.GetOwnerID() == ownerID)
                {
                    return current;
                }
            }

            return null;
        }
        /// <summary>
        /// Borrows the Boar's tame pet effect through reflection and keeps it in static fields that
        /// all companions share.
        /// </summary>
        public static class KvasturPetEffect
        {
        /// <summary>
        /// Filled lazily by Initialize; each may remain null if a reflection step fails.
        /// </summary>
        private static object petEffect;
        private static MethodInfo createMethod;
        private static FieldInfo effectPrefabsField;

        /// <summary>
        /// Plays the borrowed effect with its sound muted: every AudioSource in the effect prefabs
        /// is muted and set to volume 0 before Create, and the saved values are put back in a
        /// finally block, so the prefab assets are restored even if Create throws.
        /// </summary>
        public static void Create(Vector3 position, Quaternion rotation)
        {
            try
            {
                // Initialize runs again on each call while the effect or its Create method is
                // still missing.
                if (petEffect == null || createMethod == null)
                {
                    Initialize();
                }

                // effectPrefabsField is checked separately because Initialize can set petEffect
                // and then stop early.
                if (petEffect == null || createMethod == null || effectPrefabsField == null)
                {
                    return;
                }

                System.Array effectPrefabs = effectPrefabsField.GetValue(petEffect) as System.Array;
                if (effectPrefabs == null || effectPrefabs.Length == 0)
                {
                    return;
                }

                // Each entry keeps the source with its enabled, mute and volume values as they
                // were before muting.
                System.Collections.Generic.List<(AudioSource source, bool enabled, bool mute, float volume)> savedAudio =
                    new System.Collections.Generic.List<(AudioSource source, bool enabled, bool mute, float volume)>();

                foreach (object effectPrefab in effectPrefabs)
                {
                    if (effectPrefab == null)
                    {
                        continue;
                    }

                    FieldInfo prefabField = AccessTools.Field(effectPrefab.GetType(), "m_prefab");
                    if (prefabField == null)
                    {
                        continue;
                    }

                    GameObject prefab = prefabField.GetValue(effectPrefab) as GameObject;
                    if (prefab == null)
                    {
                        continue;
                    }

                    // The true argument also collects sources on inactive children.
                    AudioSource[] audioSources = prefab.GetComponentsInChildren<AudioSource>(true);
                    foreach (AudioSource source in audioSources)
                    {
                        if (source == null)
                        {
                            continue;
                        }

                        savedAudio.Add((source, source.enabled, source.mute, source.volume));
                        source.mute = true;
                        source.volume = 0f;
                    }
                }

                try
                {
                    // Arguments follow the signature resolved in Initialize: position, rotation,
                    // no parent transform, then 1f, -1 and a default ZDOID.
                    createMethod.Invoke(
                        petEffect,
                        new object[]
                        {
                            position,
                            rotation,
                            null,
                            1f,
                            -1,
                            default(ZDOID)
                        });
                }
                finally
                {
                    foreach ((AudioSource source, bool enabled, bool mute, float volume) in savedAudio)
                    {
                        if (source == null)
                        {
                            continue;
                        }

                        source.enabled = enabled;
                        source.mute = mute;
                        source.volume = volume;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogDebug("Kvastur pet effect failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the Boar prefab through the scene, then through Jotunn, and reads its Tameable pet
        /// effect and that effect's Create method; each failed step returns early and leaves the
        /// later statics null.
        /// </summary>
        private static void Initialize()
        {
            GameObject boarPrefab = null;
            if (ZNetScene.instance != null)
            {
                boarPrefab = ZNetScene.instance.GetPrefab("Boar");
            }

            if (boarPrefab == null)
            {
                boarPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Boar");
            }

            if (boarPrefab == null)
            {
                return;
            }

            // Looked up by type name.
            Component tameable = boarPrefab.GetComponent("Tameable");
            if (tameable == null)
            {
                return;
            }

            FieldInfo effectField = AccessTools.Field(tameable.GetType(), "m_petEffect");
            if (effectField == null)
            {
                return;
            }

            petEffect = effectField.GetValue(tameable);
            if (petEffect == null)
            {
                return;
            }

            effectPrefabsField = AccessTools.Field(petEffect.GetType(), "m_effectPrefabs");
            if (effectPrefabsField == null)
            {
                return;
            }

            createMethod = AccessTools.Method(
                petEffect.GetType(),
                "Create",
                new System.Type[]
                {
                    typeof(Vector3),
                    typeof(Quaternion),
                    typeof(Transform),
                    typeof(float),
                    typeof(int)
                    , typeof(ZDOID)
                });
        }
        }
    }

    /// <summary>
    /// Runs before Character.OnDeath for every character and acts only when a KvasturCompanion is
    /// attached.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class KvasturDeathPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance)
        {
            if (__instance == null)
            {
                return;
            }

            KvasturCompanion companion = __instance.GetComponent<KvasturCompanion>();
            if (companion == null)
            {
                return;
            }

            companion.HandleDeath();
        }
    }

    /// <summary>
    /// Returning false skips the original Message, so messages sent to a companion character are
    /// dropped while all other characters behave as before.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Message", new System.Type[] { typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite), typeof(bool) })]
    public static class KvasturCharacterMessagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Character __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            return __instance.GetComponent<KvasturCompanion>() == null;
        }
    }

    /// <summary>
    /// Same filter for the single-text Say overload: a companion's trader never speaks.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "Say", new System.Type[] { typeof(string), typeof(string) })]
    public static class KvasturTraderSayStringPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Trader __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            return __instance.GetComponent<KvasturCompanion>() == null;
        }
    }
    /// <summary>
    /// Same filter for the overload that takes a list of texts.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "Say", new System.Type[] { typeof(System.Collections.Generic.List<string>), typeof(string) })]
    public static class KvasturTraderSayListPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Trader __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            return __instance.GetComponent<KvasturCompanion>() == null;
        }
    }

    /// <summary>
    /// After each purchase from a companion's trader, the feedback component is added on first use
    /// and reused afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "OnBought")]
    public static class KvasturBoughtEffectPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Trader __instance, Trader.TradeItem item)
        {
            if (__instance == null || item == null || item.m_prefab == null)
            {
                return;
            }

            if (__instance.GetComponent<KvasturCompanion>() == null)
            {
                return;
            }

            KvasturPurchaseFeedback feedback = __instance.GetComponent<KvasturPurchaseFeedback>();
            if (feedback == null)
            {
                feedback = __instance.gameObject.AddComponent<KvasturPurchaseFeedback>();
            }

            feedback.Queue();
        }
    }

    /// <summary>
    /// Defers the purchase effect to LateUpdate; several Queue calls in one frame give one effect,
    /// placed half a unit above the companion.
    /// </summary>
    public class KvasturPurchaseFeedback : MonoBehaviour
    {
        private bool queued;

        public void Queue()
        {
            this.queued = true;
        }

        private void LateUpdate()
        {
            if (!this.queued)
            {
                return;
            }

            // Cleared first so one queued purchase plays at most one effect.
            this.queued = false;
            KvasturCompanion companion = this.GetComponent<KvasturCompanion>();
            if (companion == null)
            {
                return;
            }

            KvasturCompanion.KvasturPetEffect.Create(
                companion.transform.position + Vector3.up * 0.5f,
                companion.transform.rotation);
        }
    }

    /// <summary>
    /// Before KvasturInteractable.Interact, only for the local player: the original is skipped when
    /// KvasturInputController.SuppressInteractThisFrame returns true, and other users pass through
    /// unchanged.
    /// </summary>
    [HarmonyPatch(typeof(KvasturInteractable), "Interact")]
    public static class KvasturControllerCyclePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Humanoid user)
        {
            if (user == null || user != Player.m_localPlayer)
            {
                return true;
            }

            return !KvasturInputController.SuppressInteractThisFrame();
        }
    }
}
