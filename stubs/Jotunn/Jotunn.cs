// Stand-in for the parts of the Jotunn mod library that the plug-in uses, written for this project.
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    /// <summary>
    /// Each of these enums declares only the one value shown here, while Jotunn's own enums have
    /// further members.
    /// </summary>
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }
    public enum AdminOnlyStrictness { Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; }
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) { EnforceAdminOnly = enforceAdminOnly; }
    }

    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    /// <summary>Holds the added status effects and puts them into the game's ObjectDB once it wakes.</summary>
    public class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();

        public readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        private ItemManager()
        {
            new Harmony("jotunn.itemmanager").Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(typeof(ItemManager), nameof(RegisterAll)));
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffects.Add(customStatusEffect);
            if (ObjectDB.instance != null) Register(ObjectDB.instance, customStatusEffect);
            return true;
        }

        private static void RegisterAll(ObjectDB __instance)
        {
            foreach (CustomStatusEffect se in Instance.StatusEffects) Register(__instance, se);
        }

        private static void Register(ObjectDB db, CustomStatusEffect se)
        {
            if (!db.m_StatusEffects.Contains(se.StatusEffect)) db.m_StatusEffects.Add(se.StatusEffect);
        }
    }
}
