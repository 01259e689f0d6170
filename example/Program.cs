// The loader's and the game's part, nothing more: the stand-in game boots, loads the plug-in from
// Hivekeeper.dll as BepInEx does (config under the game folder, the log on the console), and the
// content is complete.
using System;
using System.IO;

string gameFolder = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game");
string plugin = Path.Combine(AppContext.BaseDirectory, "Hivekeeper.dll");

Game.Boot();
BepInEx.Bootstrap.Chainloader.LoadPlugin(plugin, gameFolder);
Game.ContentLoaded();
