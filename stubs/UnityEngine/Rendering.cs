// Stand-in for the Unity engine (UnityEngine.dll): renderers, materials, shaders, textures, sprites,
// fonts and the camera, as plain data with no rendering. No engine source was used.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _loaded = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        // Read-only in the engine, which asks the graphics device; here the host's part can mark a
        // shader unusable.
        public bool isSupported { get; set; } = true;

        public static Shader Find(string name)
        {
            if (!_loaded.TryGetValue(name, out Shader shader) || shader == null) _loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Texture2D : Object
    {
        private static Texture2D _white;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }

        public static Texture2D whiteTexture => _white == null ? _white = new Texture2D(4, 4) : _white;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, textureRect = rect };
        }
    }

    public sealed class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(camera => camera.isActiveAndEnabled);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            // A plain perspective from the camera's position looking along +z, with a 60 degree
            // vertical field of view; the screen's origin is bottom-left and z is the depth. Points
            // behind the camera come out mirrored, as in the engine.
            Vector3 eye = transform.position;
            float depth = position.z - eye.z;
            float focal = Screen.height * 0.5f / (float)Math.Tan(Math.PI / 6d);
            return new Vector3(Screen.width * 0.5f + (position.x - eye.x) / depth * focal, Screen.height * 0.5f + (position.y - eye.y) / depth * focal, depth);
        }
    }
}
