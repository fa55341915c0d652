// Stand-in for the engine's math and rendering value types (UnityEngine) that the mod and the
// game stand-ins call: Mathf, vectors, colours, shaders and materials. Nothing is drawn; a
// material only names its texture, shader and colour.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 one => new Vector2(1f, 1f);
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

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
    }

    public class Shader
    {
        public readonly string name;

        /// <summary>
        /// Unity has no public Shader constructor and gets shaders through Shader.Find; here a
        /// shader is only its name.
        /// </summary>
        public Shader(string name)
        {
            this.name = name;
        }

        public override string ToString() => name;
    }

    public class Material
    {
        public readonly string texturePath;
        public readonly Shader shader;
        public readonly Color color;

        /// <summary>
        /// Unity's Material takes its texture and colour after construction; here all three are
        /// fixed at once and nothing is drawn.
        /// </summary>
        public Material(string texturePath, Shader shader, Color color)
        {
            this.texturePath = texturePath;
            this.shader = shader;
            this.color = color;
        }

        public override string ToString() => $"{texturePath} [{shader}] {color}";
    }
}
