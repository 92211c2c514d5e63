/*
 * Keeps the game's emote catalogue and the player's equipped emote choices. On Awake a single
 * persistent instance pairs fixed text, animation triggers and looping flags with the sounds and
 * sprites assigned in the Inspector, producing one EmoteData per emote. Other components read the
 * catalogue by id through GetData and GetAllIDs. Equipped ids are written both to SaveManager and
 * to PlayerPrefs, and read back from SaveManager first and PlayerPrefs second.
 */
using System.Collections.Generic;
using UnityEngine;

public class EmoteManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake to run; any later EmoteManager removes its own component, so callers
    /// always reach the instance whose list was built.
    /// </summary>
    public static EmoteManager Instance;

    // Holds all emote definitions populated at runtime from serialized refs
    [System.NonSerialized]
    public List<EmoteData> allEmotes;

    // ── Assigned in Inspector ─────────────────────────────────────────────
    [Header("Emote Sounds (assign in Inspector)")]
    public AudioClip waveSound;
    public AudioClip danceSound;
    /// <summary>
    /// The two laugh clips feed two separate entries, LaughMale and LaughFemale, which share one
    /// animation trigger.
    /// </summary>
    public AudioClip laughSoundMale;
    public AudioClip laughSoundFemale;
    public AudioClip tauntSound;
    public AudioClip cheerSound;
    public AudioClip saluteSound;
    public AudioClip flexSound;
    public AudioClip dance1Sound;
    public AudioClip dance2Sound;
    public AudioClip taunt1Sound;
    public AudioClip taunt2Sound;

    [Header("Emote Icons (assign in Inspector)")]
    public Sprite waveSprite;
    public Sprite danceSprite;
    public Sprite laughSprite;
    /// <summary>
    /// Used as the icon of the LaughFemale entry, while laughSprite belongs to LaughMale.
    /// </summary>
    public Sprite laugh1Sprite;
    public Sprite tauntSprite;
    public Sprite cheerSprite;
    public Sprite saluteSprite;
    public Sprite flexSprite;
    public Sprite dance1Sprite;
    public Sprite dance2Sprite;
    public Sprite taunt1Sprite;
    public Sprite taunt2Sprite;

    // ── Emote Definitions ─────────────────────────────────────────────────
    [System.Serializable]
    public struct EmoteData
    {
        /// <summary>
        /// The lookup key for GetData and the string stored in equipped lists and slots; every id
        /// in the list built in Awake is distinct.
        /// </summary>
        public string id;
        public string actionText;
        public string emoteText;
        public Color displayColor;
        /// <summary>
        /// More than one entry can share a trigger: both laugh entries fire Laugh, so they differ
        /// only in sound, icon and id.
        /// </summary>
        public string animationTrigger;
        public AudioClip sound;
        public Sprite icon;
        /// <summary>
        /// Looping emotes keep their sound looping in the preview and are never sent back to idle
        /// on a timer there; in the list below only Dance, Dance1 and Dance2 loop.
        /// </summary>
        public bool isLooping;
    }

    /// <summary>
    /// The list is built only after the singleton check passes, so a duplicate instance returns
    /// early and never builds its own list.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            // DontDestroyOnLoad only works on root objects, so a nested manager stays with its
            // scene and is destroyed when that scene unloads.
            if (transform.parent == null)
                DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            // Only this component is destroyed, not its GameObject, so anything else on that
            // object keeps working.
            Destroy(this);
            return;
        }

        // Build emote list at Awake so Inspector assignments are already applied
        allEmotes = new List<EmoteData>
        {
            new EmoteData
            {
                // GetAllIDs returns ids in list order, so the available emote list shows Wave
                // first and Taunt2 last, twelve entries in all.
                id               = "Wave",
                animationTrigger = "Wave",
                actionText       = "waved",
                emoteText        = "Waving",
                displayColor     = Color.white,
                sound            = waveSound,
                icon             = waveSprite,
                isLooping        = false
            },
            new EmoteData
            {
                id               = "Dance",
                animationTrigger = "Dance",
                actionText       = "danced",
                emoteText        = "Dancing",
                displayColor     = Color.white,
                sound            = danceSound,
                icon             = danceSprite,
                isLooping        = true
            },
            new EmoteData
            {
                id               = "LaughMale",
                animationTrigger = "Laugh",
                actionText       = "laughed",
                emoteText        = "Laughing",
                displayColor     = Color.white,
                sound            = laughSoundMale,
                icon             = laughSprite,
                isLooping        = false
            },
            new EmoteData
            {
                id               = "LaughFemale",
                animationTrigger = "Laugh",
                actionText       = "laughed",
                emoteText        = "Laughing",
                displayColor     = Color.white,
                sound            = laughSoundFemale,
                icon             = laugh1Sprite,
                isLooping        = false
            },
            new EmoteData
            {
                id               = "Taunt",
                animationTrigger = "Taunt",
                actionText       = "taunted",
                emoteText        = "Taunting",
                displayColor     = Color.white,
                sound            = tauntSound,
                icon             = tauntSprite,
                isLooping        = false
            },
            new EmoteData
            {
                id               = "Cheer",
                animationTrigger = "Cheer",
                actionText       = "cheered",
                emoteText        = "Cheering",
                displayColor     = Color.white,
                sound            = cheerSound,
                icon             = cheerSprite,
                isLooping        = false
            },
            new EmoteData
            {
                id               = "Salute",
                animationTrigger = "Salute",
                actionText       = "saluted",
                emoteText        = "Saluting",
                displayColor     = Color.white,
                sound            = saluteSound,
                icon             = saluteSprite,
                isLooping        = false
            },
            new EmoteData
            {
                id               = "Flex",
                animationTrigger = "Flex",
                actionText       = "flexed",
                emoteText        = "Flexing",
                displayColor     = Color.white,
                sound            = flexSound,
                icon             = flexSprite,
                isLooping        = false
            },
            new EmoteData
            {
                id               = "Dance1",
                animationTrigger = "Dance1",
                actionText       = "danced",
                emoteText        = "Dancing",
                displayColor     = Color.white,
                sound            = dance1Sound,
                icon             = dance1Sprite,
                isLooping        = true
            },
            new EmoteData
            {
                id               = "Dance2",
                animationTrigger = "Dance2",
                actionText       = "danced",
                emoteText        = "Dancing",
                displayColor     = Color.white,
                sound            = dance2Sound,
                icon             = dance2Sprite,
                isLooping        = true
            },
            new EmoteData
            {
                id               = "Taunt1",
                animationTrigger = "Taunt1",
                actionText       = "taunted",
                emoteText        = "Taunting",
                displayColor     = Color.white,
                sound            = taunt1Sound,
                icon             = taunt1Sprite,
                isLooping        = false
            },
            new EmoteData
            {
                id               = "Taunt2",
                animationTrigger = "Taunt2",
                actionText       = "taunted",
                emoteText        = "Taunting",
                displayColor     = Color.white,
                sound            = taunt2Sound,
                icon             = taunt2Sprite,
                isLooping        = false
            },
        };
    }

    // ── Lookup ────────────────────────────────────────────────────────────
    public EmoteData GetData(string id)
    {
        // List.Find returns default(EmoteData) when nothing matches: id, sound and icon are null
        // and displayColor is fully transparent black. Callers detect a miss by checking that id
        // is empty.
        return allEmotes.Find(e => e.id == id);
    }

    /// <summary>
    /// Builds a fresh list on each call, so callers can change it without touching the catalogue.
    /// </summary>
    public List<string> GetAllIDs()
    {
        List<string> ids = new List<string>();
        foreach (EmoteData e in allEmotes)
            ids.Add(e.id);
        return ids;
    }

    // ── Persistence ───────────────────────────────────────────────────────
    public void SaveEquippedEmotes(List<string> ids)
    {
        // The null-conditional skips this write when no SaveManager exists, leaving PlayerPrefs as
        // the only store.
        SaveManager.Instance?.SetEquippedEmotes(ids);
        // Also write to PlayerPrefs as a fallback
        PlayerPrefs.SetString("EquippedEmotes", string.Join(",", ids));
        // Ids are joined with commas, so ["Wave","Dance1"] is stored as "Wave,Dance1".
        // GetEquippedEmotes splits it back on commas, which round-trips because no id in the
        // catalogue contains one.
        PlayerPrefs.Save();
    }

    public List<string> GetEquippedEmotes()
    {
        // SaveManager data wins only when its list is non-empty; an empty or missing list falls
        // through to the PlayerPrefs copy.
        if (SaveManager.Instance?.Data?.equippedEmotes != null
            && SaveManager.Instance.Data.equippedEmotes.Count > 0)
        {
            // Returns a copy, so callers editing the result do not change SaveManager's data.
            return new List<string>(SaveManager.Instance.Data.equippedEmotes);
        }

        // Fallback for pre-wired scenes
        string saved = PlayerPrefs.GetString("EquippedEmotes", "");
        // A missing key returns the "" default, which is skipped here instead of being split into
        // a single empty id.
        if (!string.IsNullOrEmpty(saved))
            return new List<string>(saved.Split(','));

        // Callers get an empty list, never null, when nothing has been saved anywhere.
        return new List<string>();
    }
}
