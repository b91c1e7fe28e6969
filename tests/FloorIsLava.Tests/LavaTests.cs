using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using FloorIsLava;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony patches and the plug-in's state are global: one start for the run, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FloorIsLava.Tests;

public class LavaTests
{
    /// <summary>
    /// Path of the settings file written before start, read back by the first test.
    /// </summary>
    static readonly string cfg;
    /// <summary>
    /// Kept so Set can reach the running plug-in's Config entries.
    /// </summary>
    static readonly FloorIsLavaPlugin plugin;

    // Started as BepInEx starts it, over a .cfg file that an older build wrote.
    static LavaTests()
    {
        // The folder is set before the component is added, so the plug-in's config file is created
        // here and not beside any real install.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "floorislava-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        cfg = Path.Combine(Paths.ConfigPath, "zendelin.floorislava.cfg");
        // WalkableSlope 45 and the list without flesh are old defaults that start-up must replace,
        // while MinArea 3 must survive untouched.
        File.WriteAllText(cfg, "[Floors]\nWalkableSlope = 45\nLavaSurfaces = standard,metal,vent,carpet,wood,dirt,ice,metafungus\nMinArea = 3\n");
        plugin = new GameObject("BepInEx_Manager").AddComponent<FloorIsLavaPlugin>();
    }

    // Each test starts from an empty world.
    public LavaTests()
    {
        // Unity destroys objects at the end of a frame, so the frames run below are what actually
        // empty the world before the test body.
        Clear<M_Level>();
        Clear<ENT_Player>();
        Clear<DEN_DeathFloor>();
        Run(0.1f);
    }

