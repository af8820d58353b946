// Stand-in for the game's platform layer (Splatform): platform user ids, the distribution platform
// with its local user and its recent-players list, and the local user, as a run sets them.
using System.Collections.Generic;

namespace Splatform
{
    public struct Platform
    {
        readonly string m_name;
        public Platform(string name) { m_name = name; }
        public bool IsValid => !string.IsNullOrEmpty(m_name);
        public static bool operator ==(Platform a, Platform b) => a.m_name == b.m_name;
        public static bool operator !=(Platform a, Platform b) => !(a == b);
        public override bool Equals(object o) => o is Platform p && p == this;
        public override int GetHashCode() => (m_name ?? "").GetHashCode();
        public override string ToString() => m_name ?? "None";
    }

    public struct PlatformUserID
    {
        public Platform m_platform;
        public string m_userID;

        public PlatformUserID(Platform platform, string userID) { m_platform = platform; m_userID = userID; }

        // "Steam_76561190000000001" and the like.
        public PlatformUserID(string platformAndId)
        {
            int cut = platformAndId == null ? -1 : platformAndId.IndexOf('_');
            m_platform = new Platform(cut < 0 ? null : platformAndId.Substring(0, cut));
            m_userID = cut < 0 ? null : platformAndId.Substring(cut + 1);
        }

        public static PlatformUserID None => default(PlatformUserID);

        // The text form back into an id; false when it names no valid id.
        public static bool TryParse(string text, out PlatformUserID id)
        {
            id = new PlatformUserID(text);
            return id.IsValid;
        }

        public bool IsValid => m_platform.IsValid && !string.IsNullOrEmpty(m_userID);
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.m_platform == b.m_platform && a.m_userID == b.m_userID;
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !(a == b);
        public override bool Equals(object o) => o is PlatformUserID p && p == this;
        public override int GetHashCode() => m_platform.GetHashCode() ^ (m_userID ?? "").GetHashCode();
        public override string ToString() => IsValid ? m_platform + "_" + m_userID : string.Empty;
    }

    /// <summary>The user signed in to the platform this game runs on.</summary>
    public class LocalUser
    {
        public string DisplayName = string.Empty;
        public PlatformUserID PlatformUserID;
    }

    public interface IMatchmakingProvider
    {
        void AddRecentPlayers(PlatformUserID[] players);
    }

    /// <summary>The platform's list of players met recently, as the game tells it.</summary>
    public class MatchmakingProvider : IMatchmakingProvider
    {
        public readonly List<PlatformUserID> RecentPlayers = new List<PlatformUserID>();
        public void AddRecentPlayers(PlatformUserID[] players) => RecentPlayers.AddRange(players);
    }

    public class DistributionPlatform
    {
        public LocalUser LocalUser;
        public IMatchmakingProvider MatchmakingProvider = new MatchmakingProvider();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform = new DistributionPlatform();
    }
}

/// <summary>The local user as the platform reports it.</summary>
public class UserInfo
{
    static UserInfo s_local = new UserInfo();

    public string Name = string.Empty;
    public Splatform.PlatformUserID UserId;

    public static UserInfo GetLocalUser() => s_local;

    /// <summary>A run sets who the local user is.</summary>
    public static void SetLocalUser(string name, Splatform.PlatformUserID id)
    {
        s_local = new UserInfo { Name = name, UserId = id };
        Splatform.PlatformManager.DistributionPlatform.LocalUser = new Splatform.LocalUser { DisplayName = name, PlatformUserID = id };
    }
}
