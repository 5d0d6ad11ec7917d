/*
 * Plays music and sound effects through four assigned AudioSources and applies saved volume
 * settings to them. Every clip that is played is tagged by its clip name as music or effect in
 * clipTypeMap. GetTypeVolume uses that tag to choose master times music volume or master times
 * effect volume, and StopMusic, StopEffects and the slider handlers use it to decide which sources
 * to change. Clips requested by path are loaded through ResourceController and classed by whether
 * the path mentions music. Volumes are read from PlayerPrefs in Start and written back on each
 * slider change.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Audio;
using OrbCreationExtensions;

public class SoundController : MonoBehaviour
{
    public static SoundController instance;

    public Slider masterVolumeSlider;
    public Slider musicVolumeSlider;
    public Slider effectVolumeSlider;

    public AudioSource music;
    public AudioSource click1;
    public AudioSource effect;
    public AudioSource effectLoop;

    public float masterVolume = 0.8f;
    public float musicVolume = 0.6f;
    public float effectVolume = 1f;

    /// <summary>
    /// Maps a clip name to "music" or "effect". Because the key is the name, two clips with the
    /// same name share one tag. Untagged clips get volume 1 from GetTypeVolume and are skipped by
    /// StopMusic and StopEffects.
    /// </summary>
    Hashtable clipTypeMap = new Hashtable();

    void Awake()
    {
        if (instance == null)
        {
            //If I am the first instance, make me the Singleton
            DontDestroyOnLoad(this);
            instance = this;
        }
        else
        {
            //If a Singleton already exists and you find
            //another reference in scene, destroy it!
            if (this != instance)
                Destroy(this);
        }
    }

    /// <summary>
    /// Saved PlayerPrefs values take priority, and the inspector defaults are used only when no
    /// value has been saved yet.
    /// </summary>
    void Start()
    {
        masterVolume = PlayerPrefs.GetFloat("masterVolume", masterVolume);
        musicVolume = PlayerPrefs.GetFloat("musicVolume", musicVolume);
        effectVolume = PlayerPrefs.GetFloat("effectVolume", effectVolume);

        masterVolumeSlider.value = masterVolume;
        musicVolumeSlider.value = musicVolume;
        effectVolumeSlider.value = effectVolume;

        // Playing the assigned music and click sources records their clips in clipTypeMap. StopAll
        // then silences every AudioSource in the scene, so nothing stays audible, but those clips
        // can still be classed later for volume and stopping.
        PlayMusic(music);
        PlayEffect(click1);
        StopAll();
    }

    public void PlayEffect(AudioSource audioSource)
    {
        if (audioSource.clip == null)
            return;

        clipTypeMap[audioSource.clip.name] = "effect";
        Play(audioSource.clip, false, 1, "effect");
    }

    public void PlayMusic(AudioSource audioSource)
    {
        if (audioSource.clip == null)
            return;

        clipTypeMap[audioSource.clip.name] = "music";
        Play(audioSource.clip, true, 1, "music");
    }

    /// <summary>
    /// Only the music source is checked, so the request is ignored while that source is playing any
    /// clip.
    /// </summary>
    public void PlayMusicIfNoMusic(string soundPath)
    {
        if (music.isPlaying)
            return;

        Play(soundPath, true);
    }

    public void Play(string soundPath, bool loop = false, float overrideVolume = 1)
    {
        AudioClip clip = ResourceController.instance.LoadSound(soundPath);
        if (clip == null)
        {
            Debug.Log("Play: No audio clip named: " + soundPath);
            return;
        }
        // The path text is matched without regard to case: "Melodic/menuclick" becomes an effect,
        // and any path containing "music" becomes music. The tag is stored first because the
        // private Play reads it back as its type.
        if(soundPath.ToLower().Contains("music"))
        {
            clipTypeMap[clip.name] = "music";
        }
        else
        {
            clipTypeMap[clip.name] = "effect";
        }
        
        Debug.Log("Play sound: " + soundPath);
        Debug.Log("Name: " + clip.name);

        Play(clip, loop, overrideVolume, clipTypeMap.GetString(clip.name));
    }

    void Play(AudioClip clip, bool loop = false, float overrideVolume = 1, string type = "effect")
    {
        if (clip != null)
        {
            // Example: a music clip with master 0.8, music 0.6 and override 1 gets 0.8 × 0.6 × 1 =
            // 0.48.
            float typeVolume = GetTypeVolume(clip) * overrideVolume;
            Debug.Log("Volume: " + typeVolume);
            if (type == "effect")
            {
                if (loop)
                {
                    // A call is skipped only when this exact clip is already looping, so repeated
                    // calls don't restart it. A different clip replaces the current loop.
                    if (effectLoop.isPlaying && effectLoop.clip == clip)
                    {
                        return;
                    }
                    Debug.Log("Play Effect Loop");
                    effectLoop.clip = clip;
                    effectLoop.loop = loop;
                    effectLoop.volume = typeVolume;
                    effectLoop.Play();
                }
                else
                {
                    Debug.Log("Play One Clip");
                    // One-shots overlap on the effect source instead of replacing each other.
                    effect.PlayOneShot(clip, typeVolume);
                }
                   
            }
            if (type == "music")
            {
                if (loop)
                {
                    // Unlike the effect loop, music is compared by clip name rather than by
                    // reference.
                    if (music.isPlaying && music.clip.name == clip.name)
                    {
                        return;
                    }
                    Debug.Log("Play Music Loop");
                    music.clip = clip;
                    music.loop = loop;
                    music.volume = typeVolume;
                    music.Play();
                }
                else
                {
                    Debug.Log("Play Music Once");
                    music.PlayOneShot(clip, typeVolume);
                }
            }
        }
    }

    /// <summary>
    /// Searches every AudioSource in the scene, not just the four assigned here.
    /// </summary>
    public bool IsPlaying(AudioClip audioClip)
    {
        AudioSource[] sources = GameObject.FindObjectsOfType<AudioSource>();

        foreach(AudioSource audioSource in sources)
        {
            if (audioSource.clip == audioClip && audioSource.isPlaying)
            {
                return true;
            }
        }

        return false;
    }

    public void Stop(string sound)
    {
        // An empty string, "music" and "effects" are keywords. Any other string is treated as a
        // resource path: the clip is loaded and only the first source holding it is stopped.
        if (sound == string.Empty)
        {
            StopAll();
            return;
        }
        else if (sound == "music")
        {
            StopMusic();
            return;
        }
        else if (sound == "effects")
        {
            StopEffects();
            return;
        }

        AudioClip clip = ResourceController.instance.LoadSound(sound);
        AudioSource[] sources = GameObject.FindObjectsOfType<AudioSource>();

        foreach (AudioSource audioSource in sources)
        {
            if (audioSource.clip == clip)
            {
                audioSource.Stop();
                return;
            }
        }

        Debug.Log("Stop: No audio source active named: " + sound);
    }

    public void StopAll()
    {
        AudioSource[] sources = GameObject.FindObjectsOfType<AudioSource>();

        foreach (AudioSource audioSource in sources)
        {
            audioSource.Stop();
        }
    }

    public void StopMusic()
    {
        AudioSource[] sources = GameObject.FindObjectsOfType<AudioSource>();

        foreach (AudioSource audioSource in sources)
        {
            if (audioSource.clip == null)
                continue;
            if (clipTypeMap.GetString(audioSource.clip.name) == "music")
            {
                audioSource.Stop();
            }
        }
    }

    public void StopEffects()
    {
        AudioSource[] sources = GameObject.FindObjectsOfType<AudioSource>();

        foreach (AudioSource audioSource in sources)
        {
            if (audioSource.clip == null)
                continue;
            if (clipTypeMap.GetString(audioSource.clip.name) == "effect")
            {
                audioSource.Stop();
            }
        }
    }

    /// <summary>
    /// Recomputes the volume of every playing source from its clip's tag. The overrideVolume given
    /// at play time is not applied again, and untagged clips are set to 1. The music and effect
    /// handlers below follow the same steps.
    /// </summary>
    public void OnChangeMasterVolume(float value)
    {
        Debug.Log("OnChangeMasterVolume: " + value);
        masterVolume = value;
        PlayerPrefs.SetFloat("masterVolume", value);
        PlayerPrefs.Save();

        AudioSource[] sources = GameObject.FindObjectsOfType<AudioSource>();

        foreach (AudioSource audioSource in sources)
        {
            if (audioSource.isPlaying)
            {
                audioSource.volume = GetTypeVolume(audioSource.clip);
            }
        }
    }

    public void OnChangeMusicVolume(float value)
    {
        musicVolume = value;
        PlayerPrefs.SetFloat("musicVolume", value);
        PlayerPrefs.Save();

        AudioSource[] sources = GameObject.FindObjectsOfType<AudioSource>();

        foreach (AudioSource audioSource in sources)
        {
            if (audioSource.isPlaying)
            {
                audioSource.volume = GetTypeVolume(audioSource.clip);
            }
        }
    }

    public void OnChangeEffectVolume(float value)
    {
        effectVolume = value;
        PlayerPrefs.SetFloat("effectVolume", value);
        PlayerPrefs.Save();

        AudioSource[] sources = GameObject.FindObjectsOfType<AudioSource>();

        foreach (AudioSource audioSource in sources)
        {
            if (audioSource.isPlaying)
            {
                audioSource.volume = GetTypeVolume(audioSource.clip);
            }
        }
    }

    /// <summary>
    /// Returns 1 when the clip has no tag.
    /// </summary>
    float GetTypeVolume(AudioClip clip)
    {
        float typeVolume = 1;

        if (clipTypeMap.GetString(clip.name) == "music")
            typeVolume = masterVolume * musicVolume;
        else if (clipTypeMap.GetString(clip.name) == "effect")
            typeVolume = masterVolume * effectVolume;

        return typeVolume;
    }
}
