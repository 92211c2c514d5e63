/*
 * Stores animator trigger names and hit-effect names as a reusable asset, with helpers that pick a
 * random death trigger or a light or heavy hit trigger.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Game/GlobalAnimationConfig")]
public class GlobalAnimationConfig : ScriptableObject
{
    [Header("Hit Reactions")]
    public string[] hitLightTriggers = { "HitLight" };
    public string[] hitHeavyTriggers = { "HitHeavy" };

    [Header("Death Animations")]
    public string[] deathTriggers = { "Death_A", "Death_B", "Death_C" };

    [Header("Hit FX")]
    public string hitFleshVFXName      = "Blood_Splatter";
    public string hitFleshSparksVFXName = "HitSpark_Flesh";

    /// <summary>
    /// Integer Random.Range excludes its upper bound, so the index runs from 0 to Length-1. Each
    /// array needs at least one name.
    /// </summary>
    public string RandomDeathTrigger() =>
        deathTriggers[Random.Range(0, deathTriggers.Length)];

    public string RandomHitTrigger(bool heavy) =>
        heavy ? hitHeavyTriggers[Random.Range(0, hitHeavyTriggers.Length)] :
                hitLightTriggers[Random.Range(0, hitLightTriggers.Length)];
}
