/*
 * Persistent singleton that maps characterId strings to CharacterConfig assets. The first instance
 * survives scene loads; any later copy destroys its own GameObject.
 */
using UnityEngine;
using System.Collections.Generic;

public class CharacterRegistry : MonoBehaviour
{
    public static CharacterRegistry Instance;

    [Header("Register all CharacterConfigs here")]
    public List<CharacterConfig> characters = new List<CharacterConfig>();

    private Dictionary<string, CharacterConfig> lookup = new Dictionary<string, CharacterConfig>();

    void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        foreach (var character in characters)
        {
            // Empty ids are skipped, and with duplicate ids the later list entry wins.
            if (!string.IsNullOrEmpty(character.characterId))
                lookup[character.characterId] = character;
        }
    }

    public CharacterConfig GetConfig(string id)
    {
        // An unknown id returns null, and a null id makes the dictionary throw.
        lookup.TryGetValue(id, out var config);
        return config;
    }
}
