using Unity.Collections;
using Unity.Netcode;

/// <summary>
/// The player's replicated identity and stats, on the player root beside NetworkPlayerController.
/// The server writes every value; everyone reads them.
/// </summary>
public class PlayerState : NetworkBehaviour
{
    public NetworkVariable<FixedString32Bytes> PlayerName = new NetworkVariable<FixedString32Bytes>(new FixedString32Bytes("Player"));
    /// <summary>
    /// "SERVER" keeps a state out of the player list.
    /// </summary>
    public NetworkVariable<FixedString32Bytes> Role = new NetworkVariable<FixedString32Bytes>(new FixedString32Bytes("PLAYER"));
    public NetworkVariable<FixedString32Bytes> SelectedCharacterId = new NetworkVariable<FixedString32Bytes>(new FixedString32Bytes("character_0"));

    public NetworkVariable<int> HP = new NetworkVariable<int>(100);
    public NetworkVariable<int> MaxHP = new NetworkVariable<int>(100);
    public NetworkVariable<int> Damage = new NetworkVariable<int>(2);
    public NetworkVariable<int> Defense = new NetworkVariable<int>(1);
    public NetworkVariable<int> Attack = new NetworkVariable<int>(0);
    public NetworkVariable<int> Level = new NetworkVariable<int>(1);
    public NetworkVariable<int> Kills = new NetworkVariable<int>(0);
    public NetworkVariable<int> Deaths = new NetworkVariable<int>(0);
    public NetworkVariable<int> Score = new NetworkVariable<int>(0);
}
