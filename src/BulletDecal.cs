/*
 * Assigns a random sprite from decalVariants to this object's SpriteRenderer every time the
 * component is enabled.
 */
using UnityEngine;

public class BulletDecal : MonoBehaviour
{
    public Sprite[] decalVariants;

    private void OnEnable()
    {
        // Pick a random decal variant when enabled
        if (decalVariants != null && decalVariants.Length > 0)
        {
            var sr = GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                // Integer Random.Range excludes the upper bound, so the index stays within the
                // array.
                sr.sprite = decalVariants[Random.Range(0, decalVariants.Length)];
            }
        }
    }
}
