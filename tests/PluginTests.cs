/*
 * Tests the BetterLighting plugin against the stubbed game, using one plugin and console loaded
 * into static fields. Torch builds prefabs and placed copies, and World puts them in a fresh
 * ZNetScene and raises Jötunn's prefab event to run the scan. AssertLight and BaseValue then read
 * back the lights. Printed captures console output, including the status command's output. Before
 * each test the constructor resets the range setting, the host and Piece's private list of woken
 * pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace BetterLighting.Tests;

// The plugin's state is static, as in the game, so it is loaded once and the tests share one
// class, which xunit never runs in parallel.
public class PluginTests {
    /// <summary>
    /// Covers static and instance fields, so one constant reads both s_allPieces and the private
    /// base values on LightFlicker and LightLod.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
    private const string Defaults = "range +50%, intensity +10%, flicker strength -25%, flicker speed -25%";
    /// <summary>
    /// Created on first use of the class; every test's prefab event and setting change then acts on
    /// this one plugin.
    /// </summary>
    private static readonly Plugin Loaded = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    private static readonly Terminal GameConsole = new GameObject("Console").AddComponent<Terminal>();

    // Each test starts at the defaults, with no host and with the pieces placed before unloaded.
    public PluginTests() {
        // Puts back the default a test may have moved; the stub's entry raises no event when the
        // value is already 50.
        Range.Value = 50;
        // With no ZNet, status reports the local config; a test that needs a host creates one.
        // Emptying s_allPieces keeps the placed copies of earlier tests out of scans and counts.
        ZNet.instance = null!;
        ((List<Piece>)typeof(Piece).GetField("s_allPieces", Private)!.GetValue(null)!).Clear();
    }

    // A configuration manager reaches a setting by binding its section and key again.
    private static ConfigEntry<int> Setting(string section, string key) => Loaded.Config.Bind(section, key, 0);

    /// <summary>
    /// Bind returns the entry the plugin bound first, so the default 0 passed by Setting is never
    /// used.
    /// </summary>
    private static ConfigEntry<int> Range => Setting("Lights", "PercentLightRangeIncrease");

    /// <summary>
    /// Each light starts at range 10, intensity 2, flicker 0.4/8/0.2 and LOD distance 40. Inactive
    /// defaults keep a prefab's Piece from waking.
    /// </summary>
    private static GameObject Torch(string name, bool active = false, float range = 10, int lights = 1, bool lightActive = true) {
        GameObject piece = new(name);
        piece.SetActive(active);
        piece.AddComponent<Piece>();
        for (int i = 0; i < lights; i++) {
            GameObject lightObject = new("light");
            lightObject.transform.SetParent(piece.transform);
            lightObject.SetActive(lightActive);
            Light light = lightObject.AddComponent<Light>();
            (light.range, light.intensity) = (range, 2);
            LightFlicker flicker = lightObject.AddComponent<LightFlicker>();
            (flicker.m_flickerIntensity, flicker.m_flickerSpeed, flicker.m_movement) = (0.4f, 8, 0.2f);
            lightObject.AddComponent<LightLod>().m_lightDistance = 40;
        }
        return piece;
    }

    /// <summary>
    /// Passing true also finds lights under inactive children; only the first light is returned.
    /// </summary>
    private static Light LightOf(GameObject piece) => piece.GetComponentsInChildren<Light>(true)[0];

    private static void AssertLight(GameObject piece, float range, float intensity, float lodDistance, float strength, float speed, float movement) {
        Light light = LightOf(piece);
        LightFlicker flicker = light.GetComponent<LightFlicker>();
        float[] actual = [light.range, light.intensity, light.GetComponent<LightLod>().m_lightDistance, flicker.m_flickerIntensity, flicker.m_flickerSpeed, flicker.m_movement];
        // The tolerance absorbs float rounding, since 2 × 1.1 is not exactly 2.2f.
        Assert.Equal([range, intensity, lodDistance, strength, speed, movement], actual, (a, b) => Math.Abs(a - b) < 0.001f);
    }

    /// <summary>
    /// Throws if the field is missing, because of the null-forgiving operator on GetField.
    /// </summary>
    private static float BaseValue(Component component, string field) => (float)component.GetType().GetField(field, Private)!.GetValue(component)!;

    // Registers the prefabs in a new world, which runs the scan, and returns what was printed.
    private static string World(params GameObject[] prefabs) {
        // Its Awake makes this scene ZNetScene.instance, so the scan sees only these prefabs.
        new GameObject("_NetScene").AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        return Printed(PrefabManager.RaisePrefabsRegistered);
    }

    private static string Printed(Action action) {
        StringWriter output = new();
        // Output stays redirected after the call, but each capture gets a fresh writer, so earlier
        // text never leaks in.
        Console.SetOut(output);
        action();
        return output.ToString();
    }

    private static string Status() => Printed(() => GameConsole.TryRunCommand("betterlighting"));

    /// <summary>
    /// The trailing empty item gives a final newline, as WriteLine does: Lines("a") is "a" plus
    /// NewLine.
    /// </summary>
    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, [.. lines, ""]);

    [Fact]
    public void Loading_binds_the_default_settings_and_registers_the_status_command() {
        // A null scene makes the status command print "Not in a world."
        ZNetScene.instance = null!;
        Assert.Equal(50, Range.Value);
        Assert.Equal(10, Setting("Lights", "PercentLightIntensityIncrease").Value);
        Assert.Equal(25, Setting("Flicker", "PercentFlickerStrengthReduction").Value);
        Assert.Equal(25, Setting("Flicker", "PercentFlickerSpeedReduction").Value);
        Assert.Equal(Lines("BetterLighting 1.0.0", $"Settings (local config): {Defaults}", "Not in a world."), Status());
    }

    [Fact]
    public void Scan_scales_a_piece_prefab_light_and_logs_a_summary() {
        GameObject torch = Torch("piece_groundtorch");
        Assert.Equal(Lines($"[Info   :BetterLighting] Scaled 1 lights on 1 piece types: {Defaults}"), World(torch));
        // With defaults, range 10 × 1.5 = 15, intensity 2 × 1.1 = 2.2, LOD 40 scaled like range to
        // 60, and strength 0.4, speed 8 and movement 0.2 each cut by 25% to 0.3, 6 and 0.15.
        AssertLight(torch, 15, 2.2f, 60, 0.3f, 6, 0.15f);
    }

    [Fact]
    public void Scan_leaves_items_crafting_pieces_and_non_pieces_as_they_were() {
        GameObject item = Torch("Torch");
        item.AddComponent<ItemDrop>();
        GameObject forge = Torch("forge");
        forge.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
        GameObject lamp = new("lamp");
        lamp.SetActive(false);
        lamp.AddComponent<Light>().range = 10;

        // The item with ItemDrop, the Crafting forge and the lamp without a Piece are all skipped.
        Assert.Contains("Scaled 0 lights on 0 piece types", World(item, forge, lamp));
        AssertLight(item, 10, 2, 40, 0.4f, 8, 0.2f);
        AssertLight(forge, 10, 2, 40, 0.4f, 8, 0.2f);
        Assert.Equal(10, LightOf(lamp).range);
    }

    [Fact]
    public void Scan_brings_a_placed_copy_in_step_with_its_prefab() {
        // Active, so its Piece wakes and is listed. Its light is inactive, which the scan still
        // reaches.
        GameObject placed = Torch("piece_groundtorch(Clone)", active: true, lightActive: false);
        World(Torch("piece_groundtorch"));
        AssertLight(placed, 15, 2.2f, 60, 0.3f, 6, 0.15f);
    }

    [Fact]
    public void Placed_copies_get_new_base_values_and_running_flicker_and_lod_are_left_to_catch_up() {
        GameObject shrunk = Torch("piece_groundtorch(Clone)", active: true);
        GameObject wide = Torch("piece_groundtorch(Clone)", active: true, range: 20);
        GameObject twoLights = Torch("piece_groundtorch(Clone)", active: true, lights: 2);

        World(Torch("piece_groundtorch"));

        // The copy that matches its prefab keeps range 10 and intensity 2 on screen, while the
        // flicker and LOD base values become 2.2 and 15. The wide copy's range of 20 becomes 15.
        // The copy with two lights is left wholly unchanged.
        Light light = LightOf(shrunk);
        Assert.Equal(2.2f, BaseValue(light.GetComponent<LightFlicker>(), "m_baseIntensity"), 3);
        Assert.Equal(15, BaseValue(light.GetComponent<LightLod>(), "m_baseRange"), 3);
        AssertLight(shrunk, 10, 2, 60, 0.3f, 6, 0.15f);
        Assert.Equal(15, LightOf(wide).range, 3);
        AssertLight(twoLights, 10, 2, 40, 0.4f, 8, 0.2f);
    }

    [Fact]
    public void A_setting_change_reapplies_the_factors_to_prefabs_and_placed_copies() {
        GameObject torch = Torch("piece_groundtorch");
        GameObject placed = Torch("piece_groundtorch(Clone)", active: true, lightActive: false);
        World(torch);

        // At 100%, range 10 becomes 20 and LOD 40 becomes 80 on both objects.
        Range.Value = 100;

        AssertLight(torch, 20, 2.2f, 80, 0.3f, 6, 0.15f);
        AssertLight(placed, 20, 2.2f, 80, 0.3f, 6, 0.15f);
    }

    [Fact]
    public void Changes_and_rescans_scale_from_vanilla_values_and_are_clamped_to_the_range() {
        GameObject torch = Torch("piece_groundtorch");
        World(torch);

        // A second scan leaves 15 rather than 22.5, so the factors apply to the vanilla value.
        PrefabManager.RaisePrefabsRegistered();
        Assert.Equal(15, LightOf(torch).range, 3);
        Range.Value = 100;
        Range.Value = 0;
        Assert.Equal(10, LightOf(torch).range, 3);
        // 500 is clamped to 200, giving range 10 × 3 = 30.
        Range.Value = 500;
        Assert.Equal(200, Range.Value);
        Assert.Equal(30, LightOf(torch).range, 3);
    }

    [Fact]
    public void Status_command_reports_the_version_the_settings_source_and_the_counts() {
        // Placed before the world is built, so the status command counts it as one loaded placed
        // piece.
        Torch("piece_groundtorch(Clone)", active: true);
        World(Torch("piece_groundtorch"));
        ZNet znet = new GameObject("_ZNet").AddComponent<ZNet>();
        znet.m_isServer = true;

        Assert.Equal(Lines("BetterLighting 1.0.0", $"Settings (this machine (host/solo)): {Defaults}",
            "Scaled 1 lights on 1 piece types; 1 placed pieces with them are loaded."), Status());
        // A client's status says range and intensity come from the host.
        znet.m_isServer = false;
        Assert.Contains($"Settings (range and intensity synced from host): {Defaults}", Status());
        // Without a terminal there is nowhere to write, so nothing is done.
        Assert.Empty(Printed(() => new StatusCommand().Run([], null!)));
    }
}
