/*
 * Turns the game's floors into lava. It binds every setting, resets two settings whose stored
 * value is still an old default, and keeps parsed word lists in static fields that the other
 * classes read. Harmony postfixes send player collisions to LavaBurn, level spawns to
 * LavaSurfaces, and the mass's Start and Update to MassLava. A GameObject that survives scene
 * loads carries the LavaSurfaces and LavaBurn components. The word lists are parsed once at
 * startup and again after any setting changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FloorIsLava
{
    [BepInPlugin("zendelin.floorislava", "Floor Is Lava", "1.0.0")]
    public class FloorIsLavaPlugin : BaseUnityPlugin
    {
        internal new static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled, Survey, LavaMass, MovingLava;
        internal static ConfigEntry<float> MaxSlope, MassTileMeters;
        internal static ConfigEntry<float> MinWidth, MinArea, CrawlHeadroom, DuctHeight, DuctWidth, TileMeters;
        internal static ConfigEntry<float> Damage, TickSeconds, Hop, GraceSeconds;
        internal static ConfigEntry<string> SolidKindsCfg, SeeThroughWordsCfg, SolidWordsCfg, HarmlessCfg;
        /// <summary>
        /// The lists start empty. Until ReadWords runs, SeeThrough rejects every kind.
        /// </summary>
        internal static string[] SolidKinds = Array.Empty<string>()
            , SeeThroughWords = Array.Empty<string>(), SolidWords = Array.Empty<string>();
        internal static HashSet<string> HarmlessScripts = new HashSet<string>();

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Turn the floors into lava.");
            MaxSlope = Config.Bind("Floors", "WalkableSlope", 60f,
                "Steepest tilt (degrees) that's lava. The player slides past 45; 60 makes " +
                "the steep ramps (Abyss tracks) lava too. Read when a level loads, like the " +
                "rest of this section.");
            // A file still holding the old 45 is moved to the new default of 60. Any other value
            // the player chose stays.
            Upgrade(MaxSlope, 45f);
            MinWidth = Config.Bind("Floors", "MinWidth", 1.5f,
                "Narrowest a floor can be (metres): beams, pipes and thin ledges under this stay safe.");
            MinArea = Config.Bind("Floors", "MinArea", 2f, "Smallest lava patch (square metres).");
            DuctHeight = Config.Bind("Floors", "DuctHeight", 2.1f,
                "A tunnel lower than this (metres) is a vent or duct: safe. The game's " +
                "ducts are 2.0 m tall, rooms 5 m or more. 0 = off.");
            DuctWidth = Config.Bind("Floors", "DuctWidth", 3f,
                "...if its walls on two opposite sides are closer together than this (metres). " +
                "Wider low rooms are lava.");
            CrawlHeadroom = Config.Bind("Floors", "CrawlHeadroom", 1.6f,
                "Floor with less room than this (metres) above it is a crawlspace (vents, ducts): " +
                "safe. You stand 1.5 m tall, crouch 0.75 m. 0 = off.");
            SolidKindsCfg = Config.Bind("Floors", "LavaSurfaces",
                "standard,metal,vent,carpet,wood,dirt,ice,metafungus,flesh",
                "The game's footstep surfaces (ObjectMaterial: standard, metal, vent, carpet, " +
                "water, sludge, acid, wood, flesh, dirt, ice, chain, metafungus, barnacle) " +
                "that can be lava. Others (chain, liquids, barnacle) stay safe.");
            // A stored list that exactly matches the old default, which has no flesh, is swapped
            // for the new default that includes flesh.
            Upgrade(SolidKindsCfg, "standard,metal,vent,carpet,wood,dirt,ice,metafungus");
            SeeThroughWordsCfg = Config.Bind("Floors", "SafeNames", "glass,window",
                "A surface whose material or texture name has one of these stays safe (see-through). " +
                "Cutout and transparent shaders (render queue 2450+) always are.");
            SolidWordsCfg = Config.Bind("Floors", "SolidNames", "root",
                "A cutout surface (render queue 2450-2499) whose material or texture name has one of " +
                "these is solid anyway (the Nest's giant roots).");
            HarmlessCfg = Config.Bind("Floors", "HarmlessScripts", "ObjectMaterial,ObjectTagger,BakeryLightMesh",
                "Game scripts that don't stop a surface being floor (comma separated class names). " +
                "Any other script on it or above it in the level does.");
            MovingLava = Config.Bind("Floors", "MovingLava", true,
                "Moving and scripted parts (doors, hatches, lifts, fan blades, machines) are lava too. Off = they stay safe.");
            Survey = Config.Bind("Floors", "Survey", false,
                "Log every level's surfaces and why each is or isn't lava.");
            TileMeters = Config.Bind("Look", "TileMeters", 3f, "Size of one lava texture tile in metres.");
            LavaMass = Config.Bind("Look", "LavaMass", true, "The mass gets the lava texture too.");
            MassTileMeters = Config.Bind("Look", "MassTileMeters", 5f,
                "Size of one lava tile on the mass in metres.");
            Damage = Config.Bind("Burn", "Damage", 1f, "Damage per burn while standing on lava (you have 5 HP).");
            TickSeconds = Config.Bind("Burn", "TickSeconds", 0.5f,
                "Seconds between burns while you stay on the lava.");
            Hop = Config.Bind("Burn", "Hop", 4f,
                "Upward kick (m/s) each burn gives you, so you can jump off. 0 = none.");
            GraceSeconds = Config.Bind("Burn", "GraceSeconds", 8f,
                "Seconds after you spawn before the lava burns, to get off the start floor.");
            // The lists are parsed before the patches exist, so no hook can read them while they
            // are still empty.
            ReadWords();
            // Saving writes any upgraded values and any newly bound entries back to the file.
            Config.Save();
            // This fires for any setting, not just the word settings. Each parse assigns fresh
            // arrays and a fresh set rather than changing the old ones.
            Config.SettingChanged += (_, __) => ReadWords();
            var h = new Harmony("zendelin.floorislava");
            h.Patch(AccessTools.Method(typeof(ENT_Player), "OnControllerColliderHit"),
                postfix: new HarmonyMethod(typeof(LavaBurn), nameof(LavaBurn.HitPostfix)));
            h.Patch(AccessTools.Method(typeof(M_Level), "OnSpawn"),
                postfix: new HarmonyMethod(typeof(LavaSurfaces), nameof(LavaSurfaces.SpawnPostfix)));
            h.Patch(AccessTools.Method(typeof(DEN_DeathFloor), "Start"),
                postfix: new HarmonyMethod(typeof(FloorIsLavaPlugin), nameof(MassStartPostfix)));
            h.Patch(AccessTools.Method(typeof(DEN_DeathFloor), "Update"),
                postfix: new HarmonyMethod(typeof(FloorIsLavaPlugin), nameof(MassUpdatePostfix)));
            // DontDestroyOnLoad keeps these components and their state alive across level loads.
            var go = new GameObject("FloorIsLava");
            DontDestroyOnLoad(go);
            go.AddComponent<LavaSurfaces>();
            go.AddComponent<LavaBurn>();
        }

        static void MassStartPostfix(DEN_DeathFloor __instance)
        {
            // The mass texture is applied only when the mod and LavaMass are both on. The Update
            // postfix forwards every frame regardless of these settings.
            if (Enabled.Value && LavaMass.Value) MassLava.Start(__instance);
        }

        static void MassUpdatePostfix(DEN_DeathFloor __instance) => MassLava.Update(__instance);

        // Move a setting off its old default when a new build moves it.
        static void Upgrade<T>(ConfigEntry<T> e, params T[] oldDefaults)
        {
            // Matching uses the type's default equality, so a string must match exactly, including
            // order and spacing.
            if (oldDefaults.Contains(e.Value)) e.Value = (T)e.DefaultValue;
        }

        /// <summary>
        /// This is the smallest upward component a surface normal may have and still count as
        /// floor. 60 degrees gives 0.5, and 45 gives about 0.707.
        /// </summary>
        internal static float MinUp => Mathf.Cos(MaxSlope.Value * Mathf.Deg2Rad);

        /// <summary>
        /// The text is lowercased, split on commas, trimmed, and empty entries are dropped. For
        /// example, " Glass, ,Window" becomes glass and window.
        /// </summary>
        static string[] Words(string s)
            => s.ToLowerInvariant().Split(',').Select(w => w.Trim()).Where(w => w.Length > 0).ToArray();

        static void ReadWords()
        {
            SolidKinds = Words(SolidKindsCfg.Value);
            SeeThroughWords = Words(SeeThroughWordsCfg.Value);
            SolidWords = Words(SolidWordsCfg.Value);
            // These are class names, so they keep their case and are matched case-sensitively.
            HarmlessScripts = new HashSet<string>(
                HarmlessCfg.Value.Split(',').Select(w => w.Trim()).Where(w => w.Length > 0));
        }

        // Null if a surface is solid to footsteps, else why not. Queue 2450-2499
        // is cutout (grilles, fences, chains, vines); the Nest's giant roots draw
        // there anyway.
        internal static string SeeThrough(string mat, string kind, int queue)
        {
            // The kind is lowercased before the check, but mat is not. The word lists are
            // lowercase, so a name matches only where mat's text is lowercase too.
            if (!SolidKinds.Contains(kind.ToLowerInvariant())) return "kind " + kind;
            // Queue 2500 and above is always see-through. Queue 2450 to 2499 is see-through unless
            // mat contains a solid word. For example, queue 2475 with a name containing root
            // passes on to the name check below.
            if (queue >= 2450 && (queue >= 2500 || !SolidWords.Any(w => mat.Contains(w))))
                return "shader queue " + queue;
            // The first see-through word found in the name is the one reported.
            foreach (var w in SeeThroughWords)
                if (mat.Contains(w)) return "name " + w;
            return null;
        }
    }
}
