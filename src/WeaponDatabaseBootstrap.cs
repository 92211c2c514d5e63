/*
 * An empty component: adding it to an object adds no behavior.
 */
using UnityEngine;

public class WeaponDatabaseBootstrap : MonoBehaviour { }
