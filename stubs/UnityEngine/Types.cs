// Stand-in for the Unity engine's value types, input and immediate-mode GUI: only the members the
// plugin uses, doing plain arithmetic. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0, 1, 0);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }

        public float y { get; }

        public float width { get; }

        public float height { get; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public enum KeyCode { None, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt }

    public static class Input
    {
        /// <summary>
        /// The keys the host holds down.
        /// </summary>
        public static readonly ISet<KeyCode> keysHeld = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => keysHeld.Contains(key);
    }

    public sealed class GUILayoutOption
    {
    }

    /// <summary>
    /// No window is drawn here: the text area hands its text back unchanged.
    /// </summary>
    public static class GUILayout
    {
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

        public static string TextArea(string text, params GUILayoutOption[] options) => text;
    }

    /// <summary>
    /// Art is not shipped: a sprite is a blank placeholder with a name.
    /// </summary>
    public class Sprite : Object
    {
    }
}
