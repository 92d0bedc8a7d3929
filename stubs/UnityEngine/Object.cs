// Stand-in for Unity's engine objects (UnityEngine): plain C# objects and components with no
// scene, renderer or frame loop. Only what the plug-in, the game stand-in and the menu stand-ins
// use is here.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private bool _destroyed;

    public HideFlags hideFlags { get; set; }

    /// <summary>Like Unity, a destroyed object counts as missing.</summary>
    public static implicit operator bool(Object exists) => exists is not null && !exists._destroyed;

    /// <summary>Destroys at once; Unity waits for the end of the frame.</summary>
    public static void Destroy(Object target)
    {
        if (target)
        {
            target._destroyed = true;
            target.OnDestroyed();
        }
    }

    /// <summary>There are no scenes to load here, so every object already outlives them.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    private protected virtual void OnDestroyed()
    {
    }
}

[Flags]
public enum HideFlags
{
    None = 0,
    HideAndDontSave = 61,
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new();

    public GameObject(string name = null)
    {
        transform = new Transform { gameObject = this };
        _components.Add(transform);
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>Runs the component's Awake before returning it, as Unity does.</summary>
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        _components.Add(component);
        (component as MonoBehaviour)?.SendMessage("Awake");
        return component;
    }

    internal void CollectComponents(Type type, List<Component> found)
    {
        found.AddRange(_components.FindAll(component => component && type.IsInstanceOfType(component)));
        foreach (var child in transform.Children)
        {
            child.gameObject.CollectComponents(type, found);
        }
    }

    private protected override void OnDestroyed()
    {
        foreach (var component in _components.ToArray())
        {
            Destroy(component);
        }
        foreach (var child in transform.Children.ToArray())
        {
            Destroy(child.gameObject);
        }
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    /// <summary>This object's components first, then each child's, depth first.</summary>
    public Component[] GetComponentsInChildren(Type type, bool includeInactive)
    {
        var found = new List<Component>();
        gameObject.CollectComponents(type, found);
        return found.ToArray();
    }
}

public sealed class Transform : Component
{
    private Transform _parent;

    internal List<Transform> Children { get; } = new();

    public void SetParent(Transform parent)
    {
        _parent?.Children.Remove(this);
        _parent = parent;
        parent?.Children.Add(this);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>Calls a Unity message such as Awake or OnDestroy, which may be private.</summary>
    internal void SendMessage(string message)
    {
        GetType()
            .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?.Invoke(this, null);
    }

    private protected override void OnDestroyed() => SendMessage("OnDestroy");
}
