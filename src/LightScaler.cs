/*
 * Scales the range, intensity, flicker and LOD distance of lights on buildable piece prefabs by
 * percentages from the plugin's config, then pushes the results onto pieces already placed in the
 * world. ScanPrefabs walks the scene's prefabs, records each light's original values in Vanilla,
 * groups lights by prefab name in PrefabLights, and calls ApplyAll. ApplyAll recomputes from those
 * recorded originals, so repeated calls on setting changes do not compound. It writes the prefabs
 * first and then copies the prefab values onto matching placed lights.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace BetterLighting;

/// <summary>Scales the lights of buildable pieces and keeps the placed copies in step.
/// Piece.s_allPieces is the list of every loaded piece.</summary>
internal static class LightScaler {
    /// <summary>
    /// Original values keyed by prefab Light; never cleared, so they survive rescans.
    /// </summary>
    private static readonly Dictionary<Light, VanillaLight> Vanilla = new();
    /// <summary>
    /// Prefab name to that prefab's lights, in GetComponentsInChildren order; rebuilt by each scan.
    /// </summary>
    private static readonly Dictionary<string, Light[]> PrefabLights = new();
    /// <summary>
    /// Read by reflection once when the class initializes; the value is cast, not copied, so this
    /// is the list object the field held at that moment.
    /// </summary>
    private static readonly List<Piece> AllPieces = (List<Piece>)AccessTools.Field(typeof(Piece), "s_allPieces").GetValue(null);
    /// <summary>
    /// Setters for the private base values held by flicker and LOD components on placed lights;
    /// used by CopyToPlaced.
    /// </summary>
    private static readonly AccessTools.FieldRef<LightFlicker, float> FlickerBaseIntensity = AccessTools.FieldRefAccess<LightFlicker, float>("m_baseIntensity");
    private static readonly AccessTools.FieldRef<LightLod, float> LodBaseRange = AccessTools.FieldRefAccess<LightLod, float>("m_baseRange");

    /// <summary>
    /// Total lights across PrefabLights, reported by the scan log line and GetStatus.
    /// </summary>
    private static int prefabLightCount;

    internal static void ScanPrefabs() {
        PrefabLights.Clear();
        prefabLightCount = 0;

        foreach (GameObject prefab in ZNetScene.instance.m_prefabs) {
            // Skips missing prefabs and item prefabs, then anything without a Piece.
            if (!prefab || prefab.GetComponent<ItemDrop>()) continue;
            Piece piece = prefab.GetComponent<Piece>();
            // Pieces from the hammer's Crafting tab keep their vanilla lights.
            if (!piece || piece.m_category == Piece.PieceCategory.Crafting) continue;

            // Passing true includes lights on inactive children.
            Light[] lights = prefab.GetComponentsInChildren<Light>(true);
            if (lights.Length == 0) continue;

            // Captures only lights not seen before: on a later scan the prefab lights already hold
            // scaled values, and recapturing them would make each rescan scale values that were
            // already scaled.
            foreach (Light light in lights)
                if (!Vanilla.ContainsKey(light))
                    Vanilla[light] = Capture(light);

            PrefabLights[prefab.name] = lights;
            prefabLightCount += lights.Length;
        }

        ApplyAll();
        Plugin.Log.LogInfo($"Scaled {prefabLightCount} lights on {PrefabLights.Count} piece types: {Plugin.GetSettingsSummary()}");
    }

    /// <summary>
    /// Records the light's current values and references to its flicker and LOD components; fields
    /// for an absent component stay zero.
    /// </summary>
    private static VanillaLight Capture(Light light) {
        VanillaLight vanilla = new() {
            Range = light.range,
            Intensity = light.intensity,
            Flicker = light.GetComponent<LightFlicker>()
        };
        if (vanilla.Flicker) {
            vanilla.FlickerStrength = vanilla.Flicker.m_flickerIntensity;
            vanilla.FlickerSpeed = vanilla.Flicker.m_flickerSpeed;
            vanilla.Movement = vanilla.Flicker.m_movement;
        }

        vanilla.Lod = light.GetComponent<LightLod>();
        if (vanilla.Lod)
            vanilla.LodDistance = vanilla.Lod.m_lightDistance;

        return vanilla;
    }

    internal static void ApplyAll() {
        if (ZNetScene.instance == null) return; // Not in a world yet.

        // Example: range 50 gives 1.5 and flicker strength 25 gives 0.75, so a vanilla range of 10
        // becomes 15. A reduction of 100 gives a factor of 0, and the config ranges keep every
        // factor at or above zero.
        float rangeMultiplier = 1f + Plugin.PercentLightRangeIncrease.Value / 100f;
        float intensityMultiplier = 1f + Plugin.PercentLightIntensityIncrease.Value / 100f;
        float flickerStrengthFactor = 1f - Plugin.PercentFlickerStrengthReduction.Value / 100f;
        float flickerSpeedFactor = 1f - Plugin.PercentFlickerSpeedReduction.Value / 100f;

        foreach (Light[] lights in PrefabLights.Values) {
            foreach (Light light in lights) {
                // Skips prefab lights destroyed since the scan.
                if (!light) continue;
                VanillaLight vanilla = Vanilla[light];

                light.range = vanilla.Range * rangeMultiplier;
                light.intensity = vanilla.Intensity * intensityMultiplier;

                if (vanilla.Flicker) {
                    vanilla.Flicker.m_flickerIntensity = vanilla.FlickerStrength * flickerStrengthFactor;
                    vanilla.Flicker.m_flickerSpeed = vanilla.FlickerSpeed * flickerSpeedFactor;
                    // Sway uses the strength reduction, not the speed one.
                    vanilla.Flicker.m_movement = vanilla.Movement * flickerStrengthFactor;
                }

                // LOD distance uses the range factor too.
                if (vanilla.Lod)
                    vanilla.Lod.m_lightDistance = vanilla.LodDistance * rangeMultiplier;
            }
        }

        // Placed pieces copied their prefab's values when they were built; update them too.
        foreach (Piece piece in AllPieces) {
            // Pieces are matched to prefabs by name; pieces whose prefab had no scaled lights are
            // skipped.
            if (!piece || !PrefabLights.TryGetValue(Utils.GetPrefabName(piece.gameObject), out Light[] sources)) continue;

            Light[] lights = piece.GetComponentsInChildren<Light>(true);
            // Lights are paired by index, so a placed piece whose light count differs from its
            // prefab's is left untouched rather than risk pairing the wrong lights.
            if (lights.Length != sources.Length) continue;

            for (int i = 0; i < lights.Length; i++)
                CopyToPlaced(sources[i], lights[i]);
        }
    }

    /// <summary>
    /// A placed light copied its prefab's values in its own Awake(), and its flicker and LOD
    /// keep their own base values, so those are updated along with the light.
    /// </summary>
    private static void CopyToPlaced(Light source, Light light) {
        // vanilla.Flicker and vanilla.Lod are the prefab's own components, which ApplyAll has
        // already rescaled, so this copies scaled values rather than originals; the prefabs must
        // be scaled before this runs.
        VanillaLight vanilla = Vanilla[source];
        // For an inactive object, the light's intensity and range are written directly below as
        // well, not only the components' base values.
        bool off = !light.gameObject.activeInHierarchy;

        LightFlicker flicker = light.GetComponent<LightFlicker>();
        if (flicker && vanilla.Flicker) {
            flicker.m_flickerIntensity = vanilla.Flicker.m_flickerIntensity;
            flicker.m_flickerSpeed = vanilla.Flicker.m_flickerSpeed;
            flicker.m_movement = vanilla.Flicker.m_movement;
            // An active flickering light keeps its current intensity; only the flicker base is set
            // here.
            FlickerBaseIntensity(flicker) = source.intensity;
            if (off) light.intensity = source.intensity;
        } else {
            light.intensity = source.intensity;
        }

        LightLod lod = light.GetComponent<LightLod>();
        if (lod && vanilla.Lod) {
            lod.m_lightDistance = vanilla.Lod.m_lightDistance;
            LodBaseRange(lod) = source.range;
            // Range is written directly when the object is inactive, when m_lightLod is off, or
            // when the current range is above the new value: after lowering the setting from 200
            // to 0, a placed range of 30 over a prefab range of 10 becomes 10.
            if (off || !lod.m_lightLod || light.range > source.range) {
                light.range = source.range;
            }
        } else {
            light.range = source.range;
        }
    }

    internal static string GetStatus() {
        if (ZNetScene.instance == null)
            return "Not in a world.";

        // Counts every loaded piece with a scanned prefab name, including pieces ApplyAll skipped
        // for a light count mismatch.
        int placed = 0;
        foreach (Piece piece in AllPieces)
            if (piece && PrefabLights.ContainsKey(Utils.GetPrefabName(piece.gameObject)))
                placed++;

        return $"Scaled {prefabLightCount} lights on {PrefabLights.Count} piece types; {placed} placed pieces with them are loaded.";
    }

    /// <summary>
    /// The reference fields point at prefab components, which ApplyAll overwrites; only the float
    /// fields keep the originals.
    /// </summary>
    private class VanillaLight {
        public float Range;
        public float Intensity;
        public LightFlicker Flicker;
        public float FlickerStrength;
        public float FlickerSpeed;
        public float Movement;
        public LightLod Lod;
        public float LodDistance;
    }
}
