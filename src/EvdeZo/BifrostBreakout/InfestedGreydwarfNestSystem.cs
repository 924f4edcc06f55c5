/*
 * Collects Black Forest Greydwarf nest spawners as they wake, then rings each one once with wild
 * roots and later removes those roots when their nest no longer qualifies. A Harmony postfix on
 * SpawnArea.Awake feeds Observe, which fills Nests. Initialize starts a coroutine that runs Tick
 * every 5 seconds once the server is ready. Each Tick recovers marked roots, runs Cleanup, then
 * augments at most two nests. A flag on each nest's ZDO stops repeat placement, and each root's
 * ZDO carries its parent nest's ID so Cleanup can find that nest again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace EvdeZo.BifrostBreakout;

internal static class InfestedGreydwarfNestSystem
{
 /// <summary>
 /// RootMarker tags every placed root's ZDO and is also the key the tracker uses to recover roots.
 /// </summary>
 internal const string NestPrefab="Spawner_GreydwarfNest"; internal const string RootPrefab="TentaRoot_wild"; internal static readonly int RootMarker=StringExtensionMethods.GetStableHashCode("Bifrost.InfestedNestRoot");
 /// <summary>
 /// The nest ZDOID is stored as a long user part and an int ID part, because Cleanup needs both to
 /// rebuild it.
 /// </summary>
 static readonly int DoneKey=StringExtensionMethods.GetStableHashCode("Bifrost.InfestedNestPlaced"), ParentOwnerKey=StringExtensionMethods.GetStableHashCode("Bifrost.InfestedNestParentOwner"), ParentIdKey=StringExtensionMethods.GetStableHashCode("Bifrost.InfestedNestParentId");
 /// <summary>
 /// Roots is a reusable buffer that ResolveTracked refills on each Cleanup, and Nests holds live
 /// scene components that Tick prunes once they are destroyed.
 /// </summary>
 static readonly List<SpawnArea> Nests=new List<SpawnArea>(); static readonly List<ZDO> Roots=new List<ZDO>(); static MonoBehaviour _host; static Coroutine _loop; static ConfigEntry<bool> _enabled; static ConfigEntry<int> _count; static ManualLogSource _log; static AquaticZdoTracker _tracker; static ZoneSystem _world; static bool _commandsRegistered, _prefabsAudited;
 /// <summary>
 /// The command flag keeps repeated initialisation from registering the console command twice.
 /// </summary>
 internal static void Initialize(MonoBehaviour host,ManualLogSource log,ConfigFile config){_host=host;_log=log;_enabled=config.Bind("Infested Greydwarf Nests","Enabled",true,"One-time wild-root defenses for surviving Black Forest Greydwarf nests. Disabling removes owned roots; placement markers are retained to prevent regrowth.");_count=config.Bind("Infested Greydwarf Nests","RootCount",6,new ConfigDescription("Requested roots per newly augmented nest; obstructed slots are skipped. Existing completed placements are not enlarged.",new AcceptableValueRange<int>(1,12)));_tracker=new AquaticZdoTracker(RootMarker,new[]{RootPrefab});if(!_commandsRegistered){new Terminal.ConsoleCommand("bifrost_infested_nest_test","Augment the nearest surviving Black Forest Greydwarf nest within 60m; never resets placement.",args=>TestNearest(args.Context));_commandsRegistered=true;}_loop=host.StartCoroutine(Run());}
 /// <summary>
 /// Clearing _world makes the next Tick treat the world as new and reset the tracker again.
 /// </summary>
 internal static void Shutdown(){if(_host!=null&&_loop!=null)_host.StopCoroutine(_loop);_host=null;_loop=null;_world=null;Nests.Clear();Roots.Clear();_tracker?.Reset();}
 internal static void Observe(SpawnArea area){if(area!=null&&Utils.GetPrefabName(area.gameObject)==NestPrefab&&!Nests.Contains(area))Nests.Add(area);}
 /// <summary>
 /// The catch keeps one failed tick from ending the coroutine, so updates resume 5 seconds later.
 /// </summary>
 static IEnumerator Run(){while(true){yield return new WaitForSeconds(5f);if(!AmbientEncounterSystem.ServerReady)continue;try{Tick();}catch(Exception ex){_log.LogError("Infested nest update failed safely: "+ex);}}}
 /// <summary>
 /// When the ZoneSystem instance changes, tracker and audit state are reset first so no state from
 /// the previous world carries over. Cleanup runs before the enabled check, which is how turning
 /// the feature off removes roots. Placement waits for RecoveryComplete. The loop stops after two
 /// successful TryAugment calls, and a call counts as successful even when it placed zero roots.
 /// </summary>
 static void Tick(){if(_world!=ZoneSystem.instance){_world=ZoneSystem.instance;_tracker.Reset();_prefabsAudited=false;}_tracker.RecoverStep(out int recovered);if(recovered>0)_log.LogInfo("Infested nests recovered "+recovered+" marked wild root(s).");Cleanup();Nests.RemoveAll(x=>x==null);if(!_enabled.Value||!_tracker.RecoveryComplete||!AuditPrefabs())return;int done=0;foreach(SpawnArea nest in Nests)if(!AmbientEncounterSystem.AwayFromPlayers(nest.transform.position,90f)&&TryAugment(nest,out _)&&++done>=2)break;}
 /// <summary>
 /// Returns true only if the root prefab has both Character and ZNetView and Greydwarf has
 /// Character. The faction line is logged once per world.
 /// </summary>
 static bool AuditPrefabs(){GameObject root=ZNetScene.instance.GetPrefab(RootPrefab),greydwarf=ZNetScene.instance.GetPrefab("Greydwarf");Character rootCharacter=root!=null?root.GetComponent<Character>():null,dwarf=greydwarf!=null?greydwarf.GetComponent<Character>():null;if(rootCharacter==null||dwarf==null||root.GetComponent<ZNetView>()==null)return false;if(!_prefabsAudited){_log.LogInfo("Infested nest faction audit: "+RootPrefab+"="+rootCharacter.m_faction+"; Greydwarf="+dwarf.m_faction+"; native AI/factions unchanged.");_prefabsAudited=true;}return true;}
 /// <summary>
 /// A nest outside the Black Forest or with no health returns false without the done flag, so a
 /// later tick can try it again. Seeding from the nest's UID gives that nest the same ring layout
 /// each time. With 6 roots, the slots sit 60° apart from a random start, each jittered by up to
 /// ±0.2 rad.
 /// </summary>
 static bool TryAugment(SpawnArea nest,out string result){result="Nest unavailable.";if(nest==null||!_enabled.Value||!AmbientEncounterSystem.ServerReady)return false;ZNetView nestView=nest.GetComponent<ZNetView>();if(nestView==null||!nestView.IsValid())return false;ZDO nestZdo=nestView.GetZDO();if(nestZdo.GetBool(DoneKey,false)){result="Nest already augmented; no duplicate or replacement roots.";return false;}Vector3 center=nest.transform.position;if(WorldGenerator.instance.GetBiome(center)!=Heightmap.Biome.BlackForest||nestZdo.GetFloat("health",100f)<=0f)return false;if(!AuditPrefabs()){result="Verified wild-root prefab unavailable.";return false;}if(!nestView.IsOwner())nestView.ClaimOwnership();var random=new System.Random(InfestedNestRules.Seed(nestZdo.m_uid.UserID,nestZdo.m_uid.ID));float start=(float)random.NextDouble()*Mathf.PI*2f;int placed=0;
  // Each slot gets up to 5 tries, and each try draws a new angle and radius. A spot is rejected if
  // its zone is not loaded, it is outside the Black Forest, its ground normal has y below 0.7, it
  // is within 0.25 m of water level, it is more than 4 m above or below the nest, or the capsule
  // from 0.8 to 2.5 m above it hits anything. The uint ID is cast to int here and back to uint in
  // Cleanup, which keeps the same bits.
  for(int i=0;i<_count.Value;i++)for(int attempt=0;attempt<5;attempt++){float angle=start+i*Mathf.PI*2f/_count.Value+((float)random.NextDouble()-.5f)*.4f,radius=Mathf.Lerp(7f,11f,(float)random.NextDouble());Vector3 p=center+new Vector3(Mathf.Sin(angle),0f,Mathf.Cos(angle))*radius;if(!_world.IsZoneLoaded(p))continue;_world.GetGroundData(ref p,out Vector3 normal,out var biome,out _,out var heightmap);if(heightmap==null||biome!=Heightmap.Biome.BlackForest||normal.y<.7f||p.y<_world.m_waterLevel+.25f||Mathf.Abs(p.y-center.y)>4f)continue;p.y+=.1f;if(Physics.CheckCapsule(p+Vector3.up*.8f,p+Vector3.up*2.5f,.7f,LayerMask.GetMask("piece","static_solid","Default","character","character_net"),QueryTriggerInteraction.Ignore))continue;GameObject instance=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(RootPrefab),p,Quaternion.Euler(0f,(float)random.NextDouble()*360f,0f));ZNetView root=instance.GetComponent<ZNetView>();if(root==null||!root.IsValid()){UnityEngine.Object.Destroy(instance);continue;}ZDO rootZdo=root.GetZDO();rootZdo.Set(RootMarker,true);rootZdo.Set(ParentOwnerKey,nestZdo.m_uid.UserID);rootZdo.Set(ParentIdKey,(int)nestZdo.m_uid.ID);instance.GetComponent<Character>().SetLevel(1);_tracker.Track(rootZdo);placed++;break;}
  // The done flag is set whatever the placed count, so skipped slots are never filled later.
  nestZdo.Set(DoneKey,true);result="Infested nest: "+placed+"/"+_count.Value+" wild roots placed in a 7–11m irregular ring; obstructed slots skipped.";_log.LogInfo(result+" Nest "+nestZdo.m_uid+" at "+center+".");return true;}
 /// <summary>
 /// A parent counts as present only if its ZDO exists and still has the nest prefab hash. These
 /// facts and the enabled setting go to ShouldRemove for each resolved root.
 /// </summary>
 static void Cleanup(){_tracker.ResolveTracked(Roots);foreach(ZDO rootZdo in Roots){ZDOID parent=new ZDOID(rootZdo.GetLong(ParentOwnerKey),(uint)rootZdo.GetInt(ParentIdKey));ZDO parentZdo=ZDOMan.instance.GetZDO(parent);bool parentPresent=parentZdo!=null&&parentZdo.GetPrefab()==StringExtensionMethods.GetStableHashCode(NestPrefab),parentAlive=parentPresent&&parentZdo.GetFloat("health",100f)>0f,biomeStillBlackForest=WorldGenerator.instance.GetBiome(rootZdo.GetPosition())==Heightmap.Biome.BlackForest;if(InfestedNestRules.ShouldRemove(_enabled.Value,parentPresent,parentAlive,biomeStillBlackForest))_tracker.Destroy(rootZdo);}}
 /// <summary>
 /// Tick runs first so the nest list is pruned before the search. Only nests strictly within 60 m
 /// can win. When TryAugment returns early, the default "Nest unavailable." text is shown.
 /// </summary>
 static void TestNearest(Terminal terminal){if(!AmbientEncounterSystem.ServerReady){terminal.AddString("Infested nest test is host/server-only.");return;}Tick();Player player=Player.m_localPlayer;SpawnArea nearest=null;float nearestDistance=60f;foreach(SpawnArea nest in Nests){if(nest==null||player==null)continue;float distance=Vector3.Distance(player.transform.position,nest.transform.position);if(distance>=nearestDistance)continue;nearest=nest;nearestDistance=distance;}if(nearest==null){terminal.AddString("No surviving loaded Greydwarf nest within 60m.");return;}TryAugment(nearest,out string result);terminal.AddString(result);}
}

/// <summary>
/// Every SpawnArea passes through here, and Observe keeps only Greydwarf nests.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(SpawnArea),"Awake")]
internal static class InfestedNestDiscoveryPatch
{
 static void Postfix(SpawnArea __instance)=>InfestedGreydwarfNestSystem.Observe(__instance);
}
