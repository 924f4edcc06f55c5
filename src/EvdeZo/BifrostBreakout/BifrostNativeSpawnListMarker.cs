/*
 * When the Unity object holding this component is destroyed, its SpawnData list is handed to
 * NativeWorldSpawnerSystem.RemoveSpawnData.
 */
namespace EvdeZo.BifrostBreakout
{
    internal sealed class BifrostNativeSpawnListMarker : UnityEngine.MonoBehaviour
    {
        internal SpawnSystemList List;
        internal System.Collections.Generic.List<SpawnSystem.SpawnData> SpawnData;

        private void OnDestroy() => NativeWorldSpawnerSystem.RemoveSpawnData(SpawnData);
    }
}
