// The start: does the host's part the way BepInEx and the game would, on the stand-ins.
using System;
using RepoEnemyMod;
using UnityEngine;

// BepInEx loads the plug-in by adding it to a kept GameObject.
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<EnemyMod>();

// The game generates a level with one local player, who then presses F3.
StandInGame.Boot();
StandInGame.GenerateLevel(levelsCompleted: 0);
StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
StandIn.Step();
StandIn.PressKey(KeyCode.F3);

// A simulated minute of frames; each new text drawn on screen is printed once.
string shown = null;
for (int frame = 0; frame < 60 * 60; frame++)
{
    StandIn.Step();
    string text = string.Join(" | ", StandIn.ScreenText);
    if (text != shown && text.Length > 0)
    {
        Console.WriteLine($"[screen {Time.time:0.0}s] {text}");
    }
    shown = text;
}
foreach (var error in StandIn.Errors)
{
    Console.WriteLine("[error] " + error);
}
