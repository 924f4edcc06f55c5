// The host's part, as the game and the loader play it: the loader starts the plug-in from its
// assembly with a config folder, the game loads a small world on a listen server with a local
// player, frames run for some simulated seconds, and the log is printed as it is written.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

string configPath = Path.Combine(Path.GetTempPath(), "BifrostBreakoutHost", "config");
Chainloader.Start(configPath, Path.Combine(AppContext.BaseDirectory, "BifrostBreakout.dll"));

// A small world: Meadows in the middle, Mistlands to the east, Mountain to the north, Ocean beyond.
GameWorld.Load(
    new Vector3(700f, 45f, 0f),
    (x, z) => new Vector2(x, z).magnitude > 1800f ? Heightmap.Biome.Ocean
        : x > 500f ? Heightmap.Biome.Mistlands
        : z > 500f ? Heightmap.Biome.Mountain
        : Heightmap.Biome.Meadows,
    (x, z) => new Vector2(x, z).magnitude > 1800f ? 0f : z > 500f && x <= 500f ? 90f : 45f);
EngineLoop.Run(60f);
UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);
System.Console.WriteLine("Host ran 60 simulated seconds; config at " + configPath);
return 0;
