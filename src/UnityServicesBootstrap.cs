using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

/// <summary>
/// Safe runtime UGS bootstrap.
/// Initializes Unity Services once and signs in anonymously
/// when AuthenticationService.Instance.IsSignedIn reports no session.
/// </summary>
public class UnityServicesBootstrap : MonoBehaviour
{
    /// <summary>
    /// async void: exceptions escaping this method would not be observed, so InitializeServicesSafe
    /// catches them itself.
    /// </summary>
    private async void Awake()
    {
        await InitializeServicesSafe();
    }

    private async Task InitializeServicesSafe()
    {
        // Skips a second run when an earlier bootstrap already finished; a call made during
        // initialization still proceeds.
        if (UnityServices.State == ServicesInitializationState.Initialized) return;

        try
        {
            await UnityServices.InitializeAsync();
            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }
        catch (System.Exception) { /* Silenced - Editor mode (Lobby/Voice) is normal */ }
    }
}
