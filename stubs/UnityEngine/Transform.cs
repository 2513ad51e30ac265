// Stand-in for part of UnityEngine (Transform, RectTransform), written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Position only: no rotation or scale.
    public class Transform : Component
    {
        internal Vector3 m_localPosition;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Vector3 position
        {
            get => m_parent is null ? m_localPosition : m_parent.position + m_localPosition;
            set => m_localPosition = m_parent is null ? value : value - m_parent.position;
        }

        /// <summary>
        /// Only a getter here; in Unity, parent can also be set, which acts like SetParent with
        /// worldPositionStays true.
        /// </summary>
        public Transform parent { get => m_parent; }
        public int childCount => m_children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return m_children[index];
        }

        // A path of child names separated by '/', as in Unity.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.m_children.Find(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p) p = null;
            if (ReferenceEquals(p, m_parent)) return;
            for (var a = p; !(a is null); a = a.m_parent)
                if (ReferenceEquals(a, this)) throw new InvalidOperationException("A Transform cannot become a child of itself or of its own children.");
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) position = world;
            Lifecycle.Refresh(gameObject);
        }

        // Used by Instantiate: copies this object's own layout, not its place in the hierarchy.
        internal virtual void CopyLayout(Transform from) => m_localPosition = from.m_localPosition;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// A plain stored value in this stub, separate from localPosition and position; in Unity,
        /// setting anchoredPosition also moves the transform.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        // The offsets are the corners relative to the anchors; setting one moves that corner only.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // The size is sizeDelta plus the anchors' share of a RectTransform parent's size.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (m_parent is RectTransform p) size += Vector2.Scale(p.rect.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override void CopyLayout(Transform from)
        {
            base.CopyLayout(from);
            if (!(from is RectTransform r)) return;
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition;
            sizeDelta = r.sizeDelta; pivot = r.pivot;
        }
    }
}
