/*
 * On the host, a fixed set of creature attacks dig into terrain with the antler pickaxe's digg_v3
 * terrain operation, resized by a configured strength. The melee and area prefixes attach digg_v3
 * to the attacking weapon. Qualifying SpawnOnHitTerrain calls then pass the gates in
 * CreatureTerrainSpawnPatch before the unpatched body runs through a reverse patch. While that
 * body runs, thread-static tracking lets the TerrainOp Awake prefix resize the operation, the
 * Settings serializer append the resized values, and the ApplyOperation postfix count applied
 * operations. Each patch is skipped unless Initialize enabled the system before patching.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout {
    internal static class TerrainImpactSystem {
        internal const int DefaultStrength = 3;
        private static ConfigEntry<int> _strength;
        /// <summary>
        /// Falls back to 3 before BindSettings runs, and clamps the configured value into 1..20, so
        /// an edited value of 25 acts as 20 and 0 acts as 1.
        /// </summary>
        internal static int Strength => _strength == null ? DefaultStrength : Math.Min(20,Math.Max(1,_strength.Value));
        internal const float Radius = 1.5f;
        internal const float Cooldown = 10f;
        internal const bool StoneDrops = false;
        internal static ManualLogSource Log;
        internal static bool Enabled;
        private static bool _debug;

        internal static void Initialize(ManualLogSource log, bool debug, ConfigFile config){
            Log=log;_debug=debug;
            bool configured=BindSettings(config);
            // A separately installed terrain-impact plugin turns this integrated copy off even
            // when the config enables it, so the two never both dig.
            bool standalone=Chainloader.PluginInfos.ContainsKey("EvdeZo.TerrainImpact");
            // Every patch's HarmonyPrepare reads this flag, so Initialize must run before Harmony
            // applies the patches, or nothing is patched.
            Enabled=configured && !standalone;
            if(standalone)Log.LogWarning("Standalone Terrain Impact detected; integrated terrain impacts disabled to avoid duplicate edits.");
            else if(!Enabled)Log.LogInfo("Integrated terrain impacts disabled by config.");
            else Log.LogInfo("Bifrost terrain impacts enabled: strength="+Strength+", radius=1.5m, global cooldown=10s, stone drops=false.");
        }

        /// <summary>
        /// Returns the Enabled setting and keeps the Strength entry for the Strength property to
        /// read later.
        /// </summary>
        internal static bool BindSettings(ConfigFile config){
            ConfigEntry<bool> enabled=config.Bind("Terrain Impact","Enabled",true,"Enable integrated creature terrain impacts. Restart Valheim after changing this setting; existing terrain edits are not undone.");
            _strength=config.Bind("Terrain Impact","Strength",DefaultStrength,new ConfigDescription("Terrain deformation strength; defaults to 3. Host/server setting controls future impacts.",new AcceptableValueRange<int>(1,20)));
            return enabled.Value;
        }

        internal static void DebugInfo(string message){if(_debug)Log.LogInfo(message);}
        internal static bool IsHostReady(){return ZNet.instance!=null && ZNet.instance.IsServer();}

        /// <summary>
        /// Returns the attack's bare prefab name when the creature's network prefab and the
        /// weapon's attack name and type form one of the listed pairs, and null otherwise. Anything
        /// in the DeepNorth biome never qualifies.
        /// </summary>
        internal static string QualifyingAttack(Character character,ItemDrop.ItemData weapon){
            if(character != null && WorldGenerator.instance!=null && WorldGenerator.instance.GetBiome(character.transform.position)==Heightmap.Biome.DeepNorth)return null;
            if(character==null || weapon==null || weapon.m_shared==null)return null;
            if(weapon.m_shared.m_attack==null)return null;
            string attack=weapon.m_dropPrefab!=null?weapon.m_dropPrefab.name:null;
            if(attack==null)return null;
            // Strips the 7-character "(Clone)" suffix, so "lox_stomp(Clone)" compares as
            // "lox_stomp".
            if(attack.EndsWith("(Clone)",StringComparison.Ordinal))attack=attack.Substring(0,attack.Length-7);
            ZNetView view=character.GetComponent<ZNetView>();
            ZDO zdo=view!=null?view.GetZDO():null;
            if(zdo==null)return null;
            // The creature is identified by the prefab hash stored in its ZDO, compared with the
            // stable hash of each listed creature name.
            int prefab=zdo.GetPrefab();
            Attack.AttackType type=weapon.m_shared.m_attack.m_attackType;
            if(type==Attack.AttackType.Vertical){
                if(prefab=="Troll".GetStableHashCode() && (attack=="troll_groundslam" || attack=="troll_log_swing_v"))return attack;
                if(prefab=="Troll_Summoned".GetStableHashCode() && (attack=="troll_summoned_groundslam" || attack=="troll_summoned_log_swing_v"))return attack;
                if(prefab=="GoblinBrute".GetStableHashCode() && attack=="GoblinBrute_RageAttack")return attack;
            }
            if(type==Attack.AttackType.Area){
                if(prefab=="Lox".GetStableHashCode() && attack=="lox_stomp")return attack;
                if(prefab=="SeekerBrute".GetStableHashCode() && attack=="SeekerBrute_groundslam")return attack;
                if(prefab=="Abomination".GetStableHashCode() && attack=="Abomination_attack3")return attack;
            }
            return null;
        }

        internal static string Position(Vector3 point){return string.Format("({0:F1}, {1:F1}, {2:F1})",point.x,point.y,point.z);}

        /// <summary>
        /// Strength only widens the dig above 16: strength 3 gives 1.5 m, while strength 20 gives
        /// 1.5 + 4 × 0.5 = 3.5 m.
        /// </summary>
        internal static float DigRadius(){float requested=Radius+UnityEngine.Mathf.Max(0,Strength-16)*.5f;return requested;}
        /// <summary>
        /// The access check uses one metre more than the dig radius, matching the paint radius set
        /// in ConfigureNativeOperation.
        /// </summary>
        internal static float OperationRadius(){return DigRadius()+1f;}
    }

    [HarmonyPatch(typeof(Attack),"DoMeleeAttack")]
    internal static class CreatureImpactPreparePatch {
        /// <summary>
        /// Keeps the missing-pickaxe error to one log line per session instead of one per attack.
        /// </summary>
        private static bool _reportedMissingPickaxe;

        [HarmonyPrepare]
        private static bool Prepare(){return TerrainImpactSystem.Enabled;}

        [HarmonyPrefix]
        private static void Prefix(Attack __instance,Humanoid ___m_character){
            if(!TerrainImpactSystem.IsHostReady())return;
            ItemDrop.ItemData weapon=__instance.GetWeapon();
            string attack=TerrainImpactSystem.QualifyingAttack(___m_character,weapon);
            if(attack==null)return;
            // The swing is registered before the m_hitTerrain check, so the one-dent rule covers
            // it either way. The finalizer clears it when DoMeleeAttack ends.
            CreatureTerrainSpawnPatch.BeginMelee(__instance);
            TerrainImpactSystem.DebugInfo("Qualifying "+attack+" triggered near "+TerrainImpactSystem.Position(___m_character.transform.position)+".");
            // With m_hitTerrain off the swing never reaches SpawnOnHitTerrain, so attaching the
            // operation would have no effect.
            if(!__instance.m_hitTerrain){TerrainImpactSystem.Log.LogWarning(attack+" has m_hitTerrain=false; no terrain operation will be attempted.");return;}
            AttachPickaxeTerrain(weapon);
        }

        /// <summary>
        /// Runs even when DoMeleeAttack throws, so a failed swing cannot leave the one-dent state
        /// set for the next attack. The exception is passed through unchanged.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception,Attack __instance){CreatureTerrainSpawnPatch.EndMelee(__instance);return __exception;}

        /// <summary>
        /// Writes onto the weapon's shared data only when it has no terrain prefab yet. An existing
        /// prefab, such as the Summoned Troll's own terrain-hit effect, is kept.
        /// </summary>
        internal static void AttachPickaxeTerrain(ItemDrop.ItemData weapon){
            if(weapon.m_shared.m_spawnOnHitTerrain!=null)return;
            GameObject terrain=GetPickaxeTerrain();
            if(terrain==null)return;
            weapon.m_shared.m_spawnOnHitTerrain=terrain;
            TerrainImpactSystem.DebugInfo("Attached vanilla PickaxeAntler terrain operation digg_v3 to "+(weapon.m_dropPrefab!=null?weapon.m_dropPrefab.name:"unknown attack")+".");
        }

        internal static GameObject GetPickaxeTerrain(){
            GameObject pickaxePrefab=ObjectDB.instance!=null?ObjectDB.instance.GetItemPrefab("PickaxeAntler"):null;
            ItemDrop itemDrop=pickaxePrefab!=null?pickaxePrefab.GetComponent<ItemDrop>():null;
            GameObject terrain=itemDrop!=null?itemDrop.m_itemData.m_shared.m_spawnOnHitTerrain:null;
            // The pickaxe's prefab must be named exactly digg_v3 and carry a TerrainOp. Otherwise
            // null is returned and callers skip the dig.
            if(terrain==null || terrain.name!="digg_v3" || terrain.GetComponent<TerrainOp>()==null){
                if(!_reportedMissingPickaxe){TerrainImpactSystem.Log.LogError("Could not obtain the vanilla PickaxeAntler digg_v3 TerrainOp; creature terrain impact is disabled.");_reportedMissingPickaxe=true;}
                return null;
            }
            return terrain;
        }
    }

    [HarmonyPatch(typeof(Attack),"SpawnOnHitTerrain")]
    internal static class CreatureTerrainSpawnPatch {
        /// <summary>
        /// The cooldown is tied to the ZNet instance it was measured on. A new instance resets it
        /// to 0, so time from an earlier session cannot block the next one.
        /// </summary>
        private static ZNet _world;
        private static double _nextAllowedAt;
        /// <summary>
        /// These per-thread flags carry state from the prefix to the postfix, the TerrainOp and
        /// serialization hooks, and the ApplyOperation counter during one native call.
        /// </summary>
        [ThreadStatic] private static bool _tracking;
        [ThreadStatic] private static int _operationCalls;
        [ThreadStatic] private static Attack _activeMeleeAttack;
        [ThreadStatic] private static bool _meleeImpactConsumed;

        [HarmonyPrepare]
        private static bool Prepare(){return TerrainImpactSystem.Enabled;}

        internal static void BeginMelee(Attack attack){_activeMeleeAttack=attack;_meleeImpactConsumed=false;}
        /// <summary>
        /// Clears state only for the attack that set it, so a finishing call for a different attack
        /// leaves the current swing alone.
        /// </summary>
        internal static void EndMelee(Attack attack){if(_activeMeleeAttack!=attack)return;_activeMeleeAttack=null;_meleeImpactConsumed=false;}

        /// <summary>
        /// Takes over each qualifying SpawnOnHitTerrain call on the host. Gates are checked in
        /// order: one dent per melee swing, then the global cooldown, then the digg_v3 prefab, then
        /// private-area access. When every gate passes, the unpatched body runs with tracking on
        /// and the original is skipped. __state tells the postfix and finalizer whether this call
        /// took ownership.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Vector3 hitPoint,GameObject prefab,Character character,float __3,ItemDrop.ItemData weapon,ItemDrop.ItemData __5,bool __6,ref GameObject __result,out bool __state){
            // Any early return below leaves __state false, so the postfix and finalizer leave the
            // tracking state alone.
            __state=false;
            if(!TerrainImpactSystem.IsHostReady())return true;
            string attack=TerrainImpactSystem.QualifyingAttack(character,weapon);
            if(attack==null)return true;
            // Summoned Troll keeps its vanilla terrain-hit effect; the
            // terrain-dig operation is added separately.
            if(prefab!=null && prefab.name!="digg_v3" && attack.StartsWith("troll_summoned_",StringComparison.Ordinal))return true;
            if(!ReferenceEquals(_world,ZNet.instance)){_world=ZNet.instance;_nextAllowedAt=0;}
            double now=ZNet.instance.GetTimeSeconds();
            TerrainImpactSystem.DebugInfo("Qualifying creature terrain contact at "+TerrainImpactSystem.Position(hitPoint)+".");
            // Only melee swings registered by BeginMelee have this limit. Area attacks and calls
            // outside a swing pass to the cooldown check.
            if(_activeMeleeAttack!=null && _meleeImpactConsumed){
                TerrainImpactSystem.DebugInfo("Terrain deformation rejected: this melee attack already made one dent.");
                __result=null;return false;
            }
            // Rejections set a null result and skip the original, so no terrain-hit object is
            // spawned for that contact.
            if(now < _nextAllowedAt){
                TerrainImpactSystem.DebugInfo("Terrain deformation rejected: global cooldown active ("+((_nextAllowedAt-now).ToString("F1"))+"s remaining) at "+TerrainImpactSystem.Position(hitPoint)+".");
                __result=null;return false;
            }
            if(prefab==null || prefab.name!="digg_v3"){TerrainImpactSystem.Log.LogWarning("Creature terrain contact did not carry digg_v3; operation skipped.");__result=null;return false;}
            // Access is checked over the operation radius rather than the dig radius. At strength
            // 3 that covers 2.5 m around the hit point.
            if(!PrivateArea.CheckAccess(hitPoint,TerrainImpactSystem.OperationRadius(),true,false)){
                TerrainImpactSystem.Log.LogWarning("Configured impact radius fails private-area access at "+TerrainImpactSystem.Position(hitPoint)+".");
                __result=null;return false;
            }
            TerrainOp operation=prefab.GetComponentInChildren<TerrainOp>();
            // This second check only logs a warning. The strike still goes to the native body,
            // which may refuse it on its own.
            if(operation!=null){
                bool accessAllowed=PrivateArea.CheckAccess(hitPoint,operation.GetRadius(),false,false);
                bool noBuild=Location.IsInsideNoBuildLocation(hitPoint);
                if(!accessAllowed || noBuild)TerrainImpactSystem.Log.LogWarning("Native terrain gate at "+TerrainImpactSystem.Position(hitPoint)+": accessAllowed="+accessAllowed+", noBuildLocation="+noBuild+"; Valheim may reject this strike.");
            }
            // Tracking must be on before the native body runs, because the TerrainOp Awake prefix,
            // the serializer and the ApplyOperation counter all read it during that call.
            _operationCalls=0;_tracking=true;__state=true;
            // The reverse-patched copy runs the body without this prefix, so it does not re-enter
            // the gates. Returning false afterwards keeps the patched original from running a
            // second time.
            __result=CreatureNativeTerrainSpawnPatch.SpawnOriginal(hitPoint,prefab,character,__3,weapon,__5,__6);
            return false;
        }

        /// <summary>
        /// Harmony runs this even though the prefix skipped the original. It only acts when the
        /// prefix took ownership.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Vector3 hitPoint,GameObject __result,bool __state){
            if(!__state)return;
            _tracking=false;
            // The cooldown starts and the swing is consumed only when ApplyOperation saw a digg_v3
            // operation. A contact the game refused leaves both free. Accepted at time 100, the
            // next dig is allowed at 110.
            if(_operationCalls>0){
                if(_activeMeleeAttack!=null)_meleeImpactConsumed=true;
                _nextAllowedAt=ZNet.instance.GetTimeSeconds()+TerrainImpactSystem.Cooldown;
                TerrainImpactSystem.DebugInfo("Terrain deformation accepted at "+TerrainImpactSystem.Position(hitPoint)+"; global cooldown started.");
                TerrainImpactSystem.DebugInfo("Native terrain operation invoked ("+_operationCalls+" overlapping terrain compiler(s)).");
            } else {
                TerrainImpactSystem.Log.LogWarning("No native terrain operation was invoked at "+TerrainImpactSystem.Position(hitPoint)+"; nativeResult="+(__result!=null?"created":"null")+"; cooldown remains available.");
            }
            _operationCalls=0;
        }

        /// <summary>
        /// Resets tracking when the native call throws, so later unrelated TerrainOp work is not
        /// resized or counted.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception,bool __state){if(__state){_tracking=false;_operationCalls=0;}return __exception;}

        internal static void NoteNativeOperation(TerrainOp operation){
            // Matches by prefix because instantiated objects carry a "(Clone)" suffix on the
            // prefab name.
            if(_tracking && operation!=null && operation.gameObject.name.StartsWith("digg_v3",StringComparison.Ordinal))_operationCalls++;
        }
        /// <summary>
        /// Tells the serializer whether the settings being written belong to a digg_v3 operation
        /// created during a tracked call.
        /// </summary>
        internal static bool IsConfiguredCreatureOperation(TerrainOp.Settings settings,GameObject prefab){
            return _tracking && settings!=null && prefab!=null && prefab.name.StartsWith("digg_v3",StringComparison.Ordinal);
        }
        /// <summary>
        /// Resizes only digg_v3 operations created while a qualifying call is tracked. Other
        /// TerrainOps, including player pickaxe digs outside that call, are left as they are.
        /// </summary>
        internal static void ConfigureNativeOperation(TerrainOp operation){
            if(!_tracking || operation==null || operation.m_settings==null || !operation.gameObject.name.StartsWith("digg_v3",StringComparison.Ordinal))return;
            float dig=TerrainImpactSystem.DigRadius();
            // Lowers the terrain by half a metre per strength point: strength 3 gives -1.5 m, and
            // strength 20 gives -10 m.
            operation.m_settings.m_raiseDelta=-.5f*TerrainImpactSystem.Strength;
            operation.m_settings.m_raiseRadius=dig;operation.m_settings.m_paintRadius=dig+1;
            operation.m_spawnOnPlaced=null;
            TerrainImpactSystem.DebugInfo("Configured creature dig: strength="+TerrainImpactSystem.Strength+", targetDelta="+operation.m_settings.m_raiseDelta.ToString("F1")+"m, digRadius="+dig.ToString("F1")+"m, stoneDrops="+TerrainImpactSystem.StoneDrops+".");
        }
    }

    // A reverse patch lets the host run the native body after taking
    // ownership of the contact.
    [HarmonyPatch(typeof(Attack),"SpawnOnHitTerrain")]
    internal static class CreatureNativeTerrainSpawnPatch {
        [HarmonyPrepare]
        private static bool Prepare(){return TerrainImpactSystem.Enabled;}

        /// <summary>
        /// NoInlining keeps callers from inlining this stub before Harmony replaces its body with
        /// the original SpawnOnHitTerrain. The throw is only reached if that replacement did not
        /// happen.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HarmonyReversePatch(HarmonyReversePatchType.Original)]
        internal static GameObject SpawnOriginal(Vector3 hitPoint,GameObject prefab,Character character,float hitNoise,ItemDrop.ItemData weapon,ItemDrop.ItemData ammo,bool randomRotation){
            throw new NotSupportedException("Bifrost native terrain-spawn reverse patch was not applied.");
        }
    }

    [HarmonyPatch(typeof(Attack),"SpawnOnHitTerrain")]
    internal static class SummonedTrollTerrainEffectPatch {
        /// <summary>
        /// Adds a separate digg_v3 call after a Summoned Troll's own terrain-hit prefab. That call
        /// passes through the gating prefix like any other.
        /// </summary>
        private static readonly MethodInfo SpawnOnHitTerrain=AccessTools.Method(typeof(Attack),"SpawnOnHitTerrain");
        [HarmonyPrepare]
        private static bool Prepare(){return TerrainImpactSystem.Enabled;}

        [HarmonyPostfix]
        private static void Postfix(Vector3 hitPoint,GameObject prefab,Character character,float __3,ItemDrop.ItemData weapon,ItemDrop.ItemData __5,bool __6){
            // Returning early for digg_v3 stops the reflected call below from re-entering this
            // postfix and spawning another dig.
            if(!TerrainImpactSystem.IsHostReady() || prefab==null || prefab.name=="digg_v3")return;
            string attack=TerrainImpactSystem.QualifyingAttack(character,weapon);
            if(attack==null || !attack.StartsWith("troll_summoned_",StringComparison.Ordinal))return;
            GameObject terrain=CreatureImpactPreparePatch.GetPickaxeTerrain();
            if(terrain==null || SpawnOnHitTerrain==null)return;
            TerrainImpactSystem.DebugInfo("Summoned Troll "+attack+" kept native terrain-hit prefab "+prefab.name+"; adding digg_v3 at "+TerrainImpactSystem.Position(hitPoint)+".");
            try{
                // Passes the same hit point, noise, weapon, ammo and rotation flag, but with the
                // pickaxe's terrain operation as the prefab. Errors from inside the game method
                // are logged, not rethrown.
                SpawnOnHitTerrain.Invoke(null,new object[]{hitPoint,terrain,character,__3,weapon,__5,__6});
            }catch(TargetInvocationException exception){
                TerrainImpactSystem.Log.LogError("Summoned Troll terrain dig failed: "+exception.InnerException);
            }
        }
    }

    [HarmonyPatch(typeof(TerrainOp),"Awake")]
    internal static class CreatureTerrainOperationConfigurePatch {
        [HarmonyPrepare]
        private static bool Prepare(){return TerrainImpactSystem.Enabled;}

        [HarmonyPrefix]
        private static void Prefix(TerrainOp __instance){
            // Runs before TerrainOp's own Awake, so that method sees the resized settings.
            CreatureTerrainSpawnPatch.ConfigureNativeOperation(__instance);
        }
    }

    [HarmonyPatch(typeof(TerrainOp.Settings),"Serialize")]
    internal static class CreatureTerrainSettingsSerializePatch {
        /// <summary>
        /// Fixed tag written ahead of the three extra floats, so the reader can tell an extended
        /// package from one holding only the normal fields.
        /// </summary>
        internal const int Marker=0x54494D50;

        [HarmonyPrepare]
        private static bool Prepare(){return TerrainImpactSystem.Enabled;}

        [HarmonyPostfix]
        private static void Postfix(TerrainOp.Settings __instance,ZPackage __0,GameObject __1){
            // Only settings for a digg_v3 operation created during a tracked call get the extra
            // block. All other serialized settings are unchanged.
            if(!CreatureTerrainSpawnPatch.IsConfiguredCreatureOperation(__instance,__1))return;
            // Writes 16 bytes after the normal fields: the int marker, then raise delta, raise
            // radius and paint radius.
            __0.Write(Marker);
            __0.Write(__instance.m_raiseDelta);__0.Write(__instance.m_raiseRadius);__0.Write(__instance.m_paintRadius);
        }
    }

    [HarmonyPatch(typeof(TerrainOp.Settings),"Deserialize")]
    internal static class CreatureTerrainSettingsDeserializePatch {
        /// <summary>
        /// MemberwiseClone is protected on object, so it is reached through reflection.
        /// </summary>
        private static readonly MethodInfo CloneMethod=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic);
        [HarmonyPrepare]
        private static bool Prepare(){return TerrainImpactSystem.Enabled;}

        [HarmonyPostfix]
        private static void Postfix(ZPackage __0,ref TerrainOp.Settings __result){
            // Needs at least the 16 bytes of marker and three floats after the normal fields. A
            // shorter remainder is treated as no extra block.
            if(__result==null || __0.Size()-__0.GetPos()<16)return;
            int start=__0.GetPos();
            // Without the marker the read position is restored, so later readers of the package
            // see it unchanged.
            if(__0.ReadInt()!=CreatureTerrainSettingsSerializePatch.Marker){__0.SetPos(start);return;}
            float raise=__0.ReadSingle(),raiseRadius=__0.ReadSingle(),paintRadius=__0.ReadSingle();
            // Rejects NaN or out-of-range values and keeps the deserialized settings. Values from
            // any strength from 1 to 20, such as delta -10 with radii 3.5 and 4.5, fall inside
            // these bounds.
            if(CloneMethod==null || float.IsNaN(raise) || float.IsNaN(raiseRadius) || float.IsNaN(paintRadius) || raise>-.5f || raise<-49.5f || raiseRadius<.5f || raiseRadius>81.5f || paintRadius<1.5f || paintRadius>82.5f){TerrainImpactSystem.Log.LogError("Invalid creature terrain settings in RPC; vanilla settings retained.");return;}
            // The received values go onto a shallow copy, so the instance returned by the original
            // method is left unmodified.
            TerrainOp.Settings copy=(TerrainOp.Settings)CloneMethod.Invoke(__result,null);
            copy.m_raiseDelta=raise;copy.m_raiseRadius=raiseRadius;copy.m_paintRadius=paintRadius;
            __result=copy;
        }
    }

    [HarmonyPatch(typeof(TerrainComp),nameof(TerrainComp.ApplyOperation))]
    internal static class TerrainOperationObservedPatch {
        [HarmonyPrepare]
        private static bool Prepare(){return TerrainImpactSystem.Enabled;}

        /// <summary>
        /// Counts each applied digg_v3 operation so the spawn postfix can tell whether the game
        /// actually carried out the dig.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(TerrainOp modifier){CreatureTerrainSpawnPatch.NoteNativeOperation(modifier);}
    }

    // Area attacks use the attack's configured dimensions to find a terrain
    // contact and receive the same gates as melee contacts.
    [HarmonyPatch(typeof(Attack),"DoAreaAttack")]
    internal static class CreatureAreaImpactPatch {
        /// <summary>
        /// Looked up by name. The postfix logs an error and skips the dig if either method is
        /// missing.
        /// </summary>
        private static readonly MethodInfo GetAttackOrigin=AccessTools.Method(typeof(Attack),"GetAttackOrigin");
        private static readonly MethodInfo SpawnOnHitTerrain=AccessTools.Method(typeof(Attack),"SpawnOnHitTerrain");

        [HarmonyPrepare]
        private static bool Prepare(){return TerrainImpactSystem.Enabled;}
        /// <summary>
        /// Attaches digg_v3 to a qualifying area weapon before DoAreaAttack runs. It does not
        /// register a melee swing, so area attacks are limited by the cooldown rather than by the
        /// one-dent rule.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Attack __instance,Humanoid ___m_character){
            if(!TerrainImpactSystem.IsHostReady())return;
            ItemDrop.ItemData weapon=__instance.GetWeapon();
            string attack=TerrainImpactSystem.QualifyingAttack(___m_character,weapon);
            if(attack==null)return;
            CreatureImpactPreparePatch.AttachPickaxeTerrain(weapon);
            TerrainImpactSystem.DebugInfo("Qualifying "+attack+" area attack triggered near "+TerrainImpactSystem.Position(___m_character.transform.position)+".");
        }
        [HarmonyPostfix]
        private static void Postfix(Attack __instance,Humanoid ___m_character){
            if(!TerrainImpactSystem.IsHostReady())return;
            ItemDrop.ItemData weapon=__instance.GetWeapon();
            // Skips when no terrain prefab could be attached, for example when the pickaxe
            // operation was not found.
            if(TerrainImpactSystem.QualifyingAttack(___m_character,weapon)==null || weapon.m_shared.m_spawnOnHitTerrain==null)return;
            if(GetAttackOrigin==null || SpawnOnHitTerrain==null){TerrainImpactSystem.Log.LogError("Required native Attack method missing; area terrain operation skipped.");return;}
            Transform origin=(Transform)GetAttackOrigin.Invoke(__instance,null);
            if(origin==null)return;
            Transform character=___m_character.transform;
            // Centre of the attack: up by the attack height, forward by the range and sideways by
            // the offset from the attack origin, all measured along the creature's facing.
            Vector3 center=origin.position+Vector3.up*__instance.m_attackHeight+character.forward*__instance.m_attackRange+character.right*__instance.m_attackOffset;
            float width=__instance.m_attackRayWidth;
            // A downward ray seeks the nearest terrain collider around the
            // attack center; the terrain operation starts at that point.
            RaycastHit[] hits=UnityEngine.Physics.RaycastAll(center+Vector3.up*width,Vector3.down,width*2+.5f);
            // For a ray width of 2 the ray starts 2 m above the centre and reaches 2.5 m below it.
            // Only Heightmap hits within 2 m of the centre count, and the closest one wins.
            float nearest=float.MaxValue;Vector3 terrainPoint=Vector3.zero;bool found=false;
            foreach(RaycastHit hit in hits){
                if(hit.collider==null || hit.collider.GetComponent<Heightmap>()==null)continue;
                float distance=Vector3.Distance(center,hit.point);
                if(distance>width || distance>=nearest)continue;
                nearest=distance;terrainPoint=hit.point;found=true;
            }
            if(!found){TerrainImpactSystem.DebugInfo("Qualifying area attack had no Heightmap contact near "+TerrainImpactSystem.Position(center)+".");return;}
            try{
                // Goes through the patched SpawnOnHitTerrain, so the area contact gets the same
                // cooldown and access gates, with no ammo and no random rotation.
                SpawnOnHitTerrain.Invoke(null,new object[]{terrainPoint,weapon.m_shared.m_spawnOnHitTerrain,___m_character,__instance.m_attackHitNoise,weapon,null,false});
            }catch(TargetInvocationException exception){TerrainImpactSystem.Log.LogError("Native area terrain spawn failed: "+exception.InnerException);}
        }
    }
}
