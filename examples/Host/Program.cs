// The host's part, as the game and the loader play it: the loader starts the plug-in from its
// assembly with a config folder, the game loads a small world on a listen server with a local
// player, frames run for some simulated seconds, and the log is printed as it is written.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

string configPath = Path.Combine(Path.GetTempPath(), "BifrostBreakoutHost", "config");
Chainloader.Start(configPath, Path.Combine(AppContext.BaseDirectory, "BifrostBreakout.dll"));
GameWorld.Load(new Vector3(0f, 30f, 0f));
EngineLoop.Run(60f);
UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);
Console.WriteLine("Host ran 60 simulated seconds; config at " + configPath);
return 0;
