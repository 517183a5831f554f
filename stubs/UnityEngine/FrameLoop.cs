// Stand-in for the host (Unity): time, keyboard input, textures, the application, and the frame loop
// that the host drives one call a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        JoystickButton1 = 331,
        JoystickButton2 = 332,
        JoystickButton3 = 333,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>True during the one frame in which the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>The host presses a key; it is down during the next frame.</summary>
        public static void PressKey(KeyCode key) => Pending.Add(key);

        internal static void OnFrameStart()
        {
            Down.Clear();
            Down.UnionWith(Pending);
            Pending.Clear();
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Bilinear,
    }

    public enum TextureWrapMode
    {
        Clamp,
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private bool _readable = true;

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (!_readable) throw new InvalidOperationException("Texture is not readable.");
            _pixels[y * width + x] = color;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) _readable = false;
        }
    }

    public static class Application
    {
        /// <summary>OnApplicationQuit reaches every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Lifecycle.Behaviours.ToArray())
            {
                Lifecycle.SendMessage(mb, "OnApplicationQuit");
            }
            FrameLoop.DestroyAll();
        }
    }

    /// <summary>
    /// Stand-in for Unity's player loop, driven by the host: each Step is one frame. Time advances,
    /// the host's key and button presses of the frame are latched, pending Start messages run,
    /// Update runs, coroutines resume, and objects destroyed in the frame go.
    /// </summary>
    public static class FrameLoop
    {
        public const float DefaultDeltaTime = 1f / 60f;

        public static void Step(float deltaTime = DefaultDeltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;

            Input.OnFrameStart();
            Rewired.ReInput.OnFrameStart();

            foreach (MonoBehaviour mb in Lifecycle.PendingStart.ToArray())
            {
                Lifecycle.PendingStart.Remove(mb);
                if (!mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    Lifecycle.SendMessage(mb, "Start");
                }
            }

            foreach (MonoBehaviour mb in Lifecycle.Behaviours.ToArray())
            {
                if (mb.started && mb.isActiveAndEnabled)
                {
                    Lifecycle.SendMessage(mb, "Update");
                }
            }

            foreach (Coroutine coroutine in Lifecycle.Coroutines.ToArray())
            {
                if (coroutine.IsDue)
                {
                    coroutine.Advance();
                }
            }
            Lifecycle.Coroutines.RemoveAll(c => c.done);

            Lifecycle.FlushDestroyQueue();
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        /// <summary>Runs frames until the given number of game seconds has passed.</summary>
        public static void RunFor(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                Step();
            }
        }

        /// <summary>Every object goes, kept ones included (the host shuts its world down).</summary>
        public static void DestroyAll()
        {
            foreach (GameObject go in Lifecycle.AllObjects.ToArray())
            {
                if (go.transform.parent == null)
                {
                    Lifecycle.DestroyNow(go);
                }
            }
            Lifecycle.AllObjects.Clear();
            Lifecycle.DestroyQueue.Clear();
            Lifecycle.Coroutines.Clear();
            Lifecycle.PendingStart.Clear();
        }
    }
}
