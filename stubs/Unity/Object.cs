// Stand-in for the Unity engine: the base Object, with Destroy, Instantiate and the Find calls.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int nextInstanceId;

        [NonSerialized] internal int instanceId = ++nextInstanceId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = string.Empty;

        public string name
        {
            get => GetName();
            set => SetName(value ?? string.Empty);
        }

        internal virtual string GetName() => objectName;

        internal virtual void SetName(string value) => objectName = value;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// This is reference equality only, unlike Unity, whose Equals compares as == does; so in
        /// Unity a destroyed object equals null, but here it does not.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => instanceId;

        private static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = IsAlive(a);
            bool bAlive = IsAlive(b);
            if (!aAlive || !bAlive)
            {
                return aAlive == bAlive;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            Engine.ScheduleDestroy(obj, t);
        }

        public static T Instantiate<T>(T original) where T : Object => Cloner.Instantiate(original, null, false, Vector3.zero, Quaternion.identity);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Instantiate(original, parent, false, Vector3.zero, Quaternion.identity);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Cloner.Instantiate(original, null, false, Vector3.zero, Quaternion.identity);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Instantiate(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Cloner.Instantiate(original, parent, true, position, rotation);

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (T found in Engine.FindAll<T>(false))
            {
                return found;
            }
            return null;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        /// <summary>
        /// This stub ignores sortMode, and the order is whatever Engine.FindAll gives. Unity sorts
        /// by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => new List<T>(Engine.FindAll<T>(false)).ToArray();
    }
}
