/*
 * Lobby character picker. In Start it restores the saved name and character from SaveManager,
 * builds an inactive preview model for every config under previewSocket, then shows only the
 * current one. The arrow handlers move the index with wraparound, swap the visible model, replay
 * its idle state and save the chosen id. spawnedModels gets exactly one entry per config, null
 * when a prefab or socket is missing, so index i refers to the same character in both lists. Name
 * edits are trimmed, defaulted to "Player" and pushed to SaveManager and MultiplayerManager.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class CharacterSelectUI : MonoBehaviour
{
    [Header("Character Configs — add all characters here in order")]
    public List<CharacterConfig> characters = new List<CharacterConfig>();

    [Header("UI References")]
    public TMP_InputField nameField;
    public TMP_Text characterNameLabel;

    [Header("3D Preview Setup")]
    public Transform previewSocket;
    public int previewLayerIndex = 5;

    
    private int currentIndex = 0;
    private List<GameObject> spawnedModels = new List<GameObject>();

    void Start()
    {
        // With no configs nothing is spawned and the name field listener is never attached.
        if (characters.Count == 0) return;

        if (SaveManager.Instance != null)
        {
            nameField.text = SaveManager.Instance.Data.playerName;
            MultiplayerManager.Instance?.SetPlayerName(SaveManager.Instance.Data.playerName);

            // If no config matches the saved id, currentIndex stays 0.
            for (int i = 0; i < characters.Count; i++)
            {
                if (characters[i].characterId == SaveManager.Instance.Data.selectedCharacterId)
                {
                    currentIndex = i;
                    break;
                }
            }
        }

        nameField.onEndEdit.AddListener(OnNameChanged);
        SpawnAllCharacters();
        ShowCharacter(currentIndex);
    }

    private void SpawnAllCharacters()
    {
        for (int i = 0; i < characters.Count; i++)
        {
            var config = characters[i];
            if (config.characterPrefab == null || previewSocket == null)
            {
                // The null placeholder keeps spawnedModels aligned with characters.
                spawnedModels.Add(null);
                continue;
            }

            GameObject model = Instantiate(config.characterPrefab, previewSocket);
            // Only Z is taken from the config; X and Y stay at the socket origin.
            model.transform.localPosition = new Vector3(0, 0f,config.ZOffset);
            model.transform.localRotation = Quaternion.identity;

            // Disable MonoBehaviours except SimpleTrail — it only runs pure calculations
            foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>())
            {
               if (!(behaviour is SimpleTrail))
                    behaviour.enabled = false;
            }

            // Disable all CharacterControllers — otherwise they push the preview into world geometry
            foreach (var col in model.GetComponentsInChildren<CharacterController>())
                col.enabled = false;

            // Recursion covers the whole nested hierarchy, not just direct children.
            SetLayerRecursively(model, previewLayerIndex);

            Animator anim = model.GetComponentInChildren<Animator>();
            if (anim != null && config.animatorController != null)
                anim.runtimeAnimatorController = config.animatorController;

            // Trigger the idle animation 1 frame later — after the Animator has fully initialized
            if (anim != null && !string.IsNullOrEmpty(config.previewIdleTrigger))
                StartCoroutine(PlayAnimNextFrame(anim, config.previewIdleTrigger, config.previewAnimLayer));

            // Preview weapon — not predicted or networked, safe to parent inside model
            if (config.previewWeaponPrefab != null)
            {
            // The match is exact and case-sensitive, covers inactive children and the root itself,
            // and the first hit in hierarchy order wins.
            Transform weaponSocket = FindChildByName(model.transform, "weaponsocket");
                if (weaponSocket != null)
                {
                    GameObject preWeapon = Instantiate(config.previewWeaponPrefab, weaponSocket);
                    preWeapon.transform.localPosition = config.previewWeaponOffset;
                    preWeapon.transform.localEulerAngles = config.previewWeaponRotation;
                    // The weapon is created after the model's layer pass, so it needs its own.
                    SetLayerRecursively(preWeapon, previewLayerIndex);
                }
            }


            foreach (var trail in model.GetComponentsInChildren<SimpleTrail>())
                trail.Begin();

            // Trails are started before deactivation; ShowCharacter later activates just one
            // model.
            model.SetActive(false);

            spawnedModels.Add(model);
        }
    }

    System.Collections.IEnumerator PlayAnimNextFrame(Animator anim, string stateName, int layer)
    {
        yield return null; // wait one frame
        if (anim != null)
        {
            // The configured name is used as an Animator state name here, not as a trigger.
            anim.Play(stateName, layer);
            yield return null; // wait another frame so Animator processes the state change
        }
    }
    private void ShowCharacter(int index)
    {
        for (int i = 0; i < spawnedModels.Count; i++)
        {
            if (spawnedModels[i] != null)
                spawnedModels[i].SetActive(i == index);
        }

        // Re-trigger idle on the preview layer when switching back to this character
        if (spawnedModels[index] != null)
        {
            var config = characters[index];
            Animator anim = spawnedModels[index].GetComponentInChildren<Animator>();
            if (anim != null && !string.IsNullOrEmpty(config.previewIdleTrigger))
                StartCoroutine(PlayAnimNextFrame(anim, config.previewIdleTrigger, config.previewAnimLayer));
        }

        if (characterNameLabel != null)
            characterNameLabel.text = characters[index].characterName;
    }
    public void OnArrowLeft()
    {
        MainMenuPanelManager.Instance?.PlayButtonClick();
        // Example: with 3 characters, index 0 becomes (0 - 1 + 3) % 3 = 2.
        currentIndex = (currentIndex - 1 + characters.Count) % characters.Count;
        ShowCharacter(currentIndex);
        SaveSelection();
    }

    public void OnArrowRight()
    {
        MainMenuPanelManager.Instance?.PlayButtonClick();
        // Example: with 3 characters, index 2 wraps to 0.
        currentIndex = (currentIndex + 1) % characters.Count;
        ShowCharacter(currentIndex);
        SaveSelection();
    }

    private Transform FindChildByName(Transform parent, string name)
    {
        foreach (var child in parent.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == name)
                return child;
        }
        return null;
    }

    private void SetLayerRecursively(GameObject obj, int newLayer)
    {
        obj.layer = newLayer;
        foreach (Transform child in obj.transform)
            SetLayerRecursively(child.gameObject, newLayer);
    }

    private void OnNameChanged(string newName)
    {
        // Whitespace-only or empty input becomes "Player"; otherwise surrounding spaces are
        // removed, so " abc " becomes "abc".
        string trimmed = string.IsNullOrWhiteSpace(newName) ? "Player" : newName.Trim();
        // Writes the cleaned value back so the field shows what was stored.
        nameField.text = trimmed;
        SaveManager.Instance?.SetPlayerName(trimmed);
        MultiplayerManager.Instance?.SetPlayerName(trimmed);
    }

    private void SaveSelection()
    {
        if (characters.Count == 0) return;
        SaveManager.Instance?.SetCharacter(characters[currentIndex].characterId);
    }

    /// <summary>
    /// Pushes only the saved player name; the character id is stored through SaveSelection instead.
    /// </summary>
    public void ApplyToSession()
    {
        if (SaveManager.Instance == null) return;
        MultiplayerManager.Instance?.SetPlayerName(SaveManager.Instance.Data.playerName);
    }

    public GameObject GetCurrentModel()
    {
        // Returns null for an out-of-range index and for placeholder entries.
        if (spawnedModels == null || currentIndex >= spawnedModels.Count) return null;
        return spawnedModels[currentIndex];
    }

    public CharacterConfig GetCurrentConfig()
    {
        if (characters == null || currentIndex >= characters.Count) return null;
        return characters[currentIndex];
    }
}
