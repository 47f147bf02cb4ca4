// Stand-in for the Unity engine the game runs on: only the members the plug-in and the game's
// stand-in call, with plain bodies. Nothing is rendered; a texture keeps only its size.
using System;
using System.Buffers.Binary;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Calls the object's OnDestroy, as the engine does.</summary>
        public static void Destroy(Object obj) => (obj as MonoBehaviour)?.SendMessage("OnDestroy");
    }

    public class MonoBehaviour : Object
    {
        public Transform transform { get; } = new();

        /// <summary>Calls the method of that name, public or not, as the engine calls Awake and OnDestroy.</summary>
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float magnitude => MathF.Sqrt(Dot(this, this));
        public Vector3 normalized => magnitude > 0f ? this * (1f / magnitude) : zero;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            System.Numerics.Vector3 v = System.Numerics.Vector3.Transform(new(point.x, point.y, point.z), new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w));
            return new Vector3(v.X, v.Y, v.Z);
        }
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0f, 0f);
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public class Rigidbody
    {
        public Vector3 velocity { get; set; }
        public void WakeUp() { }
    }

    public class Animator
    {
        public float speed { get; set; } = 1f;
    }

    public class Texture2D(int width, int height) : Object
    {
        public int width { get; internal set; } = width;
        public int height { get; internal set; } = height;
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's header; the pixels are not kept.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted here, unlike Unity, which also loads JPG.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private init; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }
}
