// Stand-in for the Unity engine: Transform, the object hierarchy and its local/world maths.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part) { next = child; break; }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform)
            {
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 parentScale = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                Engine.OnHierarchyActiveChanged(gameObject, !wasActive);
            }
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }

        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }

        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? m_LocalPosition : parentTransform.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? m_LocalRotation : parentTransform.rotation * m_LocalRotation;
            set => m_LocalRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = parentTransform == null ? Vector3.one : parentTransform.lossyScale;
                return new Vector3(p.x * m_LocalScale.x, p.y * m_LocalScale.y, p.z * m_LocalScale.z);
            }
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            // Only x and y of the value count here, giving a pure z rotation, unlike Unity, which
            // turns Vector3.right onto the full 3D direction with FromToRotation.
            set => rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(value.y, value.x) * Mathf.Rad2Deg);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            // As with right, this builds only a z rotation from x and y, where Unity uses
            // FromToRotation from Vector3.up.
            set => rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(-value.x, value.y) * Mathf.Rad2Deg);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(xAngle, yAngle, zAngle, Space.Self);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion delta = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * delta;
            else rotation = delta * rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);

        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint(p);

        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        internal Transform ReplaceWith(Transform replacement)
        {
            replacement.gameObject = gameObject;
            replacement.parentTransform = parentTransform;
            replacement.m_LocalPosition = m_LocalPosition;
            replacement.m_LocalRotation = m_LocalRotation;
            replacement.m_LocalScale = m_LocalScale;
            replacement.children.AddRange(children);
            foreach (Transform child in children) child.parentTransform = replacement;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(this)] = replacement;
            List<Component> list = gameObject.components;
            list[list.IndexOf(this)] = replacement;
            gameObject.transform = replacement;
            destroyed = true;
            return replacement;
        }
    }
}
