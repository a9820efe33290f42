/*
 * Loads the pack's sound clips from .ogg files in one folder into static properties, then plays
 * them as one-shot or looping 2D sources. LoadAll yields each file's load in turn. Each Load reads
 * a file through UnityWebRequest and hands the clip to a setter lambda. A clip that is missing or
 * fails to load leaves its property null, and both Play methods return null for a null clip, so
 * callers get silence rather than an error. Volume is the caller's volume times the game's master
 * and effects options.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using static LanroRex.LanroRex;

namespace LanroRex;

/// <summary>Loads the card sounds from .ogg files in a folder.
/// Missing files stay silent, which is fine for a card's flavor.</summary>
internal static class Sounds
{
    /// <summary>
    /// Each stays null until its file has loaded, and stays null for good if it never does.
    /// </summary>
    public static AudioClip Earthquake { get; private set; }
    public static AudioClip Flashbang { get; private set; }
    public static AudioClip Slash { get; private set; }
    public static AudioClip Punch { get; private set; }
    public static AudioClip KameCharge { get; private set; }
    public static AudioClip KameBeam { get; private set; }
    public static AudioClip Shotgun { get; private set; }
    public static AudioClip Bubble { get; private set; }
    public static AudioClip VampiricAura { get; private set; }
    public static AudioClip Pacman { get; private set; }
    public static AudioClip Siren { get; private set; }
    public static AudioClip BlackHole { get; private set; }
    public static AudioClip Sneeze { get; private set; }
    public static AudioClip Revolver { get; private set; }
    public static AudioClip DenialLoop { get; private set; }
    public static AudioClip DenialBlowUp { get; private set; }
    public static AudioClip Cannibalism { get; private set; }
    public static AudioClip Boulder { get; private set; }
    public static AudioClip BoulderExplode { get; private set; }
    public static AudioClip ChainLightning { get; private set; }
    public static AudioClip ChickenBurst { get; private set; }
    public static AudioClip Chicken { get; private set; }
    public static AudioClip Flamethrower { get; private set; }

    /// <summary>
    /// File names are passed exactly as written, spaces and case included. When this runs as a
    /// Unity coroutine, each yield return waits for that file's load to finish before the next
    /// begins.
    /// </summary>
    public static IEnumerator LoadAll(string folder)
    {
        yield return Load(Path.Combine(folder, "Earthquake.ogg"), clip => Earthquake = clip);
        yield return Load(Path.Combine(folder, "Flashbang.ogg"), clip => Flashbang = clip);
        yield return Load(Path.Combine(folder, "Slash.ogg"), clip => Slash = clip);
        yield return Load(Path.Combine(folder, "Punch.ogg"), clip => Punch = clip);
        yield return Load(Path.Combine(folder, "KameCharge.ogg"), clip => KameCharge = clip);
        yield return Load(Path.Combine(folder, "KameBeam.ogg"), clip => KameBeam = clip);
        yield return Load(Path.Combine(folder, "Shotgun.ogg"), clip => Shotgun = clip);
        yield return Load(Path.Combine(folder, "Bubble.ogg"), clip => Bubble = clip);
        yield return Load(Path.Combine(folder, "VampiricAura.ogg"), clip => VampiricAura = clip);
        yield return Load(Path.Combine(folder, "Pacman.ogg"), clip => Pacman = clip);
        yield return Load(Path.Combine(folder, "Siren.ogg"), clip => Siren = clip);
        yield return Load(Path.Combine(folder, "Black_Hole.ogg"), clip => BlackHole = clip);
        yield return Load(Path.Combine(folder, "SNEEZE.ogg"), clip => Sneeze = clip);
        yield return Load(Path.Combine(folder, "Revolver.ogg"), clip => Revolver = clip);
        yield return Load(Path.Combine(folder, "Denial_Loop.ogg"), clip => DenialLoop = clip);
        yield return Load(Path.Combine(folder, "Denial_Blow_Up.ogg"), clip => DenialBlowUp = clip);
        yield return Load(Path.Combine(folder, "Cannibalism.ogg"), clip => Cannibalism = clip);
        yield return Load(Path.Combine(folder, "BOULDER.ogg"), clip => Boulder = clip);
        yield return Load(Path.Combine(folder, "Boulder_EXPLODE.ogg"), clip => BoulderExplode = clip);
        yield return Load(Path.Combine(folder, "Chain lightning PROC.ogg"), clip => ChainLightning = clip);
        yield return Load(Path.Combine(folder, "Chicken_Polymorph_Radius.ogg"), clip => ChickenBurst = clip);
        yield return Load(Path.Combine(folder, "Chicken.ogg"), clip => Chicken = clip);
        yield return Load(Path.Combine(folder, "Flamethrower.ogg"), clip => Flamethrower = clip);
    }

    private static IEnumerator Load(string path, Action<AudioClip> done)
    {
        // Checked first so a missing file logs a warning and ends without sending a request,
        // leaving its property unset.
        if (!File.Exists(path))
        {
            Log.LogWarning($"Sound not found: {path}");
            yield break;
        }
        // Backslashes become slashes and spaces become %20 to form a file URL. For example, a
        // folder path ending in \Chain lightning PROC.ogg ends in /Chain%20lightning%20PROC.ogg.
        using (var request = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/').Replace(" ", "%20"), AudioType.OGGVORBIS))
        {
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError)
            {
                Log.LogWarning($"Could not load sound {path}: {request.error}");
                yield break;
            }
            var clip = DownloadHandlerAudioClip.GetContent(request);
            // Named after the file, so the GameObject created by Play reads, for example, Sound
            // Earthquake.
            clip.name = Path.GetFileNameWithoutExtension(path);
            done(clip);
        }
    }

    /// <summary>Fires off a clip from a card and forgets it.</summary>
    public static AudioSource Play(AudioClip clip, Vector2 position, float pitch, float volume = 1f)
    {
        if (clip == null)
        {
            return null;
        }
        var obj = new GameObject("Sound " + clip.name);
        obj.transform.position = position;
        var source = obj.AddComponent<AudioSource>();
        source.clip = clip;
        // Fully 2D: the position only places the GameObject and does not change how loud the sound
        // is.
        source.spatialBlend = 0f;
        // Clamped to the 0 to 1 range: volume 1 with master 0.8 and effects 0.5 gives 0.4. The
        // options are read once here, so later changes do not alter a sound already playing.
        source.volume = Mathf.Clamp01(volume * Optionshandler.vol_Master * Optionshandler.vol_Sfx);
        source.pitch = pitch;
        source.Play();
        // Lifetime is the clip's playing time at this pitch plus 0.1 s, so a 2 s clip at pitch 0.5
        // lasts 4.1 s. Pitch is floored at 0.1 for the division, so a zero or negative pitch gives
        // ten times the clip length plus 0.1 s.
        UnityEngine.Object.Destroy(obj, (clip.length / Mathf.Max(0.1f, pitch)) + 0.1f);
        return source;
    }

    /// <summary>Same as Play, but looping and with no destroy timer: the caller cuts it off
    /// with <c>Stop()</c> and owns the lifetime.</summary>
    public static AudioSource PlayLoop(AudioClip clip, Vector2 position, float pitch = 1f, float volume = 1f)
    {
        if (clip == null)
        {
            return null;
        }
        var obj = new GameObject("Sound " + clip.name);
        obj.transform.position = position;
        var source = obj.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 0f;
        source.volume = Mathf.Clamp01(volume * Optionshandler.vol_Master * Optionshandler.vol_Sfx);
        source.pitch = pitch;
        // Stop() only silences the source; the GameObject created above stays in the scene until
        // it is destroyed through source.gameObject.
        source.loop = true;
        source.Play();
        return source;
    }
}
