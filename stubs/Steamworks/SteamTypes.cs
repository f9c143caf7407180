// Stand-in for the Steam store SDK's C# wrapper (assembly Steamworks.NET): only the types and members
// the game calls. No network and no Steam client: one user is signed in, named by the host, and
// lobbies and P2P packets are kept in a folder that the processes on this machine share, workshop
// items in a local folder, stats and achievements in this process. Nothing is owned: DLC answers
// not installed unless a test says otherwise.
// This file: ids, enums and the callback data structs.
using System;

namespace Steamworks
{
	public enum EResult { k_EResultOK = 1, k_EResultInvalidParam = 8, k_EResultFileNotFound = 9, k_EResultAccessDenied = 15 }

	public enum ELobbyType { k_ELobbyTypePublic = 2 }

	public enum ELobbyComparison { k_ELobbyComparisonEqual = 0 }

	public enum EChatEntryType { k_EChatEntryTypeInvalid = 0, k_EChatEntryTypeChatMsg = 1 }

	[Flags]
	public enum EChatMemberStateChange { k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2, k_EChatMemberStateChangeDisconnected = 4, k_EChatMemberStateChangeKicked = 8, k_EChatMemberStateChangeBanned = 16 }

	public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseFull = 4 }

	public enum EFriendFlags { k_EFriendFlagImmediate = 4 }

	public enum EP2PSend { k_EP2PSendReliable = 2 }

	[Flags]
	public enum EItemState { k_EItemStateSubscribed = 1, k_EItemStateInstalled = 4, k_EItemStateNeedsUpdate = 8 }

	public enum EWorkshopFileType { k_EWorkshopFileTypeCommunity = 0 }

	public enum ERemoteStoragePublishedFileVisibility { k_ERemoteStoragePublishedFileVisibilityPublic = 0 }

	public enum EUserUGCList { k_EUserUGCList_Published = 0, k_EUserUGCList_Subscribed = 6 }

	public enum EUGCMatchingUGCType { k_EUGCMatchingUGCType_Items_ReadyToUse = 2 }

	public enum EUserUGCListSortOrder { k_EUserUGCListSortOrder_SubscriptionDateDesc = 6 }

	/// <summary>A 64-bit user or lobby id; 0 is invalid.</summary>
	[Serializable]
	public struct CSteamID : IEquatable<CSteamID>
	{
		public ulong m_SteamID;

		public CSteamID(ulong id) { m_SteamID = id; }

		/// <summary>
		/// Valid here means only a nonzero id; the CSteamID.IsValid in Steamworks.NET also rejects
		/// ids whose account type or universe bits are invalid.
		/// </summary>
		public bool IsValid() { return m_SteamID != 0; }

		/// <summary>The low 32 bits, which name the account.</summary>
		public AccountID_t GetAccountID() { return new AccountID_t((uint)(m_SteamID & 0xFFFFFFFFul)); }

		public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
		public override bool Equals(object obj) { return obj is CSteamID && Equals((CSteamID)obj); }
		public override int GetHashCode() { return m_SteamID.GetHashCode(); }
		public override string ToString() { return m_SteamID.ToString(); }
		public static bool operator ==(CSteamID x, CSteamID y) { return x.m_SteamID == y.m_SteamID; }
		public static bool operator !=(CSteamID x, CSteamID y) { return x.m_SteamID != y.m_SteamID; }
	}

	public struct AccountID_t
	{
		public uint m_AccountID;
		public AccountID_t(uint id) { m_AccountID = id; }
	}

	public struct AppId_t : IEquatable<AppId_t>
	{
		public uint m_AppId;
		public AppId_t(uint id) { m_AppId = id; }
		public bool Equals(AppId_t other) { return m_AppId == other.m_AppId; }
		public override bool Equals(object obj) { return obj is AppId_t && Equals((AppId_t)obj); }
		public override int GetHashCode() { return (int)m_AppId; }
		public override string ToString() { return m_AppId.ToString(); }
		public static bool operator ==(AppId_t x, AppId_t y) { return x.m_AppId == y.m_AppId; }
		public static bool operator !=(AppId_t x, AppId_t y) { return x.m_AppId != y.m_AppId; }
	}

	/// <summary>A game id; for a plain app it is the app id.</summary>
	public struct CGameID
	{
		public ulong m_GameID;
		public CGameID(AppId_t app) { m_GameID = app.m_AppId; }
		public AppId_t AppID() { return new AppId_t((uint)(m_GameID & 0xFFFFFFul)); }
		public static explicit operator ulong(CGameID id) { return id.m_GameID; }
	}

	public struct PublishedFileId_t : IEquatable<PublishedFileId_t>
	{
		public ulong m_PublishedFileId;
		public PublishedFileId_t(ulong id) { m_PublishedFileId = id; }
		public bool Equals(PublishedFileId_t other) { return m_PublishedFileId == other.m_PublishedFileId; }
		public override bool Equals(object obj) { return obj is PublishedFileId_t && Equals((PublishedFileId_t)obj); }
		public override int GetHashCode() { return m_PublishedFileId.GetHashCode(); }
		public override string ToString() { return m_PublishedFileId.ToString(); }
		public static bool operator ==(PublishedFileId_t x, PublishedFileId_t y) { return x.m_PublishedFileId == y.m_PublishedFileId; }
		public static bool operator !=(PublishedFileId_t x, PublishedFileId_t y) { return x.m_PublishedFileId != y.m_PublishedFileId; }
	}

	public struct SteamAPICall_t
	{
		public ulong m_SteamAPICall;
		public SteamAPICall_t(ulong id) { m_SteamAPICall = id; }
	}

	public struct UGCQueryHandle_t
	{
		public ulong m_UGCQueryHandle;
		public UGCQueryHandle_t(ulong id) { m_UGCQueryHandle = id; }
	}

	public struct UGCUpdateHandle_t
	{
		public ulong m_UGCUpdateHandle;
		public UGCUpdateHandle_t(ulong id) { m_UGCUpdateHandle = id; }
	}

	/// <summary>
	/// Unlike the callback structs in Steamworks.NET, none of these carry a callback id constant or
	/// a fixed struct layout.
	/// </summary>
	public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }

	public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }

	/// <summary>
	/// The SDK's LobbyEnter_t also carries chat permissions and a locked flag, which this struct
	/// leaves out.
	/// </summary>
	public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }

	public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUserChanged; public ulong m_ulSteamIDMakingChange; public uint m_rgfChatMemberStateChange; }

	public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDMember; public byte m_bSuccess; }

	public struct LobbyChatMsg_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUser; public byte m_eChatEntryType; public uint m_iChatID; }

	/// <summary>
	/// This struct is empty here, while the SDK's PersonaStateChange_t carries the changed user's
	/// id and the change flags.
	/// </summary>
	public struct PersonaStateChange_t { }

	public struct FriendGameInfo_t { public CSteamID m_steamIDLobby; }

	public struct P2PSessionRequest_t { public CSteamID m_steamIDRemote; }

	public struct P2PSessionConnectFail_t { public CSteamID m_steamIDRemote; }

	public struct P2PSessionState_t { public byte m_bConnectionActive; public byte m_bConnecting; public byte m_eP2PSessionError; public int m_nBytesQueuedForSend; }

	public struct UserStatsReceived_t { public ulong m_nGameID; public EResult m_eResult; public CSteamID m_steamIDUser; }

	public struct UserStatsStored_t { public ulong m_nGameID; public EResult m_eResult; }

	/// <summary>
	/// The SDK struct also has a group flag and the current progress, which are absent here.
	/// </summary>
	public struct UserAchievementStored_t { public ulong m_nGameID; public string m_rgchAchievementName; public uint m_nMaxProgress; }

	public struct CreateItemResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; public bool m_bUserNeedsToAcceptWorkshopLegalAgreement; }

	public struct SubmitItemUpdateResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; }

	public struct SteamUGCQueryCompleted_t { public UGCQueryHandle_t m_handle; public EResult m_eResult; public uint m_unNumResultsReturned; public uint m_unTotalMatchingResults; }

	public struct DownloadItemResult_t { public AppId_t m_unAppID; public PublishedFileId_t m_nPublishedFileId; public EResult m_eResult; }

	/// <summary>
	/// Only five of the SDK's SteamUGCDetails_t fields exist here, so owner, times, file size and
	/// vote data are absent.
	/// </summary>
	public struct SteamUGCDetails_t { public PublishedFileId_t m_nPublishedFileId; public EResult m_eResult; public string m_rgchTitle; public string m_rgchDescription; public string m_rgchTags; }
}
