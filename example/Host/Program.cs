// The example host: does BepInEx's part (loads the plug-in) and the game's (spawns the levels of a
// level file, places the player, raises the mass), with frames of 1/60 s.
//   player X Y Z SECONDS   a new player stands there for SECONDS
//   mass X Y Z SX SZ       the mass, SX by SZ metres
//   set SECTION KEY VALUE  changes a setting, as a configuration manager does
//   wait SECONDS           runs frames
//   level …, box …         a level, spawned now (see stubs/Game/LevelLoad.cs)
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using FloorIsLava;
using UnityEngine;

if (args.Length != 1) { Console.Error.WriteLine("usage: Host LEVEL_FILE"); return 2; }
var lines = File.ReadAllLines(args[0]).Select((text, i) => (number: i + 1, text: text.Trim()))
    .Where(l => l.text.Length > 0 && !l.text.StartsWith("#")).ToList();

Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
var plugin = new GameObject("BepInEx_Manager").AddComponent<FloorIsLavaPlugin>();
ENT_Player player = null;
DEN_DeathFloor mass = null;

for (int i = 0; i < lines.Count; i++)
{
    var (number, text) = lines[i];
    var w = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (w[0])
        {
            case "level":
                // The level with its parts, and any levels right after it, spawn together.
                int end = i + 1;
                while (end < lines.Count && (lines[end].text.StartsWith("box ") || lines[end].text.StartsWith("level "))) end++;
                LevelLoad.Spawn(lines.GetRange(i, end - i), Console.WriteLine);
                i = end - 1;
                Run(3f);
                break;
            case "player":
                if (player != null) UnityEngine.Object.Destroy(player.gameObject);
                player = new GameObject("Player").AddComponent<ENT_Player>();
                player.transform.position = new Vector3(F(w[1]), F(w[2]), F(w[3]));
                Run(F(w[4]));
                break;
            case "mass":
                mass = LevelLoad.Mass(new Vector3(F(w[1]), F(w[2]), F(w[3])), F(w[4]), F(w[5]));
                Run(0.5f);
                break;
            case "set":
                plugin.Config[w[1], w[2]].SetSerializedValue(w[3]);
                Console.WriteLine($"set {w[1]}.{w[2]} = {plugin.Config[w[1], w[2]].GetSerializedValue()}");
                break;
            case "wait":
                Run(F(w[1]));
                break;
            default:
                throw new FormatException();
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"line {number}: can't read \"{text}\" ({e.Message}), skipped");
    }
}
return 0;

// Runs frames; then tells what the player stood on and went through, and how the mass looks.
void Run(float seconds)
{
    int burns = 0, hops = 0;
    for (int f = 0; f < Math.Round(seconds * 60); f++)
    {
        float health = player != null ? player.health : 0f, pushed = player != null ? player.pushed.y : 0f;
        Engine.Frame(1f / 60f);
        if (player == null) continue;
        if (player.health < health) burns++;
        if (player.pushed.y > pushed) hops++;
    }
    if (player != null)
        Console.WriteLine($"t={Time.time:F1} s: player at {player.transform.position} on {(player.ground != null ? player.ground.name : "nothing")}: health {player.health}, {burns} burns, {hops} hops");
    if (mass != null)
    {
        var m = mass.GetComponent<Renderer>().sharedMaterial;
        Console.WriteLine($"t={Time.time:F1} s: mass at y {mass.transform.position.y:F2}, material {m.name}, texture {(m.mainTexture != null ? m.mainTexture.name : "none")}, tiling {m.mainTextureScale}");
    }
}

static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
