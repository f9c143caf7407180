// Stand-in for the WeGame store SDK (see RailTypes.cs). This file: start-up, the event queue and the
// helpers the factory hands out, over rooms, stats, achievements and packets kept in this process.
using System;
using System.Collections.Generic;

namespace rail
{
	public static class rail_api
	{
		internal static readonly RailID LocalPlayer = new RailID(1100000001ul);
		static readonly Dictionary<RAILEventID, List<RailEventCallBackHandler>> handlers = new Dictionary<RAILEventID, List<RailEventCallBackHandler>>();
		static readonly List<KeyValuePair<RAILEventID, EventBase>> events = new List<KeyValuePair<RAILEventID, EventBase>>();
		static readonly IRailFactory factory = new IRailFactory();

		/// <summary>Signs the fixed local player in.</summary>
		public static bool RailInitialize() { return true; }

		public static void RailFinalize()
		{
			lock (events) events.Clear();
		}

		public static IRailFactory RailFactory() { return factory; }

		public static void RegisterCallback(RAILEventID event_id, RailEventCallBackHandler handler)
		{
			List<RailEventCallBackHandler> list;
			if (!handlers.TryGetValue(event_id, out list))
			{
				handlers[event_id] = list = new List<RailEventCallBackHandler>();
			}
			list.Add(handler);
		}

		/// <summary>Hands every event queued so far to its handlers, in the order queued.</summary>
		public static void RailFireEvents()
		{
			List<KeyValuePair<RAILEventID, EventBase>> due;
			lock (events)
			{
				due = new List<KeyValuePair<RAILEventID, EventBase>>(events);
				events.Clear();
			}
			foreach (KeyValuePair<RAILEventID, EventBase> e in due)
			{
				List<RailEventCallBackHandler> list;
				if (handlers.TryGetValue(e.Key, out list))
				{
					foreach (RailEventCallBackHandler h in list.ToArray()) h(e.Key, e.Value);
				}
			}
		}

		internal static RailResult Post(RAILEventID id, EventBase data)
		{
			lock (events) events.Add(new KeyValuePair<RAILEventID, EventBase>(id, data));
			return RailResult.Success;
		}
	}

	public class IRailFactory
	{
		readonly IRailPlayer player = new IRailPlayer();
		readonly IRailRoomHelper roomHelper = new IRailRoomHelper();
		readonly IRailZoneHelper zoneHelper = new IRailZoneHelper();
		readonly IRailNetwork network = new IRailNetwork();
		readonly IRailAchievementHelper achievementHelper = new IRailAchievementHelper();
		readonly IRailStatisticHelper statisticHelper = new IRailStatisticHelper();
		readonly IRailUtils utils = new IRailUtils();

		public IRailPlayer RailPlayer() { return player; }
		public IRailRoomHelper RailRoomHelper() { return roomHelper; }
		public IRailZoneHelper RailZoneHelper() { return zoneHelper; }
		public IRailNetwork RailNetworkHelper() { return network; }
		public IRailAchievementHelper RailAchievementHelper() { return achievementHelper; }
		public IRailStatisticHelper RailStatisticHelper() { return statisticHelper; }
		public IRailUtils RailUtils() { return utils; }
	}

	public class IRailPlayer
	{
		public RailID GetRailID() { return new RailID(rail_api.LocalPlayer.id_); }

		public RailResult GetPlayerName(out string name)
		{
			// The name given here is the operating-system user name of the process, not the
			// platform account name that the SDK reports.
			name = Environment.UserName;
			return RailResult.Success;
		}
	}

	/// <summary>The one zone here is zone 1.</summary>
	public class IRailZoneHelper
	{
		public RailResult AsyncGetZoneList(string user_data)
		{
			ZoneInfoList list = new ZoneInfoList();
			list.zone_info.Add(new ZoneInfo { zone_id = 1 });
			return rail_api.Post(RAILEventID.kZoneListResult, list);
		}

