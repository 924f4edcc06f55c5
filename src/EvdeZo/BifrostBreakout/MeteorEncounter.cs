/*
 * Drops a Troll_Summoned on a random point 35–65 m from the player, using the Trollstav's own
 * SpawnAbility effects, delay and AoE. TryStart checks that the staff's summon chain matches,
 * picks a clear spot outside PlayerBase coverage, plays the pre-spawn effect and starts the
 * cooldown. Impact then waits out the ability's delay and spawns the troll and its AoE only if the
 * world and site still qualify.
 */
using System.Collections;
using UnityEngine;
namespace EvdeZo.BifrostBreakout;

internal static class MeteorEncounter
{
 /// <summary>
 /// Non-null means the point lies within radius of some PlayerBase effect area.
 /// </summary>
 internal static bool Protected(Vector3 point,float radius)=>EffectArea.IsPointInsideArea(point,EffectArea.Type.PlayerBase,radius)!=null;
 internal static void TryStart(MonoBehaviour host, Player player)
 {
  if(Protected(player.transform.position,.25f))return;
  GameObject staff=ObjectDB.instance.GetItemPrefab("StaffRedTroll");SpawnAbility ability=staff==null?null:staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile.GetComponent<SpawnAbility>();
  // This exception goes to the caller, before any effect or cooldown starts.
  if(ability==null||ability.m_spawnPrefab.Length!=1||ability.m_spawnPrefab[0].name!="Troll_Summoned")throw new System.InvalidOperationException("Installed Trollstav summon chain does not match the inspected vanilla setup.");
  // Clearance is the AoE radius plus 5 m. An AoE radius of 4 would require 9 m free of bases and,
  // through AwayFromPlayers, of players.
  float requiredClearance=ability.m_aoePrefab.GetComponent<Aoe>().m_radius+5f;
  // If all 8 tries fail, nothing spawns and no cooldown starts.
  for(int attempt=0;attempt<8;attempt++)
  {
   float angle=Random.Range(0f,Mathf.PI*2f);Vector3 point=player.transform.position+new Vector3(Mathf.Sin(angle),0f,Mathf.Cos(angle))*Random.Range(35f,65f);
   ZoneSystem world=ZoneSystem.instance;
   if(!AmbientEncounterSystem.DeepNorth(point)&&world.IsZoneLoaded(point)&&world.GetGroundHeight(point,out float ground))
   {
    // The point is raised to at least water level before the liquid query so the sample height is
    // not below the ground or the sea.
    point.y=Mathf.Max(ground,world.m_waterLevel);
    float liquid=Floating.GetLiquidLevel(point,1f,LiquidType.Water);
    // Over water the troll lands on the surface rather than the seabed, plus the ability's ground
    // offset.
    point.y=Mathf.Max(ground,liquid)+ability.m_spawnGroundOffset;
    if(!Protected(point,requiredClearance)&&AmbientEncounterSystem.AwayFromPlayers(point,requiredClearance)&&!Physics.CheckSphere(point+Vector3.up*2f,2f,LayerMask.GetMask("piece","static_solid"),QueryTriggerInteraction.Ignore))
    {
     // The cooldown starts at the warning, so an impact cancelled later still leaves it in force.
     ability.m_preSpawnEffects.Create(point,Quaternion.identity);AmbientEncounterSystem.BeginCooldown(AmbientEncounterSystem.MeteorCooldownKey,AmbientEncounterSystem.MeteorCooldownSeconds);host.StartCoroutine(Impact(world,ability,point,requiredClearance));AmbientEncounterSystem.Log.LogInfo("Trollstav meteor started at "+point+"; PlayerBase clearance "+requiredClearance.ToString("0")+"m.");return;
    }
   }
  }
 }
 static IEnumerator Impact(ZoneSystem world, SpawnAbility ability, Vector3 point, float protectionRadius)
 {
  yield return new WaitForSeconds(ability.m_preSpawnDelay);
  // The world may have changed or the zone unloaded during the delay, and either case silently
  // drops the impact.
  if(!AmbientEncounterSystem.ServerReady||ZoneSystem.instance!=world||!world.IsZoneLoaded(point))yield break;
  if(Protected(point,protectionRadius)){AmbientEncounterSystem.Log.LogInfo("Meteor impact cancelled: PlayerBase coverage appeared during descent; cooldown retained.");yield break;}
  try
  {
   GameObject troll=Object.Instantiate(ability.m_spawnPrefab[0],point,Quaternion.identity);Character trollCharacter=troll.GetComponent<Character>();if(ability.m_wakeUpAnimation)troll.GetComponent<ZSyncAnimation>().SetBool("wakeup",true);
   // The troll is passed as the AoE owner.
   GameObject aoe=Object.Instantiate(ability.m_aoePrefab,point,Quaternion.identity);aoe.GetComponent<Aoe>().Setup(trollCharacter,Vector3.zero,-1f,null,null,null);ability.m_spawnEffects.Create(point,Quaternion.identity);AmbientEncounterSystem.Log.LogInfo("Trollstav impact spawned vanilla Troll_Summoned; native AI, faction and stats retained.");
  }
  catch(System.Exception ex){AmbientEncounterSystem.Log.LogError("Meteor impact failed; cooldown retained: "+ex);}
 }
}
