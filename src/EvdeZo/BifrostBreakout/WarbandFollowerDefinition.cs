/*
 * Holds one warband follower entry: a prefab name, a count, a level and an optional forced weapon
 * prefab. All of these are set once through the constructors.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace EvdeZo.BifrostBreakout {
    internal sealed class WarbandFollowerDefinition {
        /// <summary>
        /// Leaves the forced weapon null.
        /// </summary>
        internal WarbandFollowerDefinition(string prefab,int count,int level):this(prefab,count,level,null){}
        internal WarbandFollowerDefinition(string prefab,int count,int level,string forcedWeaponPrefab){Prefab=prefab;Count=count;Level=level;ForcedWeaponPrefab=forcedWeaponPrefab;}
        internal string Prefab{get;private set;}
        internal int Count{get;private set;}
        internal int Level{get;private set;}
        internal string ForcedWeaponPrefab{get;private set;}
    }
}