    [Fact]
    public void Start_WritesEverySettingMovesOldDefaultsPatchesAndMakesTheLavaObject()
    {
        var text = File.ReadAllText(cfg);
        foreach (var section in new[] { "[General]", "[Floors]", "[Look]", "[Burn]" }) Assert.Contains(section, text);
        // Counts key lines that are not comments: 20 means every bound setting was written out.
        Assert.Equal(20, text.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        // Carriage returns are stripped so the expected description block matches on either line
        // ending.
        Assert.Contains("## Turn the floors into lava.\n# Default value: true\nEnabled = true", text.Replace("\r", ""));
        Assert.Contains("WalkableSlope = 60", text);
        Assert.Contains("LavaSurfaces = standard,metal,vent,carpet,wood,dirt,ice,metafungus,flesh", text);
        Assert.Contains("MinArea = 3", text);
        // Single proves that start-up made exactly one lava object, with the burn component on the
        // same GameObject.
        var surfaces = Object.FindObjectsByType<LavaSurfaces>(FindObjectsSortMode.None).Single();
        Assert.Equal("FloorIsLava", surfaces.name);
        Assert.NotNull(surfaces.GetComponent<LavaBurn>());
        // Exactly one postfix per hooked method: patching twice would make Single fail.
        foreach (var m in new[] { (typeof(ENT_Player), "OnControllerColliderHit"), (typeof(M_Level), "OnSpawn"),
            (typeof(DEN_DeathFloor), "Start"), (typeof(DEN_DeathFloor), "Update") })
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(m.Item1, m.Item2)).Postfixes);
    }

    [Fact]
    public void Cover_TheFloorIsLavaAFrameAfterSpawnAndTheGlassIsNot()
    {
        var log = Log(() =>
        {
            var level = LevelLoad.Spawn(new[] { (1, "level Room 0 0 0"), (2, "box Floor 0 -0.5 0 10 1 10"),
                (3, "box Pane 0 3 0 4 0.1 4 mat=Window_Glass") }, Fail).Single();
            // Straight after spawn there is no map yet; one 1/60 s frame must be enough to build
            // it.
            Assert.False(LavaSurfaces.Maps.ContainsKey(level));
            Run(1f / 60f);
            Assert.True(IsLava(level, 3, 0, 3));
            // The pane is 0.1 thick at height 3, so its top is at 3.05; its 4 x 4 size is the 16
            // m2 in the log.
            Assert.False(IsLava(level, 0, 3.05f, 0));
            Assert.Contains(level.GetComponentsInChildren<MeshRenderer>(), r => r.name == "FloorIsLava_Skin" && r.sharedMaterial == LavaTexture.Material);
        });
        Assert.Contains("Lava on Room: 1 floor patches", log);
        Assert.Contains("not lava 16 m2: clear:name glass | Pane", log);
        // Survey is off by default, so only the summary and rejection lines appear.
        Assert.DoesNotContain("Survey of", log);
    }

    [Fact]
    public void Cover_ALevelThatTheSpawnHookMissedIsFoundWithinTwoSeconds()
    {
        // Build leaves OnSpawn uncalled (the Still test calls it by hand), so only a periodic
        // search can find this level; 2.1 s is 126 frames.
        var level = LevelLoad.Build(new[] { (1, "level Missed 0 0 0"), (2, "box Floor 0 -0.5 0 10 1 10") }, Fail).Single();
        Run(2.1f);
        Assert.True(IsLava(level, 0, 0, 0));
    }

    [Fact]
    public void Burn_OnLavaAfterTheGraceEveryTickWithAHop_NeverOnSafeFloor()
    {
        // Spawn has already run 1 s; the glass box is 0.5 tall, so its top is at 0.5.
        var level = Spawn("level Room 0 0 0", "box Floor 0 -0.5 0 10 1 10", "box Safe -3 0.25 -3 2 0.5 2 mat=Glass");
        var player = Player(0, 0, 0);
        Run(7.8f);
        // After 7.8 s more the player is still at full health, so the grace has not run out.
        Assert.Equal(5f, player.health);
        Run(1f);
        Assert.Equal(3f, player.health);
        // Expected hop is 2 x 4 x 10 / 175, about 0.4571, compared to 4 decimal places.
        Assert.Equal(2 * 4f * 10f / 175f, player.pushed.y, 4);

        // A new player object starts its own grace, and safe floor never burns.
        player = Player(-3, 0.5f, -3);
        Run(9f);
        // The player stands on the box's top, and the burn code reports that box as its ground.
        Assert.Equal("Safe", player.ground.name);
        Assert.Equal(5f, player.health);
    }

    [Fact]
    public void Settings_SafeNamesAreReadAgainOnChangeAndEnabledOffStopsTheBurn()
    {
        // The value is changed while running, so the plug-in must read SafeNames again rather than
        // keep the start-up list.
        using (Set("Floors", "SafeNames", "glass,window,marble"))
        {
            var level = Spawn("level Room 0 0 0", "box Floor 0 -0.5 0 10 1 10", "box Marble 0 3 0 4 0.1 4 mat=White_Marble");
            Assert.False(IsLava(level, 0, 3.05f, 0));
            // Rejection keys begin with the reason and the lowered word that matched.
            Assert.Contains(LavaSurfaces.Maps[level].rejected.Keys, k => k.StartsWith("clear:name marble"));
        }
        // With no grace a burn would start at once; only Enabled = false keeps health at 5.
        // Disposal restores the settings in reverse order.
        using (Set("Burn", "GraceSeconds", "0"))
        using (Set("General", "Enabled", "false"))
        {
            var player = Player(0, 0, 0);
            Run(1f);
            Assert.Equal(5f, player.health);
        }
    }

    [Fact]
    public void Texture_TheSkinGetsANewFrameAsTimePassesAndAPaintedMaterialFollows()
    {
        Spawn("level Room 0 0 0", "box Floor 0 -0.5 0 10 1 10");
        var mass = Mass();
        // 0.05 s is 3 frames, enough to make the skin material before it is read.
        Run(0.05f);
        var skin = LavaTexture.Material;
        Assert.Equal("Unlit/Texture", skin.shader.name);
        var first = skin.mainTexture;
        Run(0.25f);
        // 15 more frames must swap in a different texture object, not edit the old one.
        Assert.NotSame(first, skin.mainTexture);
        Assert.StartsWith("FloorIsLava_", skin.mainTexture.name);
        // The painted mass shares the very same texture object as the floor skin.
        Assert.Same(skin.mainTexture, mass.GetComponent<Renderer>().sharedMaterial.mainTexture);
    }

    [Fact]
    public void Mass_IsPaintedOneTileEveryMassTileMetersAndKeepsItOnlyWhileLavaMassIsOn()
    {
        var mass = Mass();
        Run(0.05f);
        var material = mass.GetComponent<Renderer>().sharedMaterial;
        Assert.Equal("Mass (Instance)", material.name);
        Assert.StartsWith("FloorIsLava_", material.mainTexture.name);
        // A 20 x 10 mass gets scale (4, 2), one tile per 5 m; widening it to 30 gives 30 / 5 = 6.
        Assert.Equal((4f, 2f), (material.mainTextureScale.x, material.mainTextureScale.y));
        mass.transform.localScale = new Vector3(30, 1, 10);
        Run(0.05f);
        Assert.Equal(6f, material.mainTextureScale.x, 4);

        using (Set("Look", "LavaMass", "false"))
        {
            // A mass made while LavaMass is off keeps its own material with no texture.
            var plain = Mass();
            Run(0.05f);
            Assert.Equal("Mass", plain.GetComponent<Renderer>().sharedMaterial.name);
            Assert.Null(plain.GetComponent<Renderer>().sharedMaterial.mainTexture);
        }
    }

    [Fact]
    public void Survey_LogsTheReportWithEachSurfaceUnderItsReason()
    {
        string log;
        // MovingLava is off so the Lift, marked moving, is rejected as still.
        using (Set("Floors", "Survey", "true"))
        using (Set("Floors", "MovingLava", "false"))
            log = Log(() => Spawn("level Hall 0 0 0", "box Floor 0 -0.5 0 24 1 24", "box Pane 0 3 5 4 0.1 4 mat=Window_Glass",
                "box Pool -6 0.05 -6 4 0.1 4 kind=water", "box DuctRoof -7 2.1 6 2.6 0.2 6", "box DuctWallA -8.1 1 6 0.2 2 6",
                "box DuctWallB -5.9 1 6 0.2 2 6", "box Beam 0 4 -9 0.6 0.3 8", "box Lift 6 2 6 3 0.3 3 moving"));
        // Grid 48 x 50: the floor spans 24 m = 48 cells of 0.5 m, and the beam reaching z = -13
        // adds 1 m, or 2 cells, beyond -12 on the other axis.
        Assert.Contains("Survey of Hall: cell 0.50 m, grid 48 x 50, footprint 577 m2", log);
        Assert.Matches(@"patch \d+ lava: \d+ m2, lava \d+ m2, .* standard floor\|", log);
        // The 0.6 m beam touches 2 cells across and 16 along: 32 cells x 0.25 m2 = 8 m2.
        Assert.Matches(@"patch \d+ narrow: 8 m2, lava 0 m2, .* standard beam\|", log);
        // Each reason must appear on exactly one log line, and that line must say not lava.
        foreach (var why in new[] { "clear:name glass | Pane", "clear:kind water | Pool", "duct under DuctRoof", "still:Animator | Lift" })
            Assert.Contains("not lava", log.Split('\n').Single(l => l.Contains(why)));
        Assert.Contains("lava at ", log);
    }

    [Fact]
    public void SeeThrough_KindQueueAndNames()
    {
        Assert.Equal("kind water", FloorIsLavaPlugin.SeeThrough("pool|", "water", 2000));
        Assert.Null(FloorIsLavaPlugin.SeeThrough("floor|", "Metal", 2000));
        // Queue 2460 clears a grate but not nest_root, which needs 2500, so the queue limit
        // depends on the name.
        Assert.Equal("shader queue 2460", FloorIsLavaPlugin.SeeThrough("grate|", "standard", 2460));
        Assert.Null(FloorIsLavaPlugin.SeeThrough("nest_root|", "standard", 2460));
        Assert.Equal("shader queue 2500", FloorIsLavaPlugin.SeeThrough("nest_root|", "standard", 2500));
        // Names match as substrings, so window_dirt counts as window.
        Assert.Equal("name window", FloorIsLavaPlugin.SeeThrough("floor|window_dirt", "standard", 2000));
    }

    [Fact]
    public void Words_AreTrimmedAndLowercased_ScriptNamesKeepTheirCase()
    {
        using (Set("Floors", "SafeNames", " Glass, ,WINDOW "))
        using (Set("Floors", "HarmlessScripts", " ObjectMaterial ,,Lever"))
        {
            // Blank entries are dropped after trimming.
            Assert.Equal(new[] { "glass", "window" }, FloorIsLavaPlugin.SeeThroughWords);
            Assert.Equal(new[] { "ObjectMaterial", "Lever" }, FloorIsLavaPlugin.HarmlessScripts);
        }
    }

    [Fact]
    public void Upgrade_MovesOnlyTheOldDefault()
    {
        var path = Path.Combine(Paths.ConfigPath, "upgrade.cfg");
        File.WriteAllText(path, "[Floors]\nWalkableSlope = 50\nLavaSurfaces = metal,standard,vent,carpet,wood,dirt,ice,metafungus\n");
        var file = new ConfigFile(path);
        var slope = file.Bind("Floors", "WalkableSlope", 60f, "");
        var kinds = file.Bind("Floors", "LavaSurfaces", "standard,metal,vent,carpet,wood,dirt,ice,metafungus,flesh", "");
        // Upgrade is private, static and generic, so it is reached by reflection and closed over
        // each setting's type.
        var upgrade = typeof(FloorIsLavaPlugin).GetMethod("Upgrade", BindingFlags.NonPublic | BindingFlags.Static);
        upgrade.MakeGenericMethod(typeof(float)).Invoke(null, new object[] { slope, new[] { 45f } });
        upgrade.MakeGenericMethod(typeof(string)).Invoke(null, new object[] { kinds, new[] { "standard,metal,vent,carpet,wood,dirt,ice,metafungus" } });
        // 50 is not the old default 45, and the reordered list is not equal as a string, so both
        // user values stay.
        Assert.Equal(50f, slope.Value);
        Assert.Equal("metal,standard,vent,carpet,wood,dirt,ice,metafungus", kinds.Value);
    }

    [Fact]
    public void Judge_ABeamUnderMinWidthAndAPatchUnderMinAreaStaySafe_AMoverOnASmallPatchIsLava()
    {
        // The grid starts at -5, so the 1.6 m square covers 3 x 3 cells: 2.25 m2, under MinArea 3.
        var level = Spawn("level Room 0 0 0", "box Floor 0 -0.5 0 10 1 10", "box Beam -3 3 0 0.6 0.2 8",
            "box Small 1.8 3 1.8 1.6 0.2 1.6", "box Lift 2 3 -3 1 0.2 1 moving");
        var patches = LavaSurfaces.Maps[level].patches;
        Assert.False(IsLava(level, -3, 3.1f, 0));
        Assert.Contains(patches, p => p.why == "narrow " && p.mats.ContainsKey("standard beam|"));
        Assert.False(IsLava(level, 1.8f, 3.1f, 1.8f));
        Assert.Contains(patches, p => p.why == "small " && p.cells == 9 && p.mats.ContainsKey("standard small|"));
        // The 1 x 1 lift is far under MinArea, yet it is lava because it moves.
        Assert.True(IsLava(level, 2, 3.1f, -3));
        Assert.True(IsLava(level, 0, 0, -4));
    }

    [Fact]
    public void Headroom_ACrawlspaceAndANarrowDuctAreSafe_AWideLowRoomIsLava()
    {
        // Slab's underside is 1.2 m up: a crawlspace. The duct and LowRoof both have undersides at
        // 2.0 m, but the duct walls leave a 2.0 m gap while LowRoof spans 8 m, so width alone
        // decides between them.
        var level = Spawn("level Room 0 0 0", "box Floor 0 -0.5 0 30 1 30", "box Slab -10 1.3 -10 4 0.2 4",
            "box DuctRoof 0 2.1 -10 2.6 0.2 6", "box WallA -1.1 1 -10 0.2 2 6", "box WallB 1.1 1 -10 0.2 2 6",
            "box LowRoof 8 2.1 8 8 0.2 8");
        var rejected = LavaSurfaces.Maps[level].rejected.Keys;
        Assert.False(IsLava(level, -10, 0, -10));
        Assert.Contains(rejected, k => k.StartsWith("crawlspace under Slab"));
        Assert.False(IsLava(level, 0, 0, -10));
        Assert.Contains(rejected, k => k.StartsWith("duct under DuctRoof"));
        Assert.True(IsLava(level, 8, 0, 8));
    }

    [Fact]
    public void Still_AScriptOrAnimatorKeepsAPartSafeUnlessMovingLava()
    {
        foreach (var moving in new[] { false, true })
            using (Set("Floors", "MovingLava", moving ? "true" : "false"))
            {
                var level = LevelLoad.Build(new[] { (1, "level Room 0 0 0"), (2, "box Floor 0 -0.5 0 20 1 20"),
                    (3, "box Door -5 3 0 4 0.2 4 moving"), (4, "box Hatch 5 3 0 4 0.2 4 kind=metal") }, Fail).Single();
                // Lever is added before OnSpawn, so it is already there when cover is built. The
                // Hatch is metal, so only this script keeps it safe.
                level.GetComponentsInChildren<Transform>().Single(t => t.name == "Hatch").gameObject.AddComponent<Lever>();
                level.OnSpawn();
                Run(0.05f);
                Assert.Equal(moving, IsLava(level, -5, 3.1f, 0));
                Assert.Equal(moving, IsLava(level, 5, 3.1f, 0));
                if (!moving) Assert.Contains(LavaSurfaces.Maps[level].rejected.Keys, k => k.StartsWith("still:Lever | Hatch"));
            }
    }

    [Fact]
    public void Slope_ARampPastWalkableSlopeIsNotLava()
    {
        // At 30 degrees a 35 degree ramp still joins up as one patch: only the slope rule keeps it safe.
        using (Set("Floors", "WalkableSlope", "30"))
        {
            var level = Spawn("level Room 0 0 0", "box Floor 0 -0.5 0 30 1 30", "box Steep -8 3 0 6 0.4 6 rot=0,0,35",
                "box Ramp 8 3 0 6 0.4 6 rot=0,0,25");
            // The point is on the top face: the 0.2 half thickness along the rotated up vector
            // (-sin, cos), e.g. 35 degrees gives x about -8.115 and y about 3.164.
            Assert.False(IsLava(level, -8 - 0.2f * Mathf.Sin(35 * Mathf.Deg2Rad), 3 + 0.2f * Mathf.Cos(35 * Mathf.Deg2Rad), 0));
            Assert.True(IsLava(level, 8 - 0.2f * Mathf.Sin(25 * Mathf.Deg2Rad), 3 + 0.2f * Mathf.Cos(25 * Mathf.Deg2Rad), 0));
        }
    }

    // ------------------------------------------------------------------ the host's part

    class Lever : MonoBehaviour { }

    /// <summary>
    /// Handed to LevelLoad, so a bad level line throws and fails the test.
    /// </summary>
    static void Fail(string message) => throw new InvalidOperationException(message);

    static M_Level Spawn(params string[] lines)
    {
        // Lines are numbered from 1 for the loader's messages.
        var level = LevelLoad.Spawn(lines.Select((text, i) => (i + 1, text)), Fail).Single();
        Run(1f);
        return level;
    }

    static void Clear<T>() where T : Component
    {
        // Destroy takes effect at the end of the frame, so callers must run a frame before the
        // objects are gone.
        foreach (var o in Object.FindObjectsByType<T>(FindObjectsSortMode.None)) Object.Destroy(o.gameObject);
    }

    static bool IsLava(M_Level level, float x, float y, float z) => LavaSurfaces.Maps[level].IsLava(new Vector3(x, y, z));

    static void Run(float seconds)
    {
        // Fixed 1/60 s steps; rounding gives 0.05 s as 3 frames, 2.1 s as 126 and 1/60 s as 1.
        for (int f = 0; f < Math.Round(seconds * 60); f++) Engine.Frame(1f / 60f);
    }

    // The game's player respawns: the old object goes.
    static ENT_Player Player(float x, float y, float z)
    {
        // Only one player object may be present, so the old one is queued for removal first.
        Clear<ENT_Player>();
        var player = new GameObject("Player").AddComponent<ENT_Player>();
        player.transform.position = new Vector3(x, y, z);
        return player;
    }

    static DEN_DeathFloor Mass() => LevelLoad.Mass(Vector3.zero, 20, 10);

    static string Log(Action action)
    {
        var was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // Console is restored in finally, so a failed assertion inside does not leave output
        // redirected.
        try { action(); }
        finally { Console.SetOut(was); }
        return log.ToString();
    }

    // Sets a setting as a configuration manager does; disposing puts it back.
    static Restore Set(string section, string key, string value)
    {
        var entry = plugin.Config[section, key];
        // The serialized form is saved so Restore can write back exactly what was there.
        var was = entry.GetSerializedValue();
        entry.SetSerializedValue(value);
        return new Restore(() => entry.SetSerializedValue(was));
    }

    /// <summary>
    /// Runs the given undo action once, when the using block ends.
    /// </summary>
    sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
