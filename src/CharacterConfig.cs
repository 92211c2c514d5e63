/*
 * Asset holding the data for one playable character: identity, prefab and animator, voice clips,
 * lobby preview settings, aim calibration and per-weapon grip overrides. Instances are created
 * from the Game/CharacterConfig asset menu. characterId is the key that CharacterRegistry indexes
 * by and that CharacterSelectUI saves.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

[CreateAssetMenu(menuName = "Game/CharacterConfig")]
public class CharacterConfig : ScriptableObject
{
    /// <summary>
    /// One entry per weapon, with local position and Euler pairs for the right hand target, the
    /// weapon socket and the left hand grip, plus an aim rotation offset.
    /// </summary>
    [System.Serializable]
    public struct WeaponGripOverride
    {
        public WeaponConfig weapon;
        [Header("Right Arm Extension (IK Target)")]
        public Vector3 rightHandLocalPosition;
        public Vector3 rightHandLocalEuler;
        [Header("Gun Placement (WeaponSocket)")]
        public Vector3 socketLocalPosition;
        public Vector3 socketLocalEuler;
        [Header("Left Hand Grip (LeftHandGrip)")]
        public Vector3 leftHandLocalPosition;
        public Vector3 leftHandLocalEuler;
        [Header("Aim Correction")]
        public Vector3 aimRotationOffset;
    }
    /// <summary>
    /// characterId should be non-empty and unique: the registry skips empty ids and keeps the last
    /// of any duplicates.
    /// </summary>
    [Header("Identity")]
    public string characterId;
    public string characterName;
    public Sprite portrait;

    [Header("Visuals")]
    public GameObject characterPrefab;
    public RuntimeAnimatorController animatorController;

    [Header("Visual Offsets")]
    public float meshYOffset = 0f;  // pushes the visual mesh down/up without moving the character controller

    public string hitLightTrigger = "HitLight";
    public string hitHeavyTrigger = "HitHeavy";

    /// <summary>
    /// A null or empty array here just means CharacterAudioPlayer finds no clip.
    /// </summary>
    [Header("Voice")]
    public AudioClip[] hitVoices;
    public AudioClip[] deathVoices;
    public AudioClip[] jumpVoices;
    public AudioClip[] attackVoices;
    public AudioClip[] fallVoices;
    public AudioClip[] dashVoices;
    public AudioClip[] glideVoices;
    public AudioClip[] doubleJumpVoices;
    public AudioClip   windLoopClip;
    public string deathTrigger;

    public GameObject previewWeaponPrefab;
    /// <summary>
    /// The select screen passes previewIdleTrigger to Animator.Play as a state name on
    /// previewAnimLayer. It places previewWeaponPrefab under a child named exactly "weaponsocket",
    /// using the offset and rotation below.
    /// </summary>
    [Header("Preview / Lobby")]
    public string previewIdleTrigger = "Idle";
    public int previewAnimLayer = 0; // set this to your Permanent_Lower_Body layer index!
    public Vector3 previewWeaponOffset = Vector3.zero;
    public Vector3 previewWeaponRotation = Vector3.zero;
    /// <summary>
    /// Local Z of the preview model under the select screen's preview socket.
    /// </summary>
    public float ZOffset = 0f;

    // =====================================================================
    // AIM CALIBRATION — Per-character corrections to the aim bone alignment
    // =====================================================================
    [Header("Aim Calibration")]
    public Vector2 cameraRotationOffset = Vector2.zero;

    public float rangedYawOffset = 50f;

    public float pitchOffset = 10f;

    [Header("Per-Weapon Grip Overrides")]
    [Tooltip("Adjust how this character holds specific weapons")]
    public List<WeaponGripOverride> gripOverrides = new List<WeaponGripOverride>();
}
