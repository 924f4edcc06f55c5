/*
 * Hooks the game's location system so Surface Seeker nest entries are counted, spaced, looked up,
 * spawned and listed by SurfaceSeekerNestSystem instead of the vanilla code, and adds per-object
 * behaviour through Start and damage hooks. Egg settling drops an egg on a temporary vertically
 * constrained body on the server owner, waits for stable fixed steps, and writes the final
 * transform and a settled flag to the ZDO. Other peers only wait for that flag.
 * TarPitAnomalySystem clones the vanilla tar-pit entries into other biomes. After generation,
 * TarPitGuardianSystem records which zones hold those clones in a global key and spawns one
 * Abomination per eligible tar-pit zone.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout { internal sealed class SurfaceSeekerNestSpawner : MonoBehaviour { string _token; float _nextAttempt; internal void Initialize(string token) { _token=token; if (_nextAttempt<=0f) _nextAttempt=Time.time+SurfaceSeekerNestSystem.RenewableSpawnInterval; } void Update() { if(string.IsNullOrEmpty(_token)||Time.time<_nextAttempt)return; _nextAttempt=Time.time+SurfaceSeekerNestSystem.RenewableSpawnInterval; if(SurfaceSeekerNestSystem.NestDestroyed(_token)) {enabled=false;return;} SurfaceSeekerNestSystem.SpawnRenewableSeeker(transform.position,_token); } } internal sealed class SurfaceSeekerNestRecovery : MonoBehaviour { internal void Initialize(Vector3 position,string token) { StartCoroutine(SurfaceSeekerNestSystem.RecoverMistAnchor(position,token)); StartCoroutine(SurfaceSeekerNestSystem.RecoverLegacyEggSettlement(position,token)); } } internal sealed class SurfaceSeekerEggSettler:MonoBehaviour { bool _running;ZNetView _view;Rigidbody _body;ZSyncTransform _sync;bool _addedBody,_addedSync;RigidbodyConstraints _originalConstraints;bool _originalKinematic,_originalGravity;CollisionDetectionMode _originalCollisionMode;string _token,_label;bool _diagnostic;float _initialY; internal void Initialize(ZNetView view,string token,bool objective,bool diagnostic){if(_running)return;_running=true;_view=view;_token=token;_label=objective?"central objective":"small egg";_diagnostic=diagnostic;StartCoroutine(Run());} IEnumerator Run(){float phase=Mathf.Abs(GetInstanceID()%25)*0.05f;yield return new WaitForSeconds(SurfaceSeekerNestSystem.EggSettlementInitialDelay+phase);if(!Valid()){Finish(false);yield break;}var zdo=_view.GetZDO();if(zdo.GetBool(SurfaceSeekerNestSystem.EggPhysicsSettledKey,false)){ApplyPersistedTransform(zdo);Finish(true);yield break;}bool server=ZNet.instance!=null&&ZNet.instance.IsServer();if(server&&!_view.IsOwner()){_view.ClaimOwnership();for(int attempt=0;attempt<10&&Valid()&&!_view.IsOwner();attempt++)yield return new WaitForFixedUpdate();}bool authoritative=server&&_view.IsOwner();ConfigureTemporaryPhysics(authoritative);if(_body==null||_sync==null){SurfaceSeekerNestSystem.LogSettlementWarning("Surface Seeker nest physics settlement could not add Rigidbody/ZSyncTransform ["+_token+"] "+_label+".");Finish(false);yield break;}_initialY=transform.position.y;if(_diagnostic)SurfaceSeekerNestSystem.LogSettlementInfo("Surface Seeker nest physics settlement started ["+_token+"] "+_label+": owner="+_view.IsOwner()+", authoritative="+authoritative+", initialY="+_initialY.ToString("0.00")+", constraints="+_body.constraints+".");if(!authoritative){for(float remoteWait=0f;Valid()&&remoteWait<17f;remoteWait+=Time.fixedDeltaTime){zdo=_view.GetZDO();if(zdo!=null&&zdo.GetBool(SurfaceSeekerNestSystem.EggPhysicsSettledKey,false)){ApplyPersistedTransform(zdo);Finish(true);yield break;}yield return new WaitForFixedUpdate();}Finish(false);yield break;}_body.WakeUp();float elapsed=0f;float previousY=_body.position.y;int stableSteps=0;while(Valid()&&elapsed<SurfaceSeekerNestSystem.EggSettlementTimeout){yield return new WaitForFixedUpdate();elapsed+=Time.fixedDeltaTime;if(_body==null)yield break;float currentY=_body.position.y;bool stable=_body.IsSleeping()||(Mathf.Abs(_body.linearVelocity.y)<=SurfaceSeekerNestSystem.EggSettlementVelocityThreshold&&Mathf.Abs(currentY-previousY)<=SurfaceSeekerNestSystem.EggSettlementPositionThreshold);stableSteps=stable?stableSteps+1:0;previousY=currentY;if(elapsed>=0.5f&&stableSteps>=SurfaceSeekerNestSystem.EggSettlementStableSteps){PersistSettlement(elapsed);yield break;}}SurfaceSeekerNestSystem.LogSettlementWarning("Surface Seeker nest physics settlement timed out ["+_token+"] "+_label+": initialY="+_initialY.ToString("0.00")+", currentY="+(_body==null?"missing":_body.position.y.ToString("0.00"))+".");Finish(false);} bool Valid(){return _view!=null&&_view.IsValid()&&_view.GetZDO()!=null;} void ConfigureTemporaryPhysics(bool authoritative){_body=GetComponent<Rigidbody>();if(_body==null){_body=gameObject.AddComponent<Rigidbody>();_addedBody=true;}else{_originalConstraints=_body.constraints;_originalKinematic=_body.isKinematic;_originalGravity=_body.useGravity;_originalCollisionMode=_body.collisionDetectionMode;}_body.constraints=RigidbodyConstraints.FreezePositionX|RigidbodyConstraints.FreezePositionZ|RigidbodyConstraints.FreezeRotationX|RigidbodyConstraints.FreezeRotationY|RigidbodyConstraints.FreezeRotationZ;_body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;_body.linearVelocity=Vector3.zero;_body.angularVelocity=Vector3.zero;_body.isKinematic=!authoritative;_body.useGravity=authoritative;_sync=GetComponent<ZSyncTransform>();if(_sync==null){_sync=gameObject.AddComponent<ZSyncTransform>();_addedSync=true;}_sync.m_syncPosition=true;_sync.m_syncRotation=true;_sync.m_syncScale=false;_sync.m_syncBodyVelocity=false;_sync.m_characterParentSync=false;} void PersistSettlement(float elapsed){if(!Valid()||_body==null||_sync==null){Finish(false);return;}Vector3 position=_body.position;Quaternion rotation=_body.rotation;_body.linearVelocity=Vector3.zero;_body.angularVelocity=Vector3.zero;transform.SetPositionAndRotation(position,rotation);var zdo=_view.GetZDO();zdo.SetPosition(position);zdo.SetRotation(rotation);_sync.SyncNow();_sync.enabled=false;_body.useGravity=false;_body.isKinematic=true;_body.constraints=RigidbodyConstraints.FreezeAll;_body.Sleep();zdo.SetPosition(position);zdo.SetRotation(rotation);zdo.Set(SurfaceSeekerNestSystem.EggPhysicsSettledKey,true);if(_diagnostic)SurfaceSeekerNestSystem.LogSettlementInfo("Surface Seeker nest physics settlement completed ["+_token+"] "+_label+": initialY="+_initialY.ToString("0.00")+", finalY="+position.y.ToString("0.00")+", elapsed="+elapsed.ToString("0.00")+"s, ZDO synchronized=true.");Finish(true);} void ApplyPersistedTransform(ZDO zdo){if(zdo==null)return;Vector3 position=zdo.GetPosition();Quaternion rotation=zdo.GetRotation();if(_sync!=null)_sync.enabled=false;if(_body!=null){_body.isKinematic=true;_body.useGravity=false;_body.position=position;_body.rotation=rotation;}transform.SetPositionAndRotation(position,rotation);} void Finish(bool settled){StopAllCoroutines();if(_sync!=null){_sync.enabled=false;if(_addedSync)Destroy(_sync);}if(_body!=null){if(_addedBody){_body.useGravity=false;_body.isKinematic=true;Destroy(_body);}else{_body.constraints=_originalConstraints;_body.isKinematic=_originalKinematic;_body.useGravity=_originalGravity;_body.collisionDetectionMode=_originalCollisionMode;}}_running=false;Destroy(this);}}[HarmonyPatch(typeof(ZoneSystem.ZoneLocation),"get_Hash")] internal static class BifrostSurfaceSeekerNestHashPatch { static void Postfix(ZoneSystem.ZoneLocation __instance, ref int __result) { __result = SurfaceSeekerNestSystem.GetLocationHash(__instance, __result); } }
/// <summary>
/// For surface nest entries the vanilla count is replaced by CountOwnLocations and the original is
/// skipped by returning false; every other location is counted by the vanilla method.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem),"CountNrOfLocation")] internal static class BifrostSurfaceSeekerNestCountPatch { static bool Prefix(ZoneSystem __instance,ZoneSystem.ZoneLocation __0,ref int __result) { if(!SurfaceSeekerNestSystem.IsSurfaceNest(__0))return true; __result=SurfaceSeekerNestSystem.CountOwnLocations(__instance); return false; } }
/// <summary>
/// When the group name is one IsLocationGroup accepts, OwnLocationInRange answers the spacing test
/// with the candidate position and radius, and the vanilla check never runs.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem),"HaveLocationInRange")] internal static class BifrostSurfaceSeekerNestSpacingPatch { static bool Prefix(ZoneSystem __instance,string __1,Vector3 __2,float __3,ref bool __result) { if(!SurfaceSeekerNestSystem.IsLocationGroup(__1))return true; __result=SurfaceSeekerNestSystem.OwnLocationInRange(__instance,__2,__3); return false; } }
/// <summary>
/// Runs after the vanilla registration so every placement is recorded, including ones the vanilla
/// code accepted on its own.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem),"RegisterLocation")] internal static class BifrostSurfaceSeekerNestPlacementPatch { static void Postfix(ZoneSystem.ZoneLocation __0,Vector3 __1) { SurfaceSeekerNestSystem.RecordRegisteredPlacement(__0,__1); } }
/// <summary>
/// Only fills in a result when the vanilla lookup returned null, so vanilla entries always take
/// precedence over FindLocationByName.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem),"GetLocation",new Type[]{typeof(string)})] internal static class BifrostSurfaceSeekerNestLookupPatch { static void Postfix(string __0,ref ZoneSystem.ZoneLocation __result) { if(__result==null)__result=SurfaceSeekerNestSystem.FindLocationByName(__0); } }
/// <summary>
/// Reports placement once the saved world's location data has been loaded; the label tells this
/// report apart from others.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem),"Load")] internal static class BifrostSurfaceSeekerNestLocationLoadAuditPatch { static void Postfix(ZoneSystem __instance) { SurfaceSeekerNestSystem.ReportLocationPlacement(__instance,"saved-world load"); } }
/// <summary>
/// Surface nests are spawned by SurfaceSeekerNestSystem.SpawnLocation and the original is skipped;
/// the reverse patch below lets that code still reach the unpatched spawn.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem),"SpawnLocation")] internal static class BifrostSurfaceSeekerNestSpawnPatch { static bool Prefix(ZoneSystem __instance,ZoneSystem.ZoneLocation __0,int __1,Vector3 __2,Quaternion __3,ZoneSystem.SpawnMode __4,List<GameObject> __5,bool __6,ref GameObject __result) { if(!SurfaceSeekerNestSystem.IsSurfaceNest(__0))return true; __result=SurfaceSeekerNestSystem.SpawnLocation(__instance,__0,__1,__2,__3,__4,__5,__6); return false; } }
/// <summary>
/// Harmony replaces this body with a copy of the unpatched SpawnLocation, so calling it does not
/// re-enter the prefix above. NoInlining keeps callers from embedding the throwing stub, which runs
/// only if the reverse patch was never applied.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem),"SpawnLocation")] internal static class BifrostSurfaceSeekerNestOriginalSpawnPatch { [MethodImpl(MethodImplOptions.NoInlining)] [HarmonyReversePatch(HarmonyReversePatchType.Original)] internal static GameObject SpawnOriginal(ZoneSystem instance,ZoneSystem.ZoneLocation location,int seed,Vector3 position,Quaternion rotation,ZoneSystem.SpawnMode mode,List<GameObject> ghostObjects,bool cheated){throw new NotSupportedException("Harmony reverse patch was not applied.");}}
/// <summary>
/// TargetMethod picks the static non-public Terminal method whose name starts with
/// "&lt;InitTerminal&gt;g__find|", takes one string and returns
/// List&lt;Tuple&lt;object,Vector3&gt;&gt;, or returns null when none matches. The postfix passes
/// the search text and result list to AddFindResults.
/// </summary>
[HarmonyPatch] internal static class BifrostSurfaceSeekerNestFindPatch { static MethodBase TargetMethod(){foreach(var f in typeof(Terminal).GetMethods(BindingFlags.Static|BindingFlags.NonPublic)){if(!f.Name.StartsWith("<InitTerminal>g__find|",StringComparison.Ordinal))continue;var p=f.GetParameters();if(p.Length!=1||p[0].ParameterType!=typeof(string))continue;var r=f.ReturnType;if(!r.IsGenericType||r.GetGenericTypeDefinition()!=typeof(List<>))continue;var tuple=r.GetGenericArguments()[0];if(!tuple.IsGenericType||tuple.GetGenericTypeDefinition()!=typeof(Tuple<,>))continue;var types=tuple.GetGenericArguments();if(types.Length==2&&types[0]==typeof(object)&&types[1]==typeof(Vector3))return f;}return null;} static void Postfix(string __0,ref List<Tuple<object,Vector3>> __result){SurfaceSeekerNestSystem.AddFindResults(__0,__result);} }
/// <summary>
/// Both setup calls run after every Destructible's own Start; each decides for itself whether the
/// object concerns it.
/// </summary>
[HarmonyPatch(typeof(Destructible),"Start")] internal static class BifrostSurfaceSeekerNestObjectivePatch { static void Postfix(Destructible __instance) { SurfaceSeekerNestSystem.ConfigureObjective(__instance); SurfaceSeekerNestSystem.ConfigureEggSettlement(__instance); } }
/// <summary>
/// Returning false skips EggHatch.Start for eggs that SuppressNestEggHatch claims.
/// </summary>
[HarmonyPatch(typeof(EggHatch),"Start")] internal static class BifrostSurfaceSeekerNestHatchPatch { static bool Prefix(EggHatch __instance) { return !SurfaceSeekerNestSystem.SuppressNestEggHatch(__instance); } }
/// <summary>
/// Skipping the RPC drops the whole hit when IgnoreSeekerFamilyDamage says the attacker belongs to
/// the seeker family.
/// </summary>
[HarmonyPatch(typeof(Destructible),"RPC_Damage")] internal static class BifrostSurfaceSeekerNestFriendlyFirePatch { static bool Prefix(Destructible __instance,HitData hit){return !SurfaceSeekerNestSystem.IgnoreSeekerFamilyDamage(__instance,hit);} }
[HarmonyPatch(typeof(WearNTear),"Start")] internal static class BifrostSurfaceSeekerNestDemisterStartPatch { static void Postfix(WearNTear __instance) { SurfaceSeekerNestSystem.ConfigureMistAnchor(__instance); } }
/// <summary>
/// For mist anchors ApplyDamage reports false and the original body never runs, so damage routed
/// through it has no effect.
/// </summary>
[HarmonyPatch(typeof(WearNTear),"ApplyDamage")] internal static class BifrostSurfaceSeekerNestDemisterDamagePatch { static bool Prefix(WearNTear __instance,ref bool __result) { if(!SurfaceSeekerNestSystem.IsMistAnchor(__instance))return true; __result=false; return false; } }
/// <summary>
/// Adds clones of vanilla tar-pit location entries to selected biomes, driven by per-biome quantity
/// and separation settings.
/// </summary>
internal static class TarPitAnomalySystem {
    /// <summary>
    /// One biome's settings; Label becomes part of the group and entry names.
    /// </summary>
    sealed class BiomeRule {
        internal readonly string Label; internal readonly Heightmap.Biome Biome;
        internal readonly ConfigEntry<int> QuantityPerVariant; internal readonly ConfigEntry<float> MinimumSeparation;
        internal BiomeRule(string label,Heightmap.Biome biome,ConfigEntry<int> quantityPerVariant,ConfigEntry<float> minimumSeparation) {
            Label=label;Biome=biome;QuantityPerVariant=quantityPerVariant;MinimumSeparation=minimumSeparation;
        }
    }
    /// <summary>
    /// TarPitGuardianSystem.IsAnomaly recognises the clones as anomalies by this prefix.
    /// </summary>
    internal const string LocationNamePrefix="Bifrost_TarPit_";
    /// <summary>
    /// Prefab names of the vanilla entries to clone; each active rule produces one clone per name.
    /// </summary>
    static readonly string[] SourceLocationNames=new[]{"TarPit1","TarPit2","TarPit3"};
    static ManualLogSource _log; static ConfigEntry<bool> _enabled; static List<BiomeRule> _rules;
    /// <summary>
    /// Reads false before Initialize and after Shutdown, because the config entry is then null.
    /// </summary>
    internal static bool Enabled { get { return _enabled!=null && _enabled.Value; } }

    /// <summary>
    /// Must run before RegisterTarPitAnomalies, which returns without changes while _rules is null.
    /// </summary>
    internal static void Initialize(ManualLogSource log,ConfigFile config) {
        _log=log;
        _enabled=config.Bind("Tar Pit Anomalies","Enabled",true,"Add intact vanilla tar-pit locations to selected non-Plains biomes.");
        _rules=new List<BiomeRule>(new[]{
            CreateRule(config,"Meadows",Heightmap.Biome.Meadows,16,600f),
            CreateRule(config,"BlackForest",Heightmap.Biome.BlackForest,10,700f),
            CreateRule(config,"Mistlands",Heightmap.Biome.Mistlands,18,500f),
            CreateRule(config,"AshLands",Heightmap.Biome.AshLands,18,500f)
        });
    }
    internal static void Shutdown(){_log=null;_enabled=null;_rules=null;}

    /// <summary>
    /// Appends clones to m_locations. Worked example: the Meadows default of 16 gives
    /// Bifrost_TarPit_Meadows_TarPit1, _TarPit2 and _TarPit3, each with quantity 16, group
    /// Bifrost_TarPit_Meadows and separation 600. All four rules give up to 12 entries. Any
    /// exception is logged and stops further registration.
    /// </summary>
    internal static void RegisterTarPitAnomalies(ZoneSystem zoneSystem) {
        if(zoneSystem==null||_enabled==null||!_enabled.Value||_rules==null) return;
        try {
            // Subscribes the guardian system to generation completion before the clones exist, so
            // their placements get recorded as origins.
            TarPitGuardianSystem.ObserveWorld(zoneSystem);
            int created=0;
            foreach(var rule in _rules) {
                // Re-clamps to the same bounds as the config ranges; a quantity of zero skips the
                // whole biome.
                int quantity=Mathf.Clamp(rule.QuantityPerVariant.Value,0,500);
                if(quantity==0) continue;
                float separation=Mathf.Clamp(rule.MinimumSeparation.Value,128f,3000f);
                string group=LocationNamePrefix+rule.Label;
                foreach(string source in SourceLocationNames) {
                    string name=group+"_"+source;
                    // An existing entry with this name is left untouched, so repeated calls on the
                    // same zone system add no duplicates.
                    if(FindLocationByName(zoneSystem.m_locations,name)!=null) continue;
                    // Matches by prefab name; clones keep the source prefab name but are appended
                    // after the vanilla entries, so Find returns the vanilla entry first.
                    var sourceLocation=FindLocationByPrefabName(zoneSystem.m_locations,source);
                    if(sourceLocation==null) { _log?.LogWarning("Tar-pit anomaly source location was not found: "+source); continue; }
                    // The three variants of one biome share a single group name, so the separation
                    // applies across variants rather than per variant.
                    var anomaly=sourceLocation.Clone();
                    anomaly.m_name=name;
                    anomaly.m_enable=true;
                    anomaly.m_biome=rule.Biome;
                    anomaly.m_quantity=quantity;
                    anomaly.m_group=group;
                    anomaly.m_minDistanceFromSimilar=separation;
                    zoneSystem.m_locations.Add(anomaly);
                    created++;
                }
                _log?.LogInfo("Registered Bifrost tar-pit anomalies for "+rule.Label+" (3 vanilla variants, quantity "+quantity+" each, shared minimum separation "+separation.ToString("0")+"m).");
            }
            // created counts only entries added during this call, not ones skipped as already
            // present.
            _log?.LogInfo("Tar-pit anomaly registration added "+created+" supplemental location entries. Meadows tar pits are independent from Skygraves; vanilla Plains entries were not edited; a fresh world or explicit location regeneration is required for placement.");
        } catch(Exception ex) { _log?.LogError("Tar-pit anomaly registration failed safely: "+ex); }
    }

    /// <summary>
    /// Binds keys under a per-biome section, for example "Tar Pit Anomalies.Meadows", with the
    /// given values as defaults.
    /// </summary>
    static BiomeRule CreateRule(ConfigFile config,string label,Heightmap.Biome biome,int quantityPerVariant,float minimumSeparation) {
        string section="Tar Pit Anomalies."+label;
        return new BiomeRule(
            label,
            biome,
            config.Bind(
                section,
                "QuantityPerVariant",
                quantityPerVariant,
                new ConfigDescription("Requested world quantity for each of TarPit1, TarPit2, and TarPit3. Terrain suitability and separation can reduce the placed count.",new AcceptableValueRange<int>(0,500))),
            config.Bind(
                section,
                "MinimumSeparation",
                minimumSeparation,
                new ConfigDescription("Minimum distance in metres between Bifrost tar pits in this biome.",new AcceptableValueRange<float>(128f,3000f))));
    }

    static ZoneSystem.ZoneLocation FindLocationByPrefabName(List<ZoneSystem.ZoneLocation> locations,string prefabName) {
        return locations.Find(location=>location!=null&&string.Equals(location.m_prefabName,prefabName,StringComparison.Ordinal));
    }
    /// <summary>
    /// Exact ordinal match on the entry name, skipping null entries; returns null when nothing
    /// matches.
    /// </summary>
    static ZoneSystem.ZoneLocation FindLocationByName(List<ZoneSystem.ZoneLocation> locations,string name) {
        return locations.Find(location=>location!=null&&string.Equals(location.m_name,name,StringComparison.Ordinal));
    }
}

/// <summary>
/// Remembers which zones hold cloned tar pits and spawns at most one guardian Abomination per zone,
/// keyed by world global keys so it survives reloads.
/// </summary>
internal static class TarPitGuardianSystem {
    /// <summary>
    /// Its value is a semicolon-separated, sorted set of zone tokens stored through SetGlobalKey as
    /// "key value".
    /// </summary>
    const string OriginsKey="bifrost_tar_pit_origins";
    static ZoneSystem _world; static ManualLogSource _log;

    internal static void Initialize(ManualLogSource log) {
        _log=log;
    }
    /// <summary>
    /// A no-op for the world already observed; switching worlds first unsubscribes SaveOrigins from
    /// the previous one.
    /// </summary>
    internal static void ObserveWorld(ZoneSystem world) {
        if(_world==world)return;
        Shutdown();
        _world=world;
        _world.GenerateLocationsCompleted+=SaveOrigins;
    }
    internal static void Shutdown() {
        if(_world!=null) _world.GenerateLocationsCompleted-=SaveOrigins;
        _world=null;
    }
    internal static bool IsAnomaly(ZoneSystem.ZoneLocation location) {
        return location!=null&&location.m_name!=null&&location.m_name.StartsWith(TarPitAnomalySystem.LocationNamePrefix,StringComparison.Ordinal);
    }
    internal static bool IsBifrostTarLocation(ZoneSystem.ZoneLocation location) {
        return IsAnomaly(location);
    }
    /// <summary>
    /// A native pit is an entry in the Plains whose name is empty or equal to its prefab name,
    /// meaning it was never renamed as a clone.
    /// </summary>
    static bool IsNativePlainsPit(ZoneSystem.ZoneLocation location,Heightmap.Biome biome) {
        if(location==null||biome!=Heightmap.Biome.Plains||IsAnomaly(location)) return false;
        return string.IsNullOrEmpty(location.m_name) || string.Equals(location.m_name,location.m_prefabName,StringComparison.Ordinal);
    }
    /// <summary>
    /// Formats the zone grid coordinate, for example zone (3,-2) becomes "3:-2".
    /// </summary>
    static string ZoneToken(Vector3 position) { var zone=ZoneSystem.GetZone(position);return zone.x+":"+zone.y; }
    /// <summary>
    /// Server only. Merges the stored tokens with the zones of every placed clone; the HashSet
    /// drops duplicates, and sorting keeps the stored string stable. Nothing is written when the
    /// set is empty.
    /// </summary>
    static void SaveOrigins() {
        if(_world==null||ZNet.instance==null||!ZNet.instance.IsServer()) return;
        string current; _world.GetGlobalKey(OriginsKey,out current);
        var zones=new HashSet<string>((current??"").Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries));
        foreach(var instance in _world.GetLocationList()) if(IsAnomaly(instance.m_location)) zones.Add(ZoneToken(instance.m_position));
        if(zones.Count>0) _world.SetGlobalKey(OriginsKey+" "+string.Join(";",zones.OrderBy(value=>value).ToArray()));
        _log?.LogInfo("Recorded "+zones.Count+" Bifrost tar-pit origins for reload-safe guardians.");
    }
    /// <summary>
    /// Catches every exception so a failed guardian never interrupts the caller's location spawn.
    /// </summary>
    internal static void SpawnGuardian(ZoneSystem world,ZoneSystem.ZoneLocation location,Vector3 center,Quaternion rotation,ZoneSystem.SpawnMode mode,List<GameObject> ghostObjects) {
        try { SpawnGuardianCore(world,location,center,rotation,mode,ghostObjects); }
        catch(Exception ex) { _log?.LogError("Tar-pit guardian placement skipped safely: "+ex); }
    }
    static void SpawnGuardianCore(ZoneSystem world,ZoneSystem.ZoneLocation location,Vector3 center,Quaternion rotation,ZoneSystem.SpawnMode mode,List<GameObject> ghostObjects) {
        // Only the server spawns guardians, and never for client-mode spawns.
        if(!TarPitAnomalySystem.Enabled||mode==ZoneSystem.SpawnMode.Client||ZNet.instance==null||!ZNet.instance.IsServer()||ZNetScene.instance==null) return;
        // Clones keep their vanilla prefab names, so this test admits both native and cloned pits.
        if(location.m_prefabName!="TarPit1"&&location.m_prefabName!="TarPit2"&&location.m_prefabName!="TarPit3") return;
        // The audit is scheduled for every tar-pit spawn, before any biome or origin filtering.
        SkygraveSystem.ScheduleTarAudit(center,location,mode);
        var biome=WorldGenerator.instance.GetBiome(center);
        bool native=IsNativePlainsPit(location,biome);
        bool eligible=native||biome==Heightmap.Biome.Meadows||biome==Heightmap.Biome.BlackForest||biome==Heightmap.Biome.Mistlands||biome==Heightmap.Biome.AshLands;
        if(!eligible) return;
        string sourceZone=ZoneToken(center);
        string global;world.GetGlobalKey(OriginsKey,out global);
        // Vanilla entries outside the Plains need their zone in the recorded origins. Example:
        // stored "3:-2;5:1" becomes ";3:-2;5:1;", which contains ";5:1;" for zone 5:1. The
        // wrapping stops "5:1" from matching inside "15:1", and a missing value yields ";;", which
        // matches nothing.
        if(!native&&!IsAnomaly(location)&&!(";"+global+";").Contains(";"+sourceZone+";"))return;
        // One key per zone, for example "bifrost_tar_guardian_3_-2"; once set, later spawns in
        // that zone stop here.
        string guardianKey="bifrost_tar_guardian_"+sourceZone.Replace(':','_');
        if(world.GetGlobalKey(guardianKey)) return;
        var prefab=ZNetScene.instance.GetPrefab("Abomination"); if(prefab==null) return;
        float floorY;
        if(!world.GetGroundHeight(center,out floorY)) { _log?.LogWarning("Could not resolve the center floor for Bifrost tar pit "+sourceZone+"."); return; }
        // Places the guardian slightly above the ground at the pit center.
        Vector3 position=new Vector3(center.x,floorY+0.2f,center.z);
        // Only a warning; the spawn continues at the ground-based position.
        if(Floating.GetLiquidLevel(position,1f,LiquidType.Tar)<=floorY) _log?.LogWarning("Tar surface was not queryable at pit center "+sourceZone+"; using the verified TarLiquid origin.");
        bool startedGhost=mode==ZoneSystem.SpawnMode.Ghost;
        GameObject instance=null;
        // Saves the random state and restores it in finally, so random draws during instantiation
        // do not shift the sequence the caller continues with.
        var random=UnityEngine.Random.state;
        try {
            // In ghost mode the object is created inside a ghost-init block and added to
            // ghostObjects in finally, so the caller handles it like its other ghost objects.
            if(startedGhost) ZNetView.StartGhostInit();
            instance=UnityEngine.Object.Instantiate(prefab,position,Quaternion.identity);
            var sourceZdo=instance.GetComponent<ZNetView>().GetZDO();
            sourceZdo.Set("Bifrost.TarPitGuardian",true);
            sourceZdo.Set(-841210880,true);
            // Level 3, which the log line below reports as two stars.
            instance.GetComponent<Character>().SetLevel(3);
            // Set only after the guardian was created, so a failure above leaves the zone free for
            // a later attempt.
            world.SetGlobalKey(guardianKey);
            _log?.LogInfo("Spawned one two-star Abomination guardian at "+(native?"native Plains":"Bifrost anomaly")+" tar pit "+sourceZone+".");
        } catch(Exception ex) { _log?.LogError("Tar-pit guardian creation failed: "+ex); }
        finally {
            UnityEngine.Random.state=random;
            // Ghost init is closed even when creation threw; only an object that was actually
            // created is added.
            if(startedGhost){ZNetView.FinishGhostInit();if(instance!=null)ghostObjects.Add(instance);}
        }
    }
}
}