		/// <summary>Lists the rooms of the zone that are not private, from index start up to end.</summary>
		public RailResult AsyncGetRoomListInZone(ulong zone_id, uint start_index, uint end_index, List<RoomInfoListSorter> sorter, List<RoomInfoListFilter> filter, string user_data)
		{
			RoomInfoList list = new RoomInfoList { zone_id = zone_id };
			List<IRailRoom.Room> rooms = IRailRoom.Room.All.FindAll(r => r.Zone == zone_id && r.Type != EnumRoomType.kRoomTypePrivate);
			for (int i = (int)start_index; i < rooms.Count && i < end_index; i++)
			{
				list.room_info.Add(new RoomInfo { room_id = rooms[i].ID, owner_id = new RailID(rooms[i].Owner), max_members = rooms[i].MaxMembers, current_members = (uint)rooms[i].Members.Count });
			}
			return rail_api.Post(RAILEventID.kAsyncGetRoomListResult, list);
		}
	}

	public class IRailRoomHelper
	{
		public ulong current_zone_id;
		static ulong nextRoomID = 1;

		/// <summary>The local player creates, owns and enters the room.</summary>
		public IRailRoom AsyncCreateRoom(RoomOptions options, string room_name, string user_data)
		{
			IRailRoom.Room room = new IRailRoom.Room { ID = nextRoomID++, Zone = options.zone_id, Owner = rail_api.LocalPlayer.id_, MaxMembers = options.max_members, Type = options.type };
			room.Members.Add(rail_api.LocalPlayer.id_);
			IRailRoom.Room.All.Add(room);
			rail_api.Post(RAILEventID.kCreateRoomResult, new CreateRoomInfo { zone_id = room.Zone, room_id = room.ID });
			return new IRailRoom(room);
		}

		/// <summary>A handle on a room that exists; null and NotFound otherwise.</summary>
		public IRailRoom OpenRoom(ulong zone_id, ulong room_id, ref RailResult result)
		{
			IRailRoom.Room room = IRailRoom.Room.All.Find(r => r.ID == room_id);
			result = room == null ? RailResult.NotFound : RailResult.Success;
			return room == null ? null : new IRailRoom(room);
		}
	}

	/// <summary>A handle on one room. Only the owner changes the room's data and joinability; each member changes its own data.</summary>
	public class IRailRoom
	{
		internal class Room
		{
			internal static readonly List<Room> All = new List<Room>();
			public ulong ID;
			public ulong Zone;
			public ulong Owner;
			public uint MaxMembers;
			public EnumRoomType Type;
			public bool Joinable = true;
			public readonly List<ulong> Members = new List<ulong>();
			public readonly Dictionary<string, string> Metadata = new Dictionary<string, string>();
			public readonly Dictionary<ulong, Dictionary<string, string>> MemberMetadata = new Dictionary<ulong, Dictionary<string, string>>();
		}

		readonly Room room;

		internal IRailRoom(Room room) { this.room = room; }

		bool LocalIsOwner { get { return room.Owner == rail_api.LocalPlayer.id_; } }

		public RailResult AsyncJoinRoom(string password, string user_data)
		{
			RailResult result = RailResult.Success;
			if (!Room.All.Contains(room))
			{
				result = RailResult.NotFound;
			}
			else if (!room.Members.Contains(rail_api.LocalPlayer.id_))
			{
				if (!room.Joinable || room.Members.Count >= room.MaxMembers)
				{
					result = RailResult.RoomFull;
				}
				else
				{
					room.Members.Add(rail_api.LocalPlayer.id_);
				}
			}
			rail_api.Post(RAILEventID.kJoinRoomResult, new JoinRoomInfo { result = result, zone_id = room.Zone, room_id = room.ID });
			return RailResult.Success;
		}

