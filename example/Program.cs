// The host's part: loads the plugin as BepInEx does, builds prefabs and placed pieces as the game
// does, raises Jötunn's event, types the status command and changes a setting, printing what the
// plugin did after each step.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BetterLighting;
using Jotunn.Managers;
using UnityEngine;

Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Terminal terminal = new GameObject("Console").AddComponent<Terminal>();
terminal.TryRunCommand("betterlighting");

// Prefabs are inactive, so their pieces don't wake and register as placed.
ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
GameObject item = LitPiece("Torch", Piece.PieceCategory.Misc, active: false, flickerAndLod: true);
item.AddComponent<ItemDrop>();
GameObject unlit = new("piece_chest_wood");
unlit.SetActive(false);
unlit.AddComponent<Piece>();
scene.m_prefabs.AddRange([
    LitPiece("piece_groundtorch", Piece.PieceCategory.Furniture, active: false, flickerAndLod: true),
    LitPiece("piece_brazierfloor01", Piece.PieceCategory.Furniture, active: false),
    LitPiece("forge", Piece.PieceCategory.Crafting, active: false),
    item,
    unlit]);

PrefabManager.RaisePrefabsRegistered();
List<GameObject> placed = [];
Print("After the scan");

placed.Add(LitPiece("piece_groundtorch(Clone)", Piece.PieceCategory.Furniture, active: true, flickerAndLod: true));
GameObject brazier = LitPiece("piece_brazierfloor01(Clone)", Piece.PieceCategory.Furniture, active: true);
brazier.GetComponentsInChildren<Light>(true)[0].gameObject.SetActive(false);
placed.Add(brazier);
placed.Add(LitPiece("forge(Clone)", Piece.PieceCategory.Crafting, active: true));
new GameObject("_ZNet").AddComponent<ZNet>().m_isServer = true;
Print("Placed copies, as built");
terminal.TryRunCommand("betterlighting");

// A configuration manager reaches a setting by binding its section and key again.
ConfigEntry<int> range = plugin.Config.Bind("Lights", "PercentLightRangeIncrease", 0);
range.Value = 100;
Print("PercentLightRangeIncrease set to 100");
range.Value = 500;
Print("PercentLightRangeIncrease set to 500, above its range");

// Builds a piece whose light hangs in a child object, as the game's lit pieces do.
static GameObject LitPiece(string name, Piece.PieceCategory category, bool active, bool flickerAndLod = false) {
    GameObject piece = new(name);
    piece.SetActive(active);
    piece.AddComponent<Piece>().m_category = category;
    GameObject lightObject = new("Point light");
    lightObject.transform.SetParent(piece.transform);
    Light light = lightObject.AddComponent<Light>();
    light.range = 10;
    light.intensity = 2;
    if (flickerAndLod) {
        LightFlicker flicker = lightObject.AddComponent<LightFlicker>();
        flicker.m_flickerIntensity = 0.4f;
        flicker.m_flickerSpeed = 8;
        flicker.m_movement = 0.2f;
        lightObject.AddComponent<LightLod>().m_lightDistance = 40;
    }
    return piece;
}

void Print(string title) {
    Console.WriteLine($"-- {title}");
    foreach (GameObject piece in scene.m_prefabs.Concat(placed)) {
        foreach (Light light in piece.GetComponentsInChildren<Light>(true)) {
            string line = $"   {piece.name}: range {light.range:0.##}, intensity {light.intensity:0.##}";
            LightFlicker flicker = light.GetComponent<LightFlicker>();
            if (flicker)
                line += $", flicker strength {flicker.m_flickerIntensity:0.##}, speed {flicker.m_flickerSpeed:0.##}, movement {flicker.m_movement:0.##}";
            LightLod lod = light.GetComponent<LightLod>();
            if (lod)
                line += $", LOD distance {lod.m_lightDistance:0.##}";
            Console.WriteLine(line);
        }
    }
}
