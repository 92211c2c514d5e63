// Stand-in for Unity Gaming Services (Unity.Services.Core, Unity.Services.Authentication,
// Unity.Services.Lobbies and Unity.Services.Lobbies.Models): plain working replacement so the
// game's scripts build and run outside Unity. Initialization and anonymous sign-in succeed at
// once; lobbies are kept in memory in this process. Every call returns a completed or faulted Task.
// Host calls: UnityServices.Reset(), AuthenticationService.Reset(), LobbyService.Reset().

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    /// <summary>
    /// Each service is a static front over a private instance that its Reset call swaps for a fresh
    /// one. The lobby store reads AuthenticationService.Instance.PlayerId at each call to identify
    /// the caller, so AsAnotherPlayer changes who creates, joins and sees member data until it is
    /// disposed. Callers receive new Lobby and Player objects built from the stored lobby, never
    /// the stored lists themselves.
    /// </summary>
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initialized
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        /// <summary>Host setting: the machine cannot reach the services, so initializing fails as it does offline.</summary>
        public static bool Unreachable { get; set; }

        public static Task InitializeAsync()
        {
            if (Unreachable) return Task.FromException(new Exception("Services are unreachable."));
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        /// <summary>Host call: back to not initialized.</summary>
        public static void Reset()
        {
            State = ServicesInitializationState.Uninitialized;
            Unreachable = false;
        }
    }
}

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        private static AnonymousAuthentication instance = new AnonymousAuthentication();

        /// <summary>
        /// This stub hands out Instance whether or not UnityServices.InitializeAsync has run; in
        /// Unity, reaching the service before initialization throws.
        /// </summary>
        public static IAuthenticationService Instance => instance;

        /// <summary>Host call: signed out; the next sign-in gets a fresh player id.</summary>
        public static void Reset()
        {
            instance = new AnonymousAuthentication();
        }

        /// <summary>Host call: acts as another player (signed out) until the result is disposed.</summary>
        public static IDisposable AsAnotherPlayer()
        {
            var saved = instance;
            instance = new AnonymousAuthentication();
            return new Restore(() => instance = saved);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action undo;
            public Restore(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }

        private class AnonymousAuthentication : IAuthenticationService
        {
            public bool IsSignedIn => PlayerId != null;

            public string PlayerId { get; private set; }

            public Task SignInAnonymouslyAsync()
            {
                // A second sign-in while already signed in succeeds here and keeps the id; the
                // Unity service rejects it with an AuthenticationException.
                if (PlayerId == null)
                {
                    PlayerId = Guid.NewGuid().ToString("N").Substring(0, 28);
                }
                return Task.CompletedTask;
            }
        }
    }
}

namespace Unity.Services.Lobbies
{
    using System.Linq;
    using Unity.Services.Authentication;
    using Unity.Services.Lobbies.Models;

    public enum LobbyExceptionReason
    {
        ValidationError,
        LobbyNotFound,
        PlayerNotFound,
        LobbyFull,
        IncorrectPassword
    }

    public class LobbyServiceException : Exception
    {
        public LobbyServiceException(LobbyExceptionReason reason, string message)
            : base(message)
        {
            Reason = reason;
        }

        public LobbyExceptionReason Reason { get; }
    }

    public class CreateLobbyOptions
    {
        public bool? IsPrivate { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
        public string Password { get; set; }
    }

    public class JoinLobbyByIdOptions
    {
        public string Password { get; set; }
    }

