/*
 * Applies CustomGravity as an acceleration to the attached Rigidbody on each physics step instead
 * of built-in gravity, optionally stopping once the body has been nearly still long enough to
 * sleep.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class CustomGravityRigidbody : MonoBehaviour
{
    [SerializeField]
    bool floatToSleep;

    Rigidbody body;

    float floatDelay;

    void Awake()
    {
        body = GetComponent<Rigidbody>();
        body.useGravity = false;
    }

    void FixedUpdate()
    {
        if (floatToSleep)
        {
            if (body.IsSleeping())
            {
                floatDelay = 0f;
                return;
            }
            if (body.linearVelocity.sqrMagnitude < 0.0001f)
            {
                floatDelay += Time.deltaTime;
                // After about one second of squared speed under 0.0001, gravity is no longer
                // added; any faster motion or actual sleep resets the timer.
                if (floatDelay >= 1f)
                {
                    return;
                }
            }
            else
            {
                floatDelay = 0f;
            }
        }
        body.AddForce(CustomGravity.GetGravity(body.position), ForceMode.Acceleration);
    }
}
