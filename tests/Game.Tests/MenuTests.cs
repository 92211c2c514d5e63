/*
 * Drives the menu scene through named UI objects and checks what the player would see or keep.
 * Panel visibility is read from each panel's CanvasGroup alpha. An emote drag is checked in the
 * save data and in PlayerPrefs, the preview through its AudioSource, and the settings controls
 * through the singletons they feed. Each test loads the menu first. The emote and settings tests
 * then call Restart and read the values back, so they rely on the change being saved when it is
 * made.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>Jobs 3, 7 and 8: the menu's panels, the emote loadout by drag and drop, the settings; what they save is read back at the next start.</summary>
public class MenuTests : World
{
    /// <summary>
    /// A panel counts as hidden at alpha 0 and shown at alpha 1; whether its object is active is
    /// not checked.
    /// </summary>
    static float Alpha(string panel) => Commands.Find(panel).GetComponent<CanvasGroup>().alpha;

    [Fact]
    public void PanelsOpenAndClose()
    {
        Load(Scenes.Menu);
        Assert.Equal(0f, Alpha("PlayPanel"));
        Click("PlayButton", 30);
        Assert.Equal(1f, Alpha("PlayPanel"));
        // Opening the solo panel from the play panel must also fade the play panel out, so the two
        // are not shown together.
        Click("SoloPlayButton", 30);
        Assert.Equal(0f, Alpha("PlayPanel"));
        Assert.Equal(1f, Alpha("SoloPlayPanel"));
        Click("CloseSoloPlayButton", 30);
        Assert.Equal(0f, Alpha("SoloPlayPanel"));
    }

    [Fact]
    public void DraggingAnEmoteOntoASlotEquipsAndSavesIt()
    {
        Load(Scenes.Menu);
        Click("EmotesButton", 30);
        var item = Commands.Find("EmoteItem(Clone)");
        var slot = Commands.Find("EmoteSlot2");
        // The drag runs from the item's position to the slot's position with the slot as the drop
        // target and must report success; Frames(2) then lets the drop be handled.
        Assert.True(EventSystem.Drag(item, item.transform.position, slot.transform.position, slot, 4));
        Frames(2);
        string id = item.GetComponent<EmoteUIItem>().emoteId;
        Assert.Contains(id, SaveManager.Instance.Data.equippedEmotes);
        // The equipped list is also stored in PlayerPrefs as one comma-joined string, in the same
        // order as the save data's list.
        Assert.Equal(string.Join(",", SaveManager.Instance.Data.equippedEmotes), PlayerPrefs.GetString("EquippedEmotes"));
        Restart();
        // After Restart the emote manager reports the id, so the drop was written out and not only
        // held in memory.
        Assert.Contains(id, EmoteManager.Instance.GetEquippedEmotes());

        // With an entry of the menu's slot array left unassigned, a drop is saved all the same.
        Object.FindFirstObjectByType<EmoteSelectionMenu>().equippedSlots[4] = null;
        Click("EmotesButton", 30);
        var other = Commands.Find("EmoteItem(Clone)#3");
        slot = Commands.Find("EmoteSlot1");
        Assert.True(EventSystem.Drag(other, other.transform.position, slot.transform.position, slot, 4));
        Assert.Contains(other.GetComponent<EmoteUIItem>().emoteId, SaveManager.Instance.Data.equippedEmotes);
    }

    [Fact]
    public void ThePreviewPlaysTheEmoteAndCutsOffTheEarlierSound()
    {
        Load(Scenes.Menu);
        Click("EmotesButton", 30);
        var sound = Commands.Find("EmotePreview").GetComponent<AudioSource>();
        // Single fails the test unless exactly one item in the menu carries the id.
        void Preview(string id) => Assert.True(EventSystem.Click(Object.FindObjectsByType<EmoteUIItem>(FindObjectsSortMode.None).Single(i => i.emoteId == id).gameObject));
        Preview("Dance"); // looping, with its sound
        Frames(120);
        Assert.True(sound.isPlaying);
        Preview("Flex"); // no sound clip
        Assert.Equal("Flexing", Commands.Find("EmotePreviewLabel").GetComponent<TMPro.TMP_Text>().text);
        // Switching to an emote with no clip must still stop the looping Dance sound, not leave it
        // playing under the new preview.
        Assert.False(sound.isPlaying);
    }

    [Fact]
    public void SettingsReachTheInputAndSound()
    {
        Load(Scenes.Menu);
        Click("SettingsButton", 30);
        Commands.Find("SensitivitySlider").GetComponent<Slider>().value = 2.5f;
        Commands.Find("MuteUIToggle").GetComponent<Toggle>().isOn = true;
        Commands.Find("MuteAllToggle").GetComponent<Toggle>().isOn = true;
        // The slider and toggles take effect as soon as they change, with no apply button pressed.
        Assert.Equal(2.5f, MobileInputManager.Instance.cameraSensitivity);
        Assert.True(UISoundManager.Instance.MuteAll);

        // The mute flags survive a fresh start.
        Restart();
        Assert.True(UISoundManager.Instance.MuteAll);
        Assert.True(UISoundManager.Instance.MuteUIIngame);
    }
}