    public class UpdateLobbyOptions
    {
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public interface ILobbyService
    {
        Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null);
        Task<QueryResponse> QueryLobbiesAsync();
        Task<Lobby> GetLobbyAsync(string lobbyId);
        Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options);
        Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options);
        Task RemovePlayerAsync(string lobbyId, string playerId);
        Task DeleteLobbyAsync(string lobbyId);
        Task SendHeartbeatPingAsync(string lobbyId);
    }

    public static class LobbyService
    {
        private static InMemoryLobbies instance = new InMemoryLobbies();

        public static ILobbyService Instance => instance;

        /// <summary>Host call: no lobbies.</summary>
        public static void Reset()
        {
            instance = new InMemoryLobbies();
        }

        // One lobby as the service holds it; callers only ever see copies (Lobby objects).
        private class StoredLobby
        {
            public string Id;
            public string Name;
            public int MaxPlayers;
            public bool IsPrivate;
            public string Password;
            public List<Player> Players = new List<Player>();
            public Dictionary<string, DataObject> Data = new Dictionary<string, DataObject>();
        }

        private class InMemoryLobbies : ILobbyService
        {
            private readonly List<StoredLobby> lobbies = new List<StoredLobby>();

            private static string CallerId => AuthenticationService.Instance.PlayerId;

            public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null)
            {
                string name = lobbyName?.Trim();
                if (string.IsNullOrEmpty(name) || maxPlayers < 1)
                    return Fail<Lobby>(LobbyExceptionReason.ValidationError, "lobby name and max players are required");

                var stored = new StoredLobby
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 20),
                    Name = name,
                    MaxPlayers = maxPlayers,
                    IsPrivate = options?.IsPrivate ?? false,
                    Password = string.IsNullOrEmpty(options?.Password) ? null : options.Password
                };
                stored.Players.Add(NewMember());
                if (options?.Data != null)
                    ApplyData(stored, options.Data);
                lobbies.Add(stored);
                return Task.FromResult(View(stored, CallerId));
            }

            public Task<QueryResponse> QueryLobbiesAsync()
            {
                var results = lobbies
                    .Where(l => !l.IsPrivate)
                    .Take(10)
                    .Select(l => View(l, null))
                    .ToList();
                return Task.FromResult(new QueryResponse(results));
            }

            public Task<Lobby> GetLobbyAsync(string lobbyId)
            {
                StoredLobby stored = Find(lobbyId);
                if (stored == null)
                    return Fail<Lobby>(LobbyExceptionReason.LobbyNotFound, "lobby not found");
                return Task.FromResult(View(stored, CallerId));
            }

            public Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options)
            {
                StoredLobby stored = Find(lobbyId);
                if (stored == null)
                    return Fail<Lobby>(LobbyExceptionReason.LobbyNotFound, "lobby not found");
                Player joining = NewMember();
                if (stored.Players.Any(p => p.Id == joining.Id))
                    return Task.FromResult(View(stored, CallerId));
                if (stored.Password != null && options?.Password != stored.Password)
                    return Fail<Lobby>(LobbyExceptionReason.IncorrectPassword, "incorrect password");
                if (stored.Players.Count >= stored.MaxPlayers)
                    return Fail<Lobby>(LobbyExceptionReason.LobbyFull, "lobby is full");
                stored.Players.Add(joining);
                return Task.FromResult(View(stored, CallerId));
            }

            /// <summary>
            /// No caller check is made here or in RemovePlayerAsync and DeleteLobbyAsync, and
            /// CallerId may be null when nobody has signed in; the service lets only the host
            /// update or delete a lobby or remove another player, and requires a signed-in player.
            /// </summary>
            public Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options)
            {
                StoredLobby stored = Find(lobbyId);
                if (stored == null)
                    return Fail<Lobby>(LobbyExceptionReason.LobbyNotFound, "lobby not found");
                if (options?.Data != null)
                    ApplyData(stored, options.Data);
                return Task.FromResult(View(stored, CallerId));
            }

            public Task RemovePlayerAsync(string lobbyId, string playerId)
            {
                StoredLobby stored = Find(lobbyId);
                if (stored == null)
                    return Fail<bool>(LobbyExceptionReason.LobbyNotFound, "lobby not found");
                int removed = stored.Players.RemoveAll(p => p.Id == playerId);
                if (removed == 0)
                    return Fail<bool>(LobbyExceptionReason.PlayerNotFound, "player not found in lobby");
                if (stored.Players.Count == 0)
                    lobbies.Remove(stored);
                return Task.CompletedTask;
            }

            public Task DeleteLobbyAsync(string lobbyId)
            {
                StoredLobby stored = Find(lobbyId);
                if (stored == null)
                    return Fail<bool>(LobbyExceptionReason.LobbyNotFound, "lobby not found");
                lobbies.Remove(stored);
                return Task.CompletedTask;
            }

            /// <summary>
            /// Heartbeats only check that the lobby exists: a lobby here never goes inactive, while
            /// the service marks lobbies that stop receiving heartbeats as inactive.
            /// </summary>
            public Task SendHeartbeatPingAsync(string lobbyId)
            {
                if (Find(lobbyId) == null)
                    return Fail<bool>(LobbyExceptionReason.LobbyNotFound, "lobby not found");
                return Task.CompletedTask;
            }

            private StoredLobby Find(string lobbyId)
            {
                return lobbies.FirstOrDefault(l => l.Id == lobbyId);
            }

            private static Player NewMember()
            {
                return new Player(CallerId);
            }

            private static void ApplyData(StoredLobby stored, Dictionary<string, DataObject> data)
            {
                // A key given a null DataObject is removed, as the service does.
                foreach (var pair in data)
                {
                    if (pair.Value == null)
                        stored.Data.Remove(pair.Key);
                    else
                        stored.Data[pair.Key] = new DataObject(pair.Value.Visibility, pair.Value.Value);
                }
            }

            // The lobby as seen by viewerId: public data for everyone, member data for members
            // (null viewer: a query result).
            private static Lobby View(StoredLobby stored, string viewerId)
            {
                bool member = viewerId != null && stored.Players.Any(p => p.Id == viewerId);
                var data = new Dictionary<string, DataObject>();
                foreach (var pair in stored.Data)
                {
                    var visibility = pair.Value.Visibility;
                    if (visibility == DataObject.VisibilityOptions.Public
                        || (visibility == DataObject.VisibilityOptions.Member && member))
                        data[pair.Key] = new DataObject(visibility, pair.Value.Value);
                }
                var players = stored.Players.Select(p => new Player(p.Id)).ToList();
                return new Lobby(
                    id: stored.Id,
                    name: stored.Name,
                    maxPlayers: stored.MaxPlayers,
                    hasPassword: stored.Password != null,
                    players: players,
                    data: data);
            }

            private static Task<T> Fail<T>(LobbyExceptionReason reason, string message)
            {
                return Task.FromException<T>(new LobbyServiceException(reason, message));
            }
        }
    }
}

namespace Unity.Services.Lobbies.Models
{
    public class Lobby
    {
        public Lobby(string id, string name, int maxPlayers, bool hasPassword,
            List<Player> players, Dictionary<string, DataObject> data)
        {
            Id = id;
            Name = name;
            MaxPlayers = maxPlayers;
            HasPassword = hasPassword;
            Players = players;
            Data = data;
        }

        public string Id { get; }
        public string Name { get; }
        public int MaxPlayers { get; }
        public bool HasPassword { get; }
        public List<Player> Players { get; }
        public Dictionary<string, DataObject> Data { get; }
    }

    public class Player
    {
        public Player(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class DataObject
    {
        /// <summary>
        /// The service also has a Private visibility, seen only by the host; this stub has only
        /// Public and Member.
        /// </summary>
        public enum VisibilityOptions
        {
            Public,
            Member
        }

        public DataObject(VisibilityOptions visibility, string value)
        {
            Visibility = visibility;
            Value = value;
        }

        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class QueryResponse
    {
        public QueryResponse(List<Lobby> results)
        {
            Results = results;
        }

        public List<Lobby> Results { get; }
    }
}
