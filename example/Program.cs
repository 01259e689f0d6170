// The loader's and the game's part, nothing more: the stand-in game boots, loads the plug-in from
// Hivekeeper.dll as BepInEx does (config under the game folder, the log on the console), then plays
// a short single-player run as the Hivekeeper: a Blind Pest ahead, primary held at it, run over.
using System;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

string gameFolder = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game");
string plugin = Path.Combine(AppContext.BaseDirectory, "Hivekeeper.dll");

Game.Boot();
BepInEx.Bootstrap.Chainloader.LoadPlugin(plugin, gameFolder);
Game.ContentLoaded();

Game.StartRun("Hivekeeper");
GameObject pest = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/FlyingVermin/FlyingVerminMaster.prefab").WaitForCompletion();
CharacterBody monster = Game.SpawnMonster(pest, new Vector3(0f, 1f, 12f)).GetBody();
Game.AimAt(monster.corePosition);
Game.Hold(SkillSlot.Primary, 3f);
Game.EndRun();
