// The host's part, as the loader and the game do it: loads the plug-in, starts a world with a
// local player, steps frames and hands each line typed on standard input to the game's chat.
// What the player is shown, the chat and console lines and the plug-in's log go to standard output.
using System;
using System.IO;
using BepInEx;
using UnityEngine;

BepInEx.Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
SaveSystem.SavesPath = Path.Combine(Paths.ConfigPath, "saves");
Directory.CreateDirectory(Paths.ConfigPath);
MessageHud.OnShown += text => System.Console.WriteLine("[shown] " + text);
Terminal.OnLine += text => System.Console.WriteLine("[chat] " + text);

// The loader: a kept GameObject with the plug-in on it.
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<IxraRio.Plugin>();

// The world and its managers, then the local player.
var main = new GameObject("_GameMain");
foreach (Type part in new[] { typeof(ZNet), typeof(Game), typeof(ObjectDB), typeof(ZNetScene), typeof(ZoneSystem), typeof(EnvMan),
             typeof(Hud), typeof(EnemyHud), typeof(MessageHud), typeof(InventoryGui), typeof(Chat), typeof(global::Console) })
    main.AddComponent(part);
var player = new GameObject("Player");
player.AddComponent<ZNetView>();
Player.m_localPlayer = player.AddComponent<Player>();
Player.m_localPlayer.SetPlayerID(1, "Player");

for (int i = 0; i < 60; i++) MonoBehaviour.StepFrame();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    Chat.instance.m_input.text = line;
    Chat.instance.InputText();
    for (int i = 0; i < 60; i++) MonoBehaviour.StepFrame();
}
