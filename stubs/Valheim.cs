// Plain stand-in for the game's own classes: the fields the plugin reads and writes, and the console; the game itself is not rebuilt.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public class Piece : MonoBehaviour {
    public enum PieceCategory { Misc, Crafting, Furniture }

    // Only placed pieces wake, so this holds placed pieces, not prefabs.
    private static readonly List<Piece> s_allPieces = new();

    public PieceCategory m_category;

    private void Awake() => s_allPieces.Add(this);
}

public class ItemDrop : MonoBehaviour { }

// The private base values are worked by the game's frame loop, which is not rebuilt; the plugin
// reaches them by reflection.
public class LightFlicker : MonoBehaviour {
    public float m_flickerIntensity;
    public float m_flickerSpeed;
    public float m_movement;
    private float m_baseIntensity;
}

public class LightLod : MonoBehaviour {
    public bool m_lightLod = true;
    public float m_lightDistance;
    private float m_baseRange;
}

public class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;
}

public class ZNet : MonoBehaviour {
    public static ZNet instance;

    // Set by the host's part: true when this machine hosts the world.
    public bool m_isServer;

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
}

public class Terminal : MonoBehaviour {
    public void AddString(string text) => Console.WriteLine(text);

    // Runs the command registered under the typed line's first word with the other words as its arguments.
    public void TryRunCommand(string text) {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && CommandManager.Instance.Commands.TryGetValue(words[0], out ConsoleCommand command))
            command.Run(words[1..], this);
    }
}

public static class Utils {
    // Instancing appends "(Clone)" to a copy's name; dropping it matches the copy to its prefab.
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}
