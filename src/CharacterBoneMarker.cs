using UnityEngine;

/// Place this on any empty child GameObject inside a character's avatar
/// and set its role to identify what bone it marks.
public class CharacterBoneMarker : MonoBehaviour
{
    /// <summary>
    /// Roles are serialized by index, so new values go at the end to keep existing markers' roles
    /// unchanged.
    /// </summary>
    public enum BoneRole
    {
        WeaponSocket,
        LeftHandGrip,
        AttackOrigin,
        AimTarget,
        // Extended rigging anchors
        Spine1,
        Spine2,
        Head,
        RightArm,
        RightForearm,
        RightHand,
        LeftArm,
        LeftForearm,
        LeftHand,
        CharacterModel
    }

    public BoneRole role;
}
