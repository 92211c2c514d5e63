/*
 * Attaches a character id string to a GameObject for other components.
 */
using UnityEngine;

public class CharacterIdentityTag : MonoBehaviour
{
    public string characterId;
}
