// The host's part, done as the game's plug-in loader does it: the other plug-ins are loaded and
// listed in Chainloader.PluginInfos, the plug-in wakes on its GameObject, frames run, and it is
// destroyed. The log goes to the console.
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    public static readonly Type[] Plugins =
    {
        typeof(CR.CosmicRounds), typeof(FlairsCards.FlairsCards), typeof(CardsPlusPlugin.CardsPlus),
        typeof(SCME.SCME), typeof(MrFuntikMod.MFM), typeof(WWGM.WWGM), typeof(KeysCards.KeysCards),
        typeof(MapObjects.MapObjects), typeof(DamageIndicators.DamageIndicators)
    };

    /// <summary>Loads a plug-in on its own GameObject and lists it under its metadata.</summary>
    public static PluginInfo Load(Type plugin, BepInPlugin metadata = null)
    {
        var info = new PluginInfo
        {
            Metadata = metadata ?? plugin.GetCustomAttribute<BepInPlugin>(),
            Instance = (BaseUnityPlugin)new GameObject(plugin.Name).AddComponent(plugin)
        };
        Chainloader.PluginInfos[info.Metadata.GUID] = info;
        return info;
    }

    public static void Main()
    {
        foreach (Type plugin in Plugins) Load(plugin);
        GameObject host = new GameObject("EmoPatchMod");
        host.AddComponent<EmoPatchMod.Plugin>();
        for (int frame = 0; frame < 5; frame++) EngineLoop.Tick();
        UnityEngine.Object.Destroy(host);
        Console.WriteLine("Plug-in destroyed after 5 frames.");
    }
}
