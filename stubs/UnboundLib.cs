// Stand-in for UnboundLib: custom cards, game-mode hooks, and RPCs delivered on this client.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnboundLib
{
    public class Unbound : MonoBehaviour
    {
        private static Unbound instance;
        public static Unbound Instance => instance ?? (instance = new GameObject("Unbound").AddComponent<Unbound>());
    }
}

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        /// <summary>Builds the card object "__Mod__Title" with its stat parts, sets it up and registers it.</summary>
        public static CardInfo BuildCard<T>(string modInitials, string title) where T : CustomCard
        {
            var card = new GameObject("__" + modInitials + "__" + title);
            CardInfo info = card.AddComponent<CardInfo>();
            Gun gun = card.AddComponent<Gun>();
            ApplyCardStats cardStats = card.AddComponent<ApplyCardStats>();
            CharacterStatModifiers statModifiers = card.AddComponent<CharacterStatModifiers>();
            Block block = card.AddComponent<Block>();
            card.AddComponent<T>().SetupCard(info, gun, cardStats, statModifiers, block);
            ModdingUtils.Utils.Cards.instance.cards.Add(info);
            return info;
        }

        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block) { }

        public virtual void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            Block block, CharacterStatModifiers characterStats) { }

        public virtual string GetDescription() => "";

        public virtual CardInfoStat[] GetStats() => Array.Empty<CardInfoStat>();
    }
}

namespace UnboundLib.GameModes
{
    public interface IGameModeHandler { }

    public static class GameModeHooks
    {
        public const string HookGameStart = "GameStart";
        public const string HookGameEnd = "GameEnd";
        public const string HookBattleStart = "BattleStart";
    }

    public static class GameModeManager
    {
        private static readonly List<(string key, Func<IGameModeHandler, IEnumerator> action, int priority)> Hooks =
            new List<(string, Func<IGameModeHandler, IEnumerator>, int)>();

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action, int priority)
        {
            Hooks.Add((key, action, priority));
        }

        public static void RemoveHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            Hooks.RemoveAll(hook => hook.key == key && hook.action == action);
        }

        /// <summary>Runs the key's hooks, highest priority first, each to its end.</summary>
        public static IEnumerator TriggerHook(string key)
        {
            // Hooks get null as their handler here, while UnboundLib passes the current game
            // mode's handler.
            foreach (var hook in Hooks.Where(hook => hook.key == key).OrderByDescending(hook => hook.priority).ToList())
                yield return hook.action(null);
        }
    }
}

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class UnboundRPC : Attribute { }

    public static class NetworkingManager
    {
        /// <summary>Every client runs the RPC; here the one client is this one.</summary>
        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            MethodInfo method = targetType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (method?.GetCustomAttribute<UnboundRPC>() == null)
                throw new MissingMethodException(targetType.FullName, methodName);
            method.Invoke(null, data);
        }
    }
}
