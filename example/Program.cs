// The host's part, as BepInEx and the game play it: loads the plug-in, wakes the local player and
// runs the game's frames until a line "quit" or the end of input. Arguments: none to play alone,
// "server PORT" to host on this machine, "connect HOST:PORT" to join.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;

List<BaseUnityPlugin> plugins = Chainloader.LoadPlugins(Assembly.Load("Agility"));
if (args is ["server", var port]) new ZNet(true).Listen(int.Parse(port));
else if (args is ["connect", var address]) new ZNet(false).Connect(address.Split(':')[0], int.Parse(address.Split(':')[1]));

Player player = new();
player.Awake();
Player.m_localPlayer = player;

Task<string> input = Task.Run(Console.ReadLine);
while (!input.IsCompleted || input.Result is not (null or "quit"))
{
    if (input.IsCompleted) input = Task.Run(Console.ReadLine);
    ZNet.instance?.Update();
    player.Update();
    Thread.Sleep(20);
}

ZNet.instance?.Shutdown();
foreach (BaseUnityPlugin plugin in plugins) UnityEngine.Object.Destroy(plugin);
