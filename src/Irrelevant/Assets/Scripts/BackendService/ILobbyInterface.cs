/*
 * Wraps a multiplayer lobby backend keyed by LobbyID and UserID. It covers creating, joining and
 * leaving lobbies, per-lobby and per-member string data, member counts and limits, list filters
 * and requests, lobby chat, and converting UserID to and from strings. CreateLobby and
 * RequestLobbyList return void, and the only method here that returns lobby IDs is
 * GetLobbiesThatContainFriends.
 */
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.BackendService
{
	internal interface ILobbyInterface
	{
		void CreateLobby(int maxPlayers);

		void JoinLobby(LobbyID lobbyID);

		void LeaveLobby(LobbyID lobbyID);

		void SetLobbyData(LobbyID lobby, string key, string value);

		void SetLobbyMemberData(LobbyID lobby, string key, string value);

		void SetLobbyMemberLimit(LobbyID lobby, int maxPlayers);

		string GetLobbyData(LobbyID lobby, string key);

		string GetLobbyMemberData(LobbyID lobby, UserID player, string key);

		int GetLobbyMemberLimit(LobbyID lobby);

		int GetNumLobbyMembers(LobbyID lobby);

		UserID GetLobbyMemberByIndex(LobbyID lobby, int idx);

		void AddRequestLobbyListResultCountFilter(int max);

		void AddEqualStringFiliter(string key, string value);

		void RequestLobbyList();

		List<LobbyID> GetLobbiesThatContainFriends();

		void SendLobbyChatMsg(LobbyID lobby, string msg);

		/// <summary>
		/// The caller supplies chatReadBuffer and messageLength, the sender comes back through
		/// msgSender, and the implementation decides what the int result holds.
		/// </summary>
		int GetLobbyChatEntry(LobbyID lobby, int chatID, out UserID msgSender, byte[] chatReadBuffer, uint messageLength);

		bool TryParseUserID(string str, out UserID id);

		string UserIDToString(UserID id);

		void OnGameBegun();

		void OnQuitGame();
	}
}
