/*
 * Gives every test a fresh host, since xUnit builds one instance per test. The constructor sends
 * Console output into the buffer that Log reads and empties the shared player, card and plug-in
 * lists. Start loads each type of Host.Plugins that was not passed in, then the plugin object, and
 * runs one frame. Dispose destroys the plugin and the players and restores the console.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in the way the host does, with every stand-in loaded, and reads its log.</summary>
public abstract class HostTest : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    protected GameObject plugin;

    protected HostTest()
    {
        Console.SetOut(log);
        Chainloader.PluginInfos.Clear();
        PlayerManager.instance.players.Clear();
        ModdingUtils.Utils.Cards.instance.cards.Clear();
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.IsMasterClient = true;
    }

    protected string Log => log.ToString();

    protected void Start(params Type[] without)
    {
        foreach (Type type in Host.Plugins.Except(without)) Host.Load(type);
        plugin = new GameObject("EmoPatchMod");
        plugin.AddComponent<EmoPatchMod.Plugin>();
        // This frame sends Start to every behaviour made so far.
        EngineLoop.Tick();
    }

    protected static Player NewPlayer(int id = 0)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        player.playerID = id;
        return player;
    }

    protected static CardInfo Card(string name) => ModdingUtils.Utils.Cards.instance.GetCardWithObjectName(name);

    protected static void Tick(int frames = 1) { for (int i = 0; i < frames; i++) EngineLoop.Tick(); }

    protected static int PatchCount() =>
        Harmony.GetAllPatchedMethods().Sum(method => Harmony.GetPatchInfo(method).Owners.Count(owner => owner.StartsWith("emo.")));

    public void Dispose()
    {
        if (plugin != null) UnityEngine.Object.Destroy(plugin);
        foreach (Player player in PlayerManager.instance.players.ToArray()) UnityEngine.Object.Destroy(player.gameObject);
        Console.SetOut(console);
    }
}
