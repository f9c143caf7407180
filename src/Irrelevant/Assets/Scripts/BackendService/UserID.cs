/*
 * Holds one player identity that came from one of three sources: a Steam ID, a Galaxy ID or a
 * plain 64-bit number. Each constructor fills one source and marks the other two as absent.
 * Validity flags are captured at construction, and they decide which source equality and string
 * conversion use. Two IDs are equal only when both hold a valid value of the same kind and those
 * values match.
 */
using System;
using UnityEngine;
using Steamworks;
using Galaxy.Api;

namespace Irrelevant.Assets.Scripts.BackendService
{
	public struct UserID
    {
        public GalaxyID GalaxyID;

        /// <summary>
        /// Set from IsValid() in the Steam constructor and false otherwise; equality and ToString
        /// use it to tell whether the instance holds a Steam ID.
        /// </summary>
        bool steamValid;
        bool galaxyValid;
        CSteamID? nullableSteamID;
        /// <summary>
        /// Zero means no generic ID, so GenericIDIsValid and IsValid both treat 0 as absent.
        /// </summary>
        ulong genericID;

        #region operator overrides / constructors
        public UserID(CSteamID steamID)
        {
            this.nullableSteamID = steamID;
            this.steamValid = steamID.IsValid();

            this.galaxyValid = false;
            GalaxyID = null;

            genericID = 0;
        }

        public UserID(GalaxyID galaxyID)
        {
            this.GalaxyID = galaxyID;
            this.galaxyValid = galaxyID.IsValid();

            this.steamValid = false;
            nullableSteamID = null;

            genericID = 0;
        }

        public UserID(ulong id)
        {
            galaxyValid = false;
            GalaxyID = null;

            steamValid = false;
            nullableSteamID = null;

            genericID = id;
        }

        /// <summary>
        /// Usable only on an instance built from a CSteamID; on any other instance the nullable is
        /// empty and reading Value throws.
        /// </summary>
        public CSteamID SteamID
        {
            get { return nullableSteamID.Value; }
        }

        public ulong GenericId
        {
            get { return genericID; }
        }

        public bool SteamIDIsValid
        {
            // steamValid is checked first, so Value is never read when no Steam ID was stored; the
            // second check tests the stored ID again.
            get { return steamValid && nullableSteamID.Value.IsValid(); }
        }

        public bool GalaxyIDIsValid
        {
            get { return galaxyValid && GalaxyID.IsValid(); }
        }

        public bool GenericIDIsValid
        {
            get { return genericID!=0;}
        }

        /// <summary>
        /// Uses only the flags captured at construction and the generic ID, so a default UserID,
        /// with both flags false and generic ID 0, is invalid.
        /// </summary>
        public bool IsValid { get { return (steamValid || galaxyValid || genericID!=0); } }

        public override bool Equals(System.Object obj)
        {
            if (obj is CSteamID)
                return SteamID.Equals(obj);
            else if (obj is GalaxyID)
                return GalaxyID.Equals(obj);
            else if (obj is ulong)
                return genericID == (ulong)obj;
            else if (obj is UserID)
            {
                // Uses the same order of kinds as operator ==, so Equals and == agree for two
                // UserIDs.
                if (steamValid && ((UserID)obj).steamValid)
                {
                    return SteamID == ((UserID)obj).SteamID;
                }
                else if (galaxyValid && ((UserID)obj).galaxyValid)
                {
                    return GalaxyID == ((UserID)obj).GalaxyID;
                }
                else if (GenericIDIsValid && ((UserID)obj).GenericIDIsValid)
                {
                    return genericID == ((UserID)obj).genericID;
                }
                else
                    return false;
            }

            return false;
        }

        public override string ToString()
        {
            // Example: new UserID(5UL) has neither flag set, so it prints "5"; a default instance
            // prints "0".
            if (steamValid)
            {
                return SteamID.m_SteamID.ToString();
            }
            else if (galaxyValid)
            {
                return GalaxyID.ToUint64().ToString();
            }
            else
            {
                return genericID.ToString();
            }
        }

        /// <summary>
        /// Kinds are tried in the order Steam, Galaxy, generic. A Steam ID never matches a Galaxy
        /// ID, and two default instances are unequal because neither holds a valid kind.
        /// </summary>
        public static bool operator ==(UserID x, UserID y)
        {
            if (x.steamValid && y.steamValid)
                return x.SteamID == y.SteamID;
            else if (x.galaxyValid && y.galaxyValid)
                return x.GalaxyID == y.GalaxyID;
            else if (x.GenericIDIsValid && y.GenericIDIsValid)
                return x.genericID == y.genericID;
            else
                return false;
        }

        public static bool operator !=(UserID x, UserID y)
        {
            return !(x == y);
        }

        #endregion

    }
}
