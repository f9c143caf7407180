// Stand-in for the WeGame store SDK (namespace rail, assembly RailSDK): only the types and members the
// game calls. No client and no network: one player is signed in with a fixed local id; rooms, their
// data and members, stats, achievements and network packets live in this process, and events reach
// the registered handlers when rail_api.RailFireEvents runs. No text is filtered (no word list here).
// This file: ids, enums, options and the event data classes.
using System.Collections.Generic;

namespace rail
{
	public enum RailResult { Success = 0, Failure = 1, InvalidParam = 2, NotFound = 3, NoPermission = 4, RoomFull = 5 }

	public enum RAILEventID
	{
		kZoneListResult, kCreateRoomResult, kAsyncGetRoomListResult, kJoinRoomResult, kLeaveRoomResult,
		kMetadataChanged, kMemberMetadataChanged, kNotifyMemberChange, kNotifyMemberKicked, kSetRoomJoinableResult,
		kChangeRoomTypeResult, kAsyncGetRoomMembersResult, kRoomOwnerChanged, kRoomDataReceived,
		kPlayerAchievementReceived, kPlayerStatsReceived
	}

	public enum EnumRoomType { kRoomTypePrivate = 0, kRoomTypePublic = 1, kRoomTypePublicInvisible = 2 }

	public enum EnumRoomMemberActionStatus { kActionJoin = 0, kActionLeave = 1, kActionDisconnected = 2 }

	/// <summary>A 64-bit id that compares by value; 0 is invalid.</summary>
	public class RailComparableID
	{
		public ulong id_;

		public RailComparableID() { }
		public RailComparableID(ulong id) { id_ = id; }

		public bool IsValid() { return id_ != 0; }
		public override bool Equals(object obj) { RailComparableID other = obj as RailComparableID; return !ReferenceEquals(other, null) && other.id_ == id_; }
		public override int GetHashCode() { return id_.GetHashCode(); }
		public override string ToString() { return id_.ToString(); }
		public static bool operator ==(RailComparableID x, RailComparableID y) { return ReferenceEquals(x, null) ? ReferenceEquals(y, null) : x.Equals(y); }
		public static bool operator !=(RailComparableID x, RailComparableID y) { return !(x == y); }
	}

	public class RailID : RailComparableID
	{
		public RailID() { }
		public RailID(ulong id) : base(id) { }
	}

	public class RailKeyValue
	{
		public string key;
		public string value;
	}

	public class RoomOptions
	{
		public ulong zone_id;
		public EnumRoomType type = EnumRoomType.kRoomTypePublic;
		public uint max_members;
		public bool enable_team_voice;
	}

	public class RoomInfoListFilter { }

	public class RoomInfoListSorter { }

	public delegate void RailEventCallBackHandler(RAILEventID event_id, EventBase data);

	public class EventBase
	{
		public RailResult result;
	}

	public class ZoneInfo { public ulong zone_id; }

	public class ZoneInfoList : EventBase { public List<ZoneInfo> zone_info = new List<ZoneInfo>(); }

	public class RoomInfo { public ulong room_id; public RailID owner_id; public uint max_members; public uint current_members; }

	public class RoomInfoList : EventBase { public ulong zone_id; public List<RoomInfo> room_info = new List<RoomInfo>(); }

	public class CreateRoomInfo : EventBase { public ulong zone_id; public ulong room_id; }

	public class JoinRoomInfo : EventBase { public ulong zone_id; public ulong room_id; }

	public class LeaveRoomInfo : EventBase { public ulong room_id; }

	public class RoomMembersInfo : EventBase { public ulong room_id; public uint member_num; }

	public class NotifyMetadataChange : EventBase { public ulong room_id; public ulong changer_id; }

	public class NotifyRoomMemberChange : EventBase { public ulong changer_id; public EnumRoomMemberActionStatus state_change; }

	public class NotifyRoomMemberKicked : EventBase { public ulong kicked_id; }

	public class RoomDataReceived : EventBase { public RailID remote_peer; public string data_buf; }

	public class PlayerAchievementReceived : EventBase { public RailID player; }

	public class PlayerStatsReceived : EventBase { public RailID player; }

	public class RailDirtyWordsCheckResult
	{
		public string content;
	}
}
