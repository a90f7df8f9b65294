/*
 * Stops two soft dependencies from spamming the log when an object they track is destroyed: a
 * finalizer on each method that throws swallows the MissingReferenceException and reports it once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EmoPatchMod
{
    /// <summary>
    /// Apply must run after the other plug-ins are loaded, since it finds them in
    /// Chainloader.PluginInfos; Remove undoes every patch and resets the shared fields.
    /// </summary>
    internal static class LogErrorFixes
    {
        /// <summary>Plug-in id, type and method whose destroyed-target errors are swallowed.</summary>
        private static readonly string[][] Targets =
        {
            new[] { "com.willuwontu.rounds.MapObjects", "MapObjects.MonoBehaviours.ObjectFollower", "LateUpdate" },
            new[] { "com.willis.rounds.damageindicators", "DamageIndicators.DamageNumberMono", "Update" }
        };
        /// <summary>
        /// Holds each patched method that has already logged a suppression, so each is reported
        /// once until Remove clears the set.
        /// </summary>
        private static readonly HashSet<MethodBase> Reported = new HashSet<MethodBase>();
        private static Harmony harmony;
        private static ManualLogSource logger;

        internal static void Apply(ManualLogSource log)
        {
            logger = log;
            // This id owns every patch added below, so UnpatchSelf in Remove takes off only these.
            harmony = new Harmony(Plugin.ModId + ".logerrorfixes");
            foreach (string[] target in Targets)
            {
                if (!Chainloader.PluginInfos.TryGetValue(target[0], out PluginInfo plugin))
                {
                    log.LogInfo(target[0] + " not installed; its log error fix skipped.");
                    continue;
                }
                // Passing true makes a missing type name throw instead of returning null, which
                // ends Apply before any later target is patched.
                Type type = plugin.Instance.GetType().Assembly.GetType(target[1], true);
                harmony.Patch(AccessTools.DeclaredMethod(type, target[2]),
                    finalizer: new HarmonyMethod(typeof(LogErrorFixes), "Finalizer"));
                log.LogInfo("Log error fix applied to " + target[1] + "." + target[2] + ".");
            }
        }

        internal static void Remove()
        {
            harmony?.UnpatchSelf();
            harmony = null;
            logger = null;
            Reported.Clear();
        }

        internal static Exception Finalizer(Exception __exception, MethodBase __originalMethod)
        {
            // Any other exception, and the null passed when the method did not throw, is handed
            // back, so Harmony rethrows it or does nothing as usual.
            if (!(__exception is MissingReferenceException)) return __exception;
            if (Reported.Add(__originalMethod))
            {
                logger?.LogInfo("Suppressed repeated error in " + __originalMethod.DeclaringType + "." +
                    __originalMethod.Name + ": " + __exception.Message);
            }
            // Returning null tells Harmony to swallow the exception, so that call of the method
            // just ends without an error in the log.
            return null;
        }
    }
}
