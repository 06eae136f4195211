// Plain stand-in for the Unity engine: objects, components and their hierarchy only; nothing is rendered and no frame loop runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object {
    public string name { get; set; } = "";

    /// <summary>
    /// Only null gives false in this stub, while in Unity a destroyed object also gives false.
    /// </summary>
    public static implicit operator bool(Object obj) => obj is not null;
}

public class Component : Object {
    public GameObject gameObject { get; internal set; }

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
        gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component { }

public class MonoBehaviour : Behaviour { }

public class Light : Behaviour {
    public float range;
    public float intensity;
}

public class Transform : Component {
    internal Transform parent;
    internal readonly List<Transform> children = new();

    public void SetParent(Transform parent) {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
    }
}

public class GameObject : Object {
    private readonly List<Component> components = new();
    private bool activeSelf = true;

    public GameObject(string name) {
        this.name = name;
        transform = new() { gameObject = this };
        components.Add(transform);
    }

    public Transform transform { get; }

    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only the flag changes here, so making an object active later wakes nothing in this stub,
    /// unlike Unity, which wakes its components when it first becomes active.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    // As in the engine, a component added to an active object is woken at once; on an inactive
    // one, such as a prefab, it is not.
    public T AddComponent<T>() where T : Component, new() {
        T component = new() { gameObject = this };
        components.Add(component);
        if (activeInHierarchy)
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        return component;
    }

    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
        includeInactive || activeInHierarchy
            ? components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
            : Array.Empty<T>();
}
