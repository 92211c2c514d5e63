/*
 * Persistent singleton that keeps the player's profile in memory and writes it as pretty-printed
 * JSON under persistentDataPath. Load runs once in Awake and creates and saves defaults when no
 * file exists. Each setter changes Data and immediately rewrites the whole file.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class PlayerSaveData
{
    public string playerName = "Player";
    public string selectedCharacterId = "character_0";
    public int level = 1;
    public int experience = 0;
    public int totalKills = 0;
    public int totalMatches = 0;
    public int totalWins = 0;
    public List<string> equippedEmotes = new();
}

public class SaveManager : MonoBehaviour
{
    public static SaveManager Instance;
    private string SavePath => Path.Combine(Application.persistentDataPath, "player_save.json");
    public PlayerSaveData Data { get; private set; }

    private void Awake()
    {
        // A duplicate is destroyed before it can load or overwrite the save.
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        Load();
    }

    public void Load()
    {
        if (File.Exists(SavePath))
        {
            string json = File.ReadAllText(SavePath);
            Data = JsonUtility.FromJson<PlayerSaveData>(json);
            return;
        }
        Data = new PlayerSaveData();
        Save();
    }

    public void Save()
    {
        string json = JsonUtility.ToJson(Data, true);
        File.WriteAllText(SavePath, json);
    }

    /// <summary>
    /// Blank or whitespace names fall back to "Player"; other names are trimmed.
    /// </summary>
    public void SetPlayerName(string name) { Data.playerName = string.IsNullOrWhiteSpace(name) ? "Player" : name.Trim(); Save(); }
    public void SetCharacter(string id) { Data.selectedCharacterId = id; Save(); }
    public void SetEquippedEmotes(List<string> ids) { Data.equippedEmotes = ids; Save(); }
    /// <summary>
    /// Levelling up needs level × 100 XP, with at most one level gained per call. Example: at level
    /// 2 with 150 XP, gaining 100 reaches 250 ≥ 200, so level becomes 3 and 50 XP carries over.
    /// </summary>
    public void AddExperience(int xp) { Data.experience += xp; int xpForNext = Data.level * 100; if (Data.experience >= xpForNext) { Data.level++; Data.experience -= xpForNext; } Save(); }
    public void RecordMatch(bool won) { Data.totalMatches++; if (won) Data.totalWins++; Save(); }
}