		public RailResult AsyncGetRoomMembers(string user_data)
		{
			return rail_api.Post(RAILEventID.kAsyncGetRoomMembersResult, new RoomMembersInfo { room_id = room.ID, member_num = (uint)room.Members.Count });
		}

		/// <summary>Ownership passes to the next member; an empty room is gone.</summary>
		public RailResult Leave()
		{
			if (!room.Members.Remove(rail_api.LocalPlayer.id_))
			{
				return rail_api.Post(RAILEventID.kLeaveRoomResult, new LeaveRoomInfo { result = RailResult.NotFound, room_id = room.ID });
			}
			room.MemberMetadata.Remove(rail_api.LocalPlayer.id_);
			if (room.Members.Count == 0)
			{
				Room.All.Remove(room);
			}
			else if (LocalIsOwner)
			{
				room.Owner = room.Members[0];
			}
			return rail_api.Post(RAILEventID.kLeaveRoomResult, new LeaveRoomInfo { room_id = room.ID });
		}

		public void Release() { }

		public bool SetRoomMetadata(string key, string value)
		{
			if (!LocalIsOwner)
			{
				return false;
			}
			room.Metadata[key] = value;
			return true;
		}

		public RailResult AsyncSetRoomMetadata(List<RailKeyValue> key_values, string user_data)
		{
			if (!LocalIsOwner)
			{
				return RailResult.NoPermission;
			}
			foreach (RailKeyValue kv in key_values) room.Metadata[kv.key] = kv.value;
			return rail_api.Post(RAILEventID.kMetadataChanged, new NotifyMetadataChange { room_id = room.ID, changer_id = rail_api.LocalPlayer.id_ });
		}

		public bool GetRoomMetadata(string key, out string value)
		{
			return room.Metadata.TryGetValue(key, out value);
		}

		public RailResult AsyncSetMemberMetadata(RailID member_id, List<RailKeyValue> key_values, string user_data)
		{
			if (member_id.id_ != rail_api.LocalPlayer.id_ || !room.Members.Contains(member_id.id_))
			{
				return RailResult.NoPermission;
			}
			Dictionary<string, string> data;
			if (!room.MemberMetadata.TryGetValue(member_id.id_, out data))
			{
				room.MemberMetadata[member_id.id_] = data = new Dictionary<string, string>();
			}
			foreach (RailKeyValue kv in key_values) data[kv.key] = kv.value;
			return rail_api.Post(RAILEventID.kMetadataChanged, new NotifyMetadataChange { room_id = room.ID, changer_id = member_id.id_ });
		}

		public bool GetMemberMetadata(RailID member_id, string key, out string value)
		{
			Dictionary<string, string> data;
			value = string.Empty;
			return room.MemberMetadata.TryGetValue(member_id.id_, out data) && data.TryGetValue(key, out value);
		}

		public ulong GetRoomId() { return room.ID; }

		public uint GetMaxMembers() { return room.MaxMembers; }

		public uint GetNumOfMembers() { return (uint)room.Members.Count; }

		public RailID GetMemberByIndex(uint index) { return index < room.Members.Count ? new RailID(room.Members[(int)index]) : new RailID(); }

		public RailID GetOwnerId() { return new RailID(room.Owner); }

		public bool IsUserInRoom(RailID user_id) { return room.Members.Contains(user_id.id_); }

		public bool SetRoomJoinable(bool is_joinable)
		{
			if (!LocalIsOwner)
			{
				return false;
			}
			room.Joinable = is_joinable;
			return true;
		}
	}

	/// <summary>Packets wait in the receiver's queue in this process; only the local player reads one.</summary>
	public class IRailNetwork
	{
		readonly List<KeyValuePair<RailID, byte[]>> packets = new List<KeyValuePair<RailID, byte[]>>();
		readonly List<ulong> receivers = new List<ulong>();

