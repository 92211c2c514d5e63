// Stand-in for Unity Gaming Services (Unity.Services.Core, Unity.Services.Authentication,
// Unity.Services.Lobbies and Unity.Services.Lobbies.Models): plain working replacement so the
// game's scripts build and run outside Unity. Initialization and anonymous sign-in succeed at
// once; lobbies are kept in memory in this process. Every call returns a completed or faulted Task.
// Host calls: UnityServices.Reset(), AuthenticationService.Reset(), LobbyService.Reset().

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        /// <summary>Host setting: the machine cannot reach the services, so initializing fails as it does offline.</summary>
        public static bool Unreachable { get; set; }

        public static Task InitializeAsync()
        {
            if (Unreachable) return Task.FromException(new RequestFailedException(0, "Services are unreachable."));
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

    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        event Action SignedIn;
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        private static AnonymousAuthentication instance = new AnonymousAuthentication();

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
            public event Action SignedIn;

            public bool IsSignedIn => PlayerId != null;

            public string PlayerId { get; private set; }

            public Task SignInAnonymouslyAsync()
            {
                if (PlayerId == null)
                {
                    PlayerId = Guid.NewGuid().ToString("N").Substring(0, 28);
                    SignedIn?.Invoke();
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
    using Unity.Services.Core;
    using Unity.Services.Lobbies.Models;

    public enum LobbyExceptionReason
    {
        UnknownErrorCode = 0,
        ValidationError = 16000,
        LobbyNotFound = 16001,
        PlayerNotFound = 16002,
        LobbyFull = 16004,
        LobbyLocked = 16005,
        IncorrectPassword = 16009
    }

    public class LobbyServiceException : RequestFailedException
    {
        public LobbyServiceException(LobbyExceptionReason reason, string message)
            : base((int)reason, message)
        {
            Reason = reason;
        }

        public LobbyExceptionReason Reason { get; }
    }

    public class CreateLobbyOptions
    {
        public bool? IsPrivate { get; set; }
        public bool? IsLocked { get; set; }
        public Player Player { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
        public string Password { get; set; }
    }

    public class QueryLobbiesOptions
    {
        public int Count { get; set; } = 10;
        public int Skip { get; set; }
        public List<QueryFilter> Filters { get; set; }
    }

    public class JoinLobbyByIdOptions
    {
        public Player Player { get; set; }
        public string Password { get; set; }
    }

    public class UpdateLobbyOptions
    {
        public string Name { get; set; }
        public int? MaxPlayers { get; set; }
        public bool? IsPrivate { get; set; }
        public bool? IsLocked { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public interface ILobbyService
    {
        Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null);
        Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null);
        Task<Lobby> GetLobbyAsync(string lobbyId);
        Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options = null);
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
            public bool IsLocked;
            public string Password;
            public string HostId;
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
                    IsLocked = options?.IsLocked ?? false,
                    Password = string.IsNullOrEmpty(options?.Password) ? null : options.Password,
                    HostId = CallerId
                };
                stored.Players.Add(NewMember(options?.Player));
                if (options?.Data != null)
                    ApplyData(stored, options.Data);
                lobbies.Add(stored);
                return Task.FromResult(View(stored, CallerId));
            }

            public Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null)
            {
                int count = options?.Count ?? 10;
                int skip = options?.Skip ?? 0;
                var results = lobbies
                    .Where(l => !l.IsPrivate)
                    .Where(l => options?.Filters == null || options.Filters.All(f => f.Matches(View(l, null))))
                    .Skip(skip)
                    .Take(count)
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

            public Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options = null)
            {
                StoredLobby stored = Find(lobbyId);
                if (stored == null)
                    return Fail<Lobby>(LobbyExceptionReason.LobbyNotFound, "lobby not found");
                Player joining = NewMember(options?.Player);
                if (stored.Players.Any(p => p.Id == joining.Id))
                    return Task.FromResult(View(stored, CallerId));
                if (stored.Password != null && options?.Password != stored.Password)
                    return Fail<Lobby>(LobbyExceptionReason.IncorrectPassword, "incorrect password");
                if (stored.IsLocked)
                    return Fail<Lobby>(LobbyExceptionReason.LobbyLocked, "lobby is locked");
                if (stored.Players.Count >= stored.MaxPlayers)
                    return Fail<Lobby>(LobbyExceptionReason.LobbyFull, "lobby is full");
                stored.Players.Add(joining);
                return Task.FromResult(View(stored, CallerId));
            }

            public Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options)
            {
                StoredLobby stored = Find(lobbyId);
                if (stored == null)
                    return Fail<Lobby>(LobbyExceptionReason.LobbyNotFound, "lobby not found");
                if (options != null)
                {
                    if (options.Name != null) stored.Name = options.Name.Trim();
                    if (options.MaxPlayers.HasValue) stored.MaxPlayers = options.MaxPlayers.Value;
                    if (options.IsPrivate.HasValue) stored.IsPrivate = options.IsPrivate.Value;
                    if (options.IsLocked.HasValue) stored.IsLocked = options.IsLocked.Value;
                    if (options.Data != null) ApplyData(stored, options.Data);
                }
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
                else if (stored.HostId == playerId)
                    stored.HostId = stored.Players[0].Id;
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

            private static Player NewMember(Player given)
            {
                return new Player(given?.Id ?? CallerId, given?.ConnectionInfo, CopyPlayerData(given?.Data));
            }

            private static void ApplyData(StoredLobby stored, Dictionary<string, DataObject> data)
            {
                // A key given a null DataObject is removed, as the service does.
                foreach (var pair in data)
                {
                    if (pair.Value == null)
                        stored.Data.Remove(pair.Key);
                    else
                        stored.Data[pair.Key] = new DataObject(pair.Value.Visibility, pair.Value.Value, pair.Value.Index);
                }
            }

            private static Dictionary<string, PlayerDataObject> CopyPlayerData(Dictionary<string, PlayerDataObject> data)
            {
                if (data == null) return null;
                var copy = new Dictionary<string, PlayerDataObject>();
                foreach (var pair in data)
                    copy[pair.Key] = pair.Value == null ? null : new PlayerDataObject(pair.Value.Visibility, pair.Value.Value);
                return copy;
            }

            // The lobby as seen by viewerId: public data for everyone, member data for members,
            // private data for the host only (null viewer: a query result).
            private static Lobby View(StoredLobby stored, string viewerId)
            {
                bool member = viewerId != null && stored.Players.Any(p => p.Id == viewerId);
                bool host = viewerId != null && viewerId == stored.HostId;
                var data = new Dictionary<string, DataObject>();
                foreach (var pair in stored.Data)
                {
                    var visibility = pair.Value.Visibility;
                    if (visibility == DataObject.VisibilityOptions.Public
                        || (visibility == DataObject.VisibilityOptions.Member && member)
                        || (visibility == DataObject.VisibilityOptions.Private && host))
                        data[pair.Key] = new DataObject(visibility, pair.Value.Value, pair.Value.Index);
                }
                var players = stored.Players.Select(p => new Player(p.Id, p.ConnectionInfo, CopyPlayerData(p.Data))).ToList();
                return new Lobby(
                    id: stored.Id,
                    name: stored.Name,
                    maxPlayers: stored.MaxPlayers,
                    availableSlots: stored.MaxPlayers - stored.Players.Count,
                    isPrivate: stored.IsPrivate,
                    isLocked: stored.IsLocked,
                    hasPassword: stored.Password != null,
                    players: players,
                    data: data,
                    hostId: stored.HostId);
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
    using System.Linq;

    public class Lobby
    {
        public Lobby(string id = null, string name = null, int maxPlayers = 0, int availableSlots = 0,
            bool isPrivate = false, bool isLocked = false, bool hasPassword = false,
            List<Player> players = null, Dictionary<string, DataObject> data = null, string hostId = null)
        {
            Id = id;
            Name = name;
            MaxPlayers = maxPlayers;
            AvailableSlots = availableSlots;
            IsPrivate = isPrivate;
            IsLocked = isLocked;
            HasPassword = hasPassword;
            Players = players ?? new List<Player>();
            Data = data;
            HostId = hostId;
        }

        public string Id { get; }
        public string Name { get; }
        public int MaxPlayers { get; }
        public int AvailableSlots { get; }
        public bool IsPrivate { get; }
        public bool IsLocked { get; }
        public bool HasPassword { get; }
        public List<Player> Players { get; }
        public Dictionary<string, DataObject> Data { get; }
        public string HostId { get; }
    }

    public class Player
    {
        public Player(string id = null, string connectionInfo = null, Dictionary<string, PlayerDataObject> data = null)
        {
            Id = id;
            ConnectionInfo = connectionInfo;
            Data = data;
        }

        public string Id { get; set; }
        public string ConnectionInfo { get; set; }
        public Dictionary<string, PlayerDataObject> Data { get; set; }
    }

    public class PlayerDataObject
    {
        public enum VisibilityOptions
        {
            Public = 1,
            Member = 2,
            Private = 3
        }

        public PlayerDataObject(VisibilityOptions visibility, string value = null)
        {
            Visibility = visibility;
            Value = value;
        }

        public VisibilityOptions Visibility { get; set; }
        public string Value { get; set; }
    }

    public class DataObject
    {
        public enum VisibilityOptions
        {
            Public = 1,
            Member = 2,
            Private = 3
        }

        public enum IndexOptions
        {
            S1 = 1, S2, S3, S4, S5,
            N1, N2, N3, N4, N5
        }

        public DataObject(VisibilityOptions visibility, string value = null, IndexOptions index = 0)
        {
            Visibility = visibility;
            Value = value;
            Index = index;
        }

        public VisibilityOptions Visibility { get; }
        public string Value { get; }
        public IndexOptions Index { get; }
    }

    public class QueryFilter
    {
        public enum FieldOptions
        {
            MaxPlayers = 1,
            AvailableSlots = 2,
            Name = 3,
            S1 = 6, S2, S3, S4, S5,
            N1, N2, N3, N4, N5
        }

        public enum OpOptions
        {
            CONTAINS = 1,
            EQ,
            NE,
            LT,
            LE,
            GT,
            GE
        }

        public QueryFilter(FieldOptions field, string value, OpOptions op)
        {
            Field = field;
            Value = value;
            Op = op;
        }

        public FieldOptions Field { get; }
        public string Value { get; }
        public OpOptions Op { get; }

        // Whether the lobby passes this filter; indexed data (S1..N5) is looked up by its index.
        internal bool Matches(Lobby lobby)
        {
            string fieldValue;
            bool numeric;
            switch (Field)
            {
                case FieldOptions.MaxPlayers:
                    fieldValue = lobby.MaxPlayers.ToString(CultureInfo.InvariantCulture);
                    numeric = true;
                    break;
                case FieldOptions.AvailableSlots:
                    fieldValue = lobby.AvailableSlots.ToString(CultureInfo.InvariantCulture);
                    numeric = true;
                    break;
                case FieldOptions.Name:
                    fieldValue = lobby.Name;
                    numeric = false;
                    break;
                default:
                    var index = (DataObject.IndexOptions)Enum.Parse(typeof(DataObject.IndexOptions), Field.ToString());
                    fieldValue = lobby.Data?.Values.FirstOrDefault(d => d.Index == index)?.Value;
                    numeric = Field >= FieldOptions.N1;
                    break;
            }
            if (fieldValue == null) return false;

            if (Op == OpOptions.CONTAINS)
                return fieldValue.Contains(Value ?? "");

            int comparison;
            if (numeric)
            {
                if (!double.TryParse(fieldValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
                    || !double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double b))
                    return false;
                comparison = a.CompareTo(b);
            }
            else
            {
                comparison = string.CompareOrdinal(fieldValue, Value);
            }

            switch (Op)
            {
                case OpOptions.EQ: return comparison == 0;
                case OpOptions.NE: return comparison != 0;
                case OpOptions.LT: return comparison < 0;
                case OpOptions.LE: return comparison <= 0;
                case OpOptions.GT: return comparison > 0;
                default: return comparison >= 0;
            }
        }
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
