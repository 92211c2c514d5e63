/*
 * Declares a component whose OnEnable and OnDisable callbacks run no code.
 */
using UnityEngine;

public class ActiveStateWatcher : MonoBehaviour
{
    void OnEnable()
    {
    }

    void OnDisable()
    {
    }
}
