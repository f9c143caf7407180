// Stand-in for the Steam store SDK (see SteamTypes.cs). This file: workshop items, kept in the shared
// Steam folder, which every user on this machine sees: <ContentFolder>/<id>/ holds an item's files and
// <ContentFolder>/<id>.json its details. Every item there counts as subscribed and installed; the
// published list is the local user's own items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Steamworks
{
	public static class SteamUGC
	{
		/// <summary>Where the items are kept: Workshop in SteamAPI.SharedFolder, unless a test points it elsewhere.</summary>
		public static string ContentFolder { get { return contentFolder ?? Path.Combine(SteamAPI.SharedFolder, "Workshop"); } set { contentFolder = value; } }
		static string contentFolder;

		public class ItemDetails
		{
			public ulong Owner { get; set; }
			public string Title { get; set; } = string.Empty;
			public string Description { get; set; } = string.Empty;
			public string Metadata { get; set; } = string.Empty;
			public List<string> Tags { get; set; } = new List<string>();
			public int Visibility { get; set; }
		}

		class Update
		{
			public ulong Item;
			public ItemDetails Details;
			public string ContentPath;
		}

		class Query
		{
			public readonly List<KeyValuePair<ulong, ItemDetails>> Results = new List<KeyValuePair<ulong, ItemDetails>>();
			public bool Released;
			public bool Delivered;
		}

		static readonly Dictionary<ulong, Update> updates = new Dictionary<ulong, Update>();
		static readonly Dictionary<ulong, Query> queries = new Dictionary<ulong, Query>();
		static ulong nextHandle;
		const int ResultsPerPage = 50;

		static string InfoPath(ulong item) { return Path.Combine(ContentFolder, item + ".json"); }

		static string ItemFolder(ulong item) { return Path.Combine(ContentFolder, item.ToString()); }

		static ItemDetails Read(ulong item)
		{
			string path = InfoPath(item);
			return File.Exists(path) ? JsonSerializer.Deserialize<ItemDetails>(File.ReadAllText(path)) : null;
		}

		static List<ulong> AllItems()
		{
			List<ulong> items = new List<ulong>();
			if (Directory.Exists(ContentFolder))
			{
				foreach (string path in Directory.GetFiles(ContentFolder, "*.json"))
				{
					ulong id;
					if (ulong.TryParse(Path.GetFileNameWithoutExtension(path), out id)) items.Add(id);
				}
			}
			items.Sort();
			return items;
		}

		/// <summary>
		/// Ids come from the folder, not a server: a new item gets one past the highest id, so
		/// items 3 and 7 give 8, and the first item gets 1. The app id and file type are ignored,
		/// and the result never asks the user to accept the legal agreement.
		/// </summary>
		public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
		{
			List<ulong> items = AllItems();
			ulong id = items.Count == 0 ? 1ul : items[items.Count - 1] + 1;
			Directory.CreateDirectory(ContentFolder);
			File.WriteAllText(InfoPath(id), JsonSerializer.Serialize(new ItemDetails { Owner = SteamAPI.LocalUser.m_SteamID }));
			return SteamAPI.Post(new CreateItemResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = new PublishedFileId_t(id) });
		}

		/// <summary>Changes are gathered on the handle and written by SubmitItemUpdate.</summary>
		public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
		{
			ulong handle = ++nextHandle;
			updates[handle] = new Update { Item = nPublishedFileID.m_PublishedFileId, Details = Read(nPublishedFileID.m_PublishedFileId) };
			return new UGCUpdateHandle_t(handle);
		}

		static ItemDetails Pending(UGCUpdateHandle_t handle)
		{
			Update update;
			return updates.TryGetValue(handle.m_UGCUpdateHandle, out update) ? update.Details : null;
		}

		public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle) { ItemDetails d = Pending(handle); if (d != null) d.Title = pchTitle; return d != null; }

		public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription) { ItemDetails d = Pending(handle); if (d != null) d.Description = pchDescription; return d != null; }

		public static bool SetItemMetadata(UGCUpdateHandle_t handle, string pchMetaData) { ItemDetails d = Pending(handle); if (d != null) d.Metadata = pchMetaData; return d != null; }

		public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags) { ItemDetails d = Pending(updateHandle); if (d != null) d.Tags = new List<string>(pTags); return d != null; }

		public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility) { ItemDetails d = Pending(handle); if (d != null) d.Visibility = (int)eVisibility; return d != null; }

		/// <summary>No image is kept.</summary>
		public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) { return Pending(handle) != null && File.Exists(pszPreviewFile); }

		public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder)
		{
			if (Pending(handle) == null || !Directory.Exists(pszContentFolder))
			{
				return false;
			}
			updates[handle.m_UGCUpdateHandle].ContentPath = pszContentFolder;
			return true;
		}

		/// <summary>Writes the details and makes the content folder's files the item's files.</summary>
		public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
		{
			Update update;
			EResult result = EResult.k_EResultOK;
			if (!updates.TryGetValue(handle.m_UGCUpdateHandle, out update) || update.Details == null)
			{
				result = EResult.k_EResultFileNotFound;
			}
			else if (update.Details.Owner != SteamAPI.LocalUser.m_SteamID)
			{
				result = EResult.k_EResultAccessDenied;
			}
			else
			{
				updates.Remove(handle.m_UGCUpdateHandle);
				File.WriteAllText(InfoPath(update.Item), JsonSerializer.Serialize(update.Details));
				if (update.ContentPath != null)
				{
					string folder = ItemFolder(update.Item);
					if (Directory.Exists(folder)) Directory.Delete(folder, true);
					Directory.CreateDirectory(folder);
					// Only files directly in the content folder are copied, so its subfolders are
					// lost, while Steam uploads the whole folder tree. The change note is ignored.
					foreach (string file in Directory.GetFiles(update.ContentPath))
					{
						File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
					}
				}
			}
			return SteamAPI.Post(new SubmitItemUpdateResult_t { m_eResult = result, m_nPublishedFileId = new PublishedFileId_t(update == null ? 0 : update.Item) });
		}

		/// <summary>Subscribed lists every item with content; Published lists those the account owns. Pages hold 50 items.</summary>
		public static UGCQueryHandle_t CreateQueryUserUGCRequest(AccountID_t unAccountID, EUserUGCList eListType, EUGCMatchingUGCType eMatchingUGCType, EUserUGCListSortOrder eSortOrder, AppId_t nCreatorAppID, AppId_t nConsumerAppID, uint unPage)
		{
			// The matching type, sort order and app ids are ignored, so results always come in
			// ascending id order rather than the order asked for.
			Query query = new Query();
			List<ulong> items = AllItems();
			for (int i = 0; i < items.Count; i++)
			{
				ItemDetails details = Read(items[i]);
				bool listed = eListType == EUserUGCList.k_EUserUGCList_Published
					? (uint)(details.Owner & 0xFFFFFFFFul) == unAccountID.m_AccountID
					: Directory.Exists(ItemFolder(items[i]));
				if (listed)
				{
					query.Results.Add(new KeyValuePair<ulong, ItemDetails>(items[i], details));
				}
			}
			int skip = (int)Math.Max(0, unPage - 1) * ResultsPerPage;
			query.Results.RemoveRange(0, Math.Min(skip, query.Results.Count));
			if (query.Results.Count > ResultsPerPage) query.Results.RemoveRange(ResultsPerPage, query.Results.Count - ResultsPerPage);
			queries[++nextHandle] = query;
			return new UGCQueryHandle_t(nextHandle);
		}

		/// <summary>
		/// The flag is ignored, because GetQueryUGCMetadata returns the metadata either way,
		/// whereas Steam returns it only when asked. The result only tells whether the handle is
		/// known.
		/// </summary>
		public static bool SetReturnMetadata(UGCQueryHandle_t handle, bool bReturnMetadata) { return queries.ContainsKey(handle.m_UGCQueryHandle); }

		public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
		{
			Query query;
			queries.TryGetValue(handle.m_UGCQueryHandle, out query);
			SteamUGCQueryCompleted_t data = new SteamUGCQueryCompleted_t { m_handle = handle, m_eResult = query == null ? EResult.k_EResultInvalidParam : EResult.k_EResultOK };
			// Both counts are this page's size. Steam's total counts matches over all pages, so
			// with 120 items page 1 reports 50 here where Steam reports 120.
			if (query != null) data.m_unNumResultsReturned = data.m_unTotalMatchingResults = (uint)query.Results.Count;
			SteamAPICall_t call = SteamAPI.Post(data);
			SteamAPI.Enqueue(() => Delivered(handle));
			return call;
		}

		/// <summary>A query released before its result is delivered stays readable in that delivery.</summary>
		public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle)
		{
			Query query;
			if (!queries.TryGetValue(handle.m_UGCQueryHandle, out query))
			{
				return false;
			}
			query.Released = true;
			if (query.Delivered) queries.Remove(handle.m_UGCQueryHandle);
			return true;
		}

		static KeyValuePair<ulong, ItemDetails>? Result(UGCQueryHandle_t handle, uint index)
		{
			Query query;
			if (!queries.TryGetValue(handle.m_UGCQueryHandle, out query) || index >= query.Results.Count)
			{
				return null;
			}
			return query.Results[(int)index];
		}

		public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
		{
			KeyValuePair<ulong, ItemDetails>? r = Result(handle, index);
			pDetails = new SteamUGCDetails_t();
			if (r == null)
			{
				return false;
			}
			pDetails.m_nPublishedFileId = new PublishedFileId_t(r.Value.Key);
			pDetails.m_eResult = EResult.k_EResultOK;
			pDetails.m_rgchTitle = r.Value.Value.Title;
			pDetails.m_rgchDescription = r.Value.Value.Description;
			pDetails.m_rgchTags = string.Join(",", r.Value.Value.Tags);
			return true;
		}

		public static bool GetQueryUGCMetadata(UGCQueryHandle_t handle, uint index, out string pchMetadata, uint cchMetadatasize)
		{
			KeyValuePair<ulong, ItemDetails>? r = Result(handle, index);
			pchMetadata = r == null ? string.Empty : r.Value.Value.Metadata;
			return r != null;
		}

		/// <summary>
		/// Only the subscribed and installed bits are ever set here, never the needs-update or
		/// downloading states that Steam can report.
		/// </summary>
		public static uint GetItemState(PublishedFileId_t nPublishedFileID)
		{
			bool present = File.Exists(InfoPath(nPublishedFileID.m_PublishedFileId)) && Directory.Exists(ItemFolder(nPublishedFileID.m_PublishedFileId));
			return present ? (uint)(EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateInstalled) : 0u;
		}

		public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
		{
			string folder = ItemFolder(nPublishedFileID.m_PublishedFileId);
			punSizeOnDisk = 0;
			punTimeStamp = 0;
			pchFolder = null;
			if (!Directory.Exists(folder))
			{
				return false;
			}
			foreach (string file in Directory.GetFiles(folder))
			{
				punSizeOnDisk += (ulong)new FileInfo(file).Length;
			}
			punTimeStamp = (uint)new DateTimeOffset(Directory.GetLastWriteTimeUtc(folder)).ToUnixTimeSeconds();
			pchFolder = folder;
			return true;
		}

		/// <summary>Queued after a query's result: frees a query that was released before it was delivered.</summary>
		static void Delivered(UGCQueryHandle_t handle)
		{
			Query query;
			if (queries.TryGetValue(handle.m_UGCQueryHandle, out query))
			{
				query.Delivered = true;
				if (query.Released) queries.Remove(handle.m_UGCQueryHandle);
			}
		}
	}
}
