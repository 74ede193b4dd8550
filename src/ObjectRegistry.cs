/*
 * Keeps a scene-wide list of IRotatable4D targets behind the Instance set in Awake. Registering
 * skips null and duplicates. GetAllObjects prunes destroyed Unity objects and then returns the
 * live internal list, not a copy.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObjectRegistry : MonoBehaviour
{
    public static ObjectRegistry Instance { get; private set; }

    private readonly List<IRotatable4D> objects = new List<IRotatable4D>();

    private void Awake()
    {
        // Instance is overwritten with no check, so the registry that awoke most recently becomes
        // the shared one.
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void Register(IRotatable4D target)
    {
        if (target != null && !objects.Contains(target))
        {
            objects.Add(target);
        }
    }

    public void Unregister(IRotatable4D target)
    {
        objects.Remove(target);
    }

    public IReadOnlyList<IRotatable4D> GetAllObjects()
    {
        objects.RemoveAll(target => target is Object unityObject && unityObject == null);
        return objects;
    }
}
