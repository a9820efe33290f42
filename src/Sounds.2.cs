/*
 * Loads sound clips from files beside the plugin and plays them as one-off 2D sources. LoadAll
 * runs as a coroutine from the plugin's Start. A clip that is missing or fails to load stays null,
 * and Play ignores null clips.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace LanroRex
{
    internal static class Sounds
    {
        public static AudioClip Earthquake { get; private set; }

        public static IEnumerator LoadAll(string folder)
        {
            yield return Load(Path.Combine(folder, "Earthquake.ogg"),
                clip => Earthquake = clip);
        }

        private static IEnumerator Load(string path, System.Action<AudioClip> done)
        {
            if (!File.Exists(path))
            {
                LanroRex.Log.LogWarning("Sound not found: " + path);
                yield break;
            }

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                "file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS))
            {
                yield return request.SendWebRequest();
                if (request.isNetworkError || request.isHttpError)
                {
                    LanroRex.Log.LogWarning("Could not load sound " + path + ": " + request.error);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                clip.name = Path.GetFileNameWithoutExtension(path);
                done(clip);
            }
        }

        public static void Play(AudioClip clip, Vector2 position, float pitch, float volume = 1f)
        {
            if (clip == null)
            {
                return;
            }

            GameObject gameObject = new GameObject("Sound " + clip.name)
            { transform = { position = position } };
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            // A spatial blend of 0 plays the sound in 2D, so its position does not change how loud
            // it is.
            source.spatialBlend = 0f;
            source.volume = Mathf.Clamp01(volume * Optionshandler.vol_Master * Optionshandler.vol_Sfx);
            source.pitch = pitch;
            source.Play();
            // A higher pitch plays the clip faster, so a 2 s clip at pitch 2 is removed after 1.1
            // s.
            Object.Destroy(gameObject, clip.length / Mathf.Max(0.1f, pitch) + 0.1f);
        }
    }
}
