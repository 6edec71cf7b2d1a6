// Stands in for the game engine's art, sound, text and UI components, the ad call and the screen
// recording: they hold what scripts set, and sounds, ads and recording are printed, not performed.
using System;

namespace UnityEngine
{
    /// <summary>Picture asset (blank).</summary>
    public sealed class Sprite : Object
    {
    }

    /// <summary>Sound asset (silent).</summary>
    public sealed class AudioClip : Object
    {
    }

    /// <summary>Plays sounds by printing the clip's name.</summary>
    public sealed class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) =>
            Console.WriteLine("[Sound] " + (clip ? clip.name : "(no clip)"));
    }

    /// <summary>Material; only the texture offset is kept.</summary>
    public sealed class Material : Object
    {
        public Vector2 mainTextureOffset { get; set; }
    }

    /// <summary>Draws nothing; holds its material.</summary>
    public class Renderer : Component
    {
        private Material _material;

        public Material material => _material ??= new Material();
    }

    /// <summary>Holds its sprite.</summary>
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    /// <summary>World-space text.</summary>
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.UI
{
    /// <summary>UI picture: its sprite and whether it shows.</summary>
    public sealed class Image : Behaviour
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine.Advertisements
{
    /// <summary>Ads: printed.</summary>
    public static class Advertisement
    {
        public static void Show() => Console.WriteLine("[Ad] Advertisement.Show");
    }
}

namespace UnityEngine.Apple.ReplayKit
{
    /// <summary>Screen recording: printed.</summary>
    public static class ReplayKit
    {
        public static bool isRecording { get; private set; }

        public static bool StartRecording()
        {
            isRecording = true;
            Console.WriteLine("[ReplayKit] StartRecording");
            return true;
        }

        public static bool StopRecording()
        {
            isRecording = false;
            Console.WriteLine("[ReplayKit] StopRecording");
            return true;
        }

        internal static void Reset() => isRecording = false;
    }
}
