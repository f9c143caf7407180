/*
 * Holds a lobby identifier from one of three sources: a Steam ID, a Galaxy ID or a plain 64-bit
 * number. Each constructor fills exactly one kind and leaves the others empty. Validity flags are
 * recorded at construction and decide which kind Equals, ToString and == use. A default LobbyID
 * has no kind set, so IsValid is false and == reports it unequal to every LobbyID, including
 * another default one.
 */
using System;
using Steamworks;
using Galaxy.Api;

namespace Irrelevant.Assets.Scripts.BackendService
{
    struct LobbyID
    {
        CSteamID? nullableSteamID;
        bool steamValid;
        bool galaxyValid;
        ulong genericID;

        public LobbyID(CSteamID steamID)
        {
            nullableSteamID = steamID;
            steamValid = steamID.IsValid();
            galaxyValid = false;
            GalaxyID = null;
            genericID = 0;
        }
        public LobbyID(GalaxyID galaxyID)
        {
            GalaxyID = galaxyID;
            nullableSteamID = null;
            galaxyValid = galaxyID.IsValid();
            steamValid = false;
            genericID = 0;
        }
        public LobbyID(ulong lobbvID)
        {
            GalaxyID = null;
            nullableSteamID = null;
            galaxyValid = false;
            steamValid = false;
            genericID = lobbvID;
        }

        public bool SteamIDIsValid
        {
            // The recorded flag is tested first, so Value is read only when a Steam ID was given.
            // The ID itself is then checked again.
            get { return steamValid && nullableSteamID.Value.IsValid(); }
        }
        public bool GalaxyIDIsValid
        {
            get { return galaxyValid && GalaxyID.IsValid(); }
        }
        public bool GenericIDIsValid
        {
            get { return genericID != 0; }
        }

        /// <summary>
        /// Reading this on a LobbyID not built from a Steam ID throws, because the nullable has no
        /// value.
        /// </summary>
        public CSteamID SteamID { get { return nullableSteamID.Value; } }
        public readonly GalaxyID GalaxyID;
        public ulong GenericID { get { return genericID; } }

        public bool IsValid
        {
            // Uses only the flags recorded at construction and genericID. It does not recheck the
            // stored IDs the way the properties above do.
            get { return steamValid || galaxyValid || genericID != 0; }
        }

        /// <summary>
        /// A raw CSteamID, GalaxyID or ulong is compared with the matching stored kind. A raw ulong
        /// 0 therefore equals any LobbyID built from Steam or Galaxy, since their genericID is 0.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is CSteamID)
            {
                return nullableSteamID.HasValue && this.SteamID.Equals(obj);
            }
            if (obj is GalaxyID)
            {
                return (object)this.GalaxyID != null && this.GalaxyID.Equals(obj);
            }
            if (obj is ulong)
            {
                return ((ulong)obj) == this.genericID;
            }
            // Two LobbyIDs are compared by the first kind valid in both. A Steam-built ID and a
            // Galaxy-built ID share no valid kind, so they are never equal.
            if (obj is LobbyID)
            {
                if (this.steamValid)
                {
                    if (((LobbyID)obj).steamValid)
                    {
                        return this.SteamID == ((LobbyID)obj).SteamID;
                    }
                }
                if (this.galaxyValid)
                {
                    if (((LobbyID)obj).galaxyValid)
                    {
                        return this.GalaxyID == ((LobbyID)obj).GalaxyID;
                    }
                }
                if (this.genericID != 0)
                {
                    if (((LobbyID)obj).genericID != 0)
                    {
                        return this.genericID == ((LobbyID)obj).genericID;
                    }
                }
            }
            return false;
        }

        public override string ToString()
        {
            if (steamValid)
            {
                return SteamID.m_SteamID.ToString();
            }
            if (galaxyValid)
            {
                return GalaxyID.ToUint64().ToString();
            }
            if (genericID != 0)
            {
                return genericID.ToString();
            }
            // Returned when no kind is valid, as for a default value.
            return "0";
        }

        /// <summary>
        /// Checks the kinds in the same order as Equals. Generic IDs are equal only when both are
        /// nonzero, so new LobbyID(5) == new LobbyID(5) is true but two default values are not
        /// equal.
        /// </summary>
        public static bool operator ==(LobbyID x, LobbyID y)
        {
            if (x.steamValid && y.steamValid)
            {
                return x.SteamID == y.SteamID;
            }
            if (x.galaxyValid && y.galaxyValid)
            {
                return x.GalaxyID == y.GalaxyID;
            }
            if (x.genericID == 0 || y.genericID == 0)
            {
                return false;
            }
            return x.genericID == y.genericID;
        }
        public static bool operator !=(LobbyID x, LobbyID y)
        {
            return !(x == y);
        }
    }
}