		public RailResult SendReliableData(RailID local_peer, RailID remote_peer, byte[] data_buf, uint data_len)
		{
			if (!remote_peer.IsValid() || data_len > data_buf.Length)
			{
				return RailResult.InvalidParam;
			}
			byte[] data = new byte[data_len];
			Array.Copy(data_buf, data, data_len);
			packets.Add(new KeyValuePair<RailID, byte[]>(new RailID(local_peer.id_), data));
			receivers.Add(remote_peer.id_);
			return RailResult.Success;
		}

		int Next(RailID local_peer) { return receivers.IndexOf(local_peer.id_); }

		public bool IsDataReady(RailID local_peer, out uint data_len)
		{
			int i = Next(local_peer);
			data_len = i < 0 ? 0u : (uint)packets[i].Value.Length;
			return i >= 0;
		}

		/// <summary>Takes the next packet for local_peer and fills in its sender; a packet larger than data_len stays queued.</summary>
		public RailResult ReadData(RailID local_peer, RailID remote_peer, byte[] data_buf, uint data_len)
		{
			int i = Next(local_peer);
			if (i < 0 || packets[i].Value.Length > data_len)
			{
				return RailResult.Failure;
			}
			Array.Copy(packets[i].Value, data_buf, packets[i].Value.Length);
			remote_peer.id_ = packets[i].Key.id_;
			packets.RemoveAt(i);
			receivers.RemoveAt(i);
			return RailResult.Success;
		}
	}

	public class IRailAchievementHelper
	{
		readonly IRailPlayerAchievement local = new IRailPlayerAchievement();

		public IRailPlayerAchievement CreatePlayerAchievement(RailID player) { return local; }
	}

	/// <summary>The local player's achievements, in memory.</summary>
	public class IRailPlayerAchievement
	{
		readonly List<string> achieved = new List<string>();

		public RailResult AsyncRequestAchievement(string user_data)
		{
			return rail_api.Post(RAILEventID.kPlayerAchievementReceived, new PlayerAchievementReceived { player = rail_api.LocalPlayer });
		}

		public RailResult HasAchieved(string name, out bool is_achieved)
		{
			is_achieved = achieved.Contains(name);
			return RailResult.Success;
		}

		public RailResult MakeAchievement(string name)
		{
			if (!achieved.Contains(name)) achieved.Add(name);
			return RailResult.Success;
		}

		public RailResult CancelAchievement(string name)
		{
			achieved.Remove(name);
			return RailResult.Success;
		}

		public RailResult CancelAllAchievements()
		{
			achieved.Clear();
			return RailResult.Success;
		}

		public RailResult AsyncStoreAchievement(string user_data) { return RailResult.Success; }
	}

	public class IRailStatisticHelper
	{
		readonly IRailPlayerStats local = new IRailPlayerStats();

		public IRailPlayerStats CreatePlayerStats(RailID player) { return local; }
	}

	/// <summary>The local player's stats, in memory; a stat never set reads 0.</summary>
	public class IRailPlayerStats
	{
		readonly Dictionary<string, int> values = new Dictionary<string, int>();

		public RailResult AsyncRequestStats(string user_data)
		{
			return rail_api.Post(RAILEventID.kPlayerStatsReceived, new PlayerStatsReceived { player = rail_api.LocalPlayer });
		}

		public RailResult GetValue(string name, out int data)
		{
			values.TryGetValue(name, out data);
			return RailResult.Success;
		}

		public RailResult SetValue(string name, int data)
		{
			values[name] = data;
			return RailResult.Success;
		}

		public RailResult ResetAllStats()
		{
			values.Clear();
			return RailResult.Success;
		}

		public RailResult AsyncStoreValues(string user_data) { return RailResult.Success; }
	}

	/// <summary>There is no word list here, so no text is changed.</summary>
	public class IRailUtils
	{
		public RailResult DirtyWordsFilter(string words, bool replace_sensitive, RailDirtyWordsCheckResult check_result)
		{
			check_result.content = words;
			return RailResult.Success;
		}
	}
}
