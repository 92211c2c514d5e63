using Unity.Netcode;

/// <summary>
/// The session's rules, spawned by the server when a session starts; players read StartingHP,
/// gravity and the speed and jump multipliers from Instance.
/// </summary>
public class NetworkGameRules : NetworkBehaviour
{
    public static NetworkGameRules Instance { get; private set; }

    public NetworkVariable<int>   StartingHP         = new NetworkVariable<int>(100);
    public NetworkVariable<float> Gravity            = new NetworkVariable<float>(-30f);
    public NetworkVariable<float> MovementSpeedMulti = new NetworkVariable<float>(1f);
    public NetworkVariable<float> JumpForceMulti     = new NetworkVariable<float>(1f);

    public override void OnNetworkSpawn()
    {
        Instance = this;
    }

    public override void OnNetworkDespawn()
    {
        if (Instance == this) Instance = null;
    }
}
