/*
 * Draws a debug overlay in the top-left corner showing frame rate, round-trip time, frame delta
 * and the Netcode host, server and tick state.
 */
using UnityEngine;
using Unity.Netcode;

public class NetStatsDisplay : MonoBehaviour
{
    private float _fps;
    private float _fpsTimer;

    private void Update()
    {
        _fpsTimer += Time.deltaTime;
        if (_fpsTimer >= 0.5f)
        {
            // Takes the one frame that ends each half-second window and does not average the
            // window, so a 20 ms frame shows 50.
            _fps = 1f / Time.deltaTime;
            _fpsTimer = 0f;
        }
    }

    private void OnGUI()
    {
        if (NetworkManager.Singleton == null) return;

        // Reads the round-trip time for client id 0 only.
        ulong rtt = NetworkManager.Singleton.NetworkConfig.NetworkTransport.GetCurrentRtt(0);

        GUILayout.BeginArea(new Rect(10, 10, 300, 250));
        GUI.color = Color.black;

        GUILayout.Label($"FPS: {_fps:F0}");
        GUILayout.Label($"RTT: {rtt}ms");
        GUILayout.Label($"Frame Delta: {Time.deltaTime * 1000f:F1}ms");
        GUILayout.Label($"Is Host: {NetworkManager.Singleton.IsHost}");
        GUILayout.Label($"Is Server: {NetworkManager.Singleton.IsServer}");
        // When the tick system is null, the label shows an empty tick.
        GUILayout.Label($"Tick: {NetworkManager.Singleton.NetworkTickSystem?.LocalTime.Tick}");

        GUILayout.EndArea();
    }
}
