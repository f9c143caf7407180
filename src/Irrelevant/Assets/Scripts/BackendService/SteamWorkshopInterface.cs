/*
 * Wraps the Steam UGC API for workshop items. It publishes items and keeps two static caches of
 * item details, one for items the player is subscribed to and one for items they published;
 * asynchronous queries fill both caches. Publishing runs as a sequence: CreateItem (for a new
 * item), then BeginUpdate, then the Set* methods, then FinishUpdate. The result handlers run
 * later, when Steam callbacks are dispatched, and the submit handler copies pendingItem into the
 * caches. The lookup methods read only the caches, so they find nothing until the queries started
 * by BeginGettingItemInformation have completed.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.Steamwork.NET;
using Steamworks;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using System.IO;

namespace Irrelevant.Assets.Scripts.BackendService
{
	class SteamWorkshopInterface : IWorkshopInterface
	{
		/// <summary>
		/// Holds a local copy of one published file's id, title, description and type tag. Folder
		/// and readiness are not stored here; they are asked of Steam on every call.
		/// </summary>
		private class WorkshopItem
		{
			public PublishedFileId_t PublishedFileId;
			public string Title;
			public string Description;
			public string TypeTag;

			public WorkshopItem(SteamUGCDetails_t details, string type)
			{
				TypeTag = type;
				PublishedFileId = details.m_nPublishedFileId;
				Title = details.m_rgchTitle;
				Description = details.m_rgchDescription;
			}

			public WorkshopItem() { }


			/// <summary>
			/// Returns null unless the item is installed and needs no update. The 10000 is the
			/// buffer size passed for the install path, and the return value of GetItemInstallInfo
			/// is not checked.
			/// </summary>
			public string GetFolder()
			{
				if (!IsDownloadedAndReady())
				{
					return null;
				}
				else
				{
					ulong sizeOnDisk;
					var capacity = 10000u;
					uint timeStamp;
					string folderPath;
					SteamUGC.GetItemInstallInfo(PublishedFileId, out sizeOnDisk, out folderPath, capacity, out timeStamp);
					return folderPath;
				}
			}

			/// <summary>
			/// Tests the item's state bits: Installed alone gives true, while Installed together
			/// with NeedsUpdate gives false, as does a state without Installed.
			/// </summary>
			public bool IsDownloadedAndReady()
			{
				uint currentState = SteamUGC.GetItemState(PublishedFileId);
				if (((currentState & (uint)EItemState.k_EItemStateInstalled) != 0) &&
					(currentState & (uint)EItemState.k_EItemStateNeedsUpdate) == 0)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// These call results are static and shared by every instance; each constructor call
		/// replaces them.
		/// </summary>
		private static CallResult<CreateItemResult_t> createItemCallbackHandler;
		private static CallResult<SubmitItemUpdateResult_t> submitUpdateCallbackHandler;
		private static CallResult<SteamUGCQueryCompleted_t> queryCompletedCallbackHandler;
		private static CallResult<SteamUGCQueryCompleted_t> ownedQueryCompletedCallbackHandler;
		/// <summary>
		/// A plain Callback fires for every download, including other apps' downloads, so
		/// DownloadCompleteHandler filters by app id.
		/// </summary>
		private static Callback<DownloadItemResult_t> downloadCompletedCallbackHandler;

		private static BackEndManager.CreateItemCallback createItemCallback;
		private static BackEndManager.WorkshopUpdateCompletedCallback submitItemCallback;

		/// <summary>
		/// Set by BeginUpdate; every Set* method and FinishUpdate use it, so they must come after
		/// BeginUpdate.
		/// </summary>
		private UGCUpdateHandle_t currentItemUpdateHandle;
		/// <summary>
		/// The item being published. CreateItem or BeginUpdate creates it and SetItemDetails fills
		/// it in. The create-failure path and both submit paths set it back to null.
		/// </summary>
		private static WorkshopItem pendingItem;

		public SteamWorkshopInterface() : base()
		{
			createItemCallbackHandler = CallResult<CreateItemResult_t>.Create(CreateItemResultHander);
			submitUpdateCallbackHandler = CallResult<SubmitItemUpdateResult_t>.Create(SubmitItemResultHander);
			queryCompletedCallbackHandler = CallResult<SteamUGCQueryCompleted_t>.Create(QueryCompletedHandler);
			ownedQueryCompletedCallbackHandler = CallResult<SteamUGCQueryCompleted_t>.Create(OwnedQueryCompletedHandler);
			downloadCompletedCallbackHandler = Callback<DownloadItemResult_t>.Create(DownloadCompleteHandler);
		}



		/// <summary>
		/// Each query first clears its own list and then asks for page 1 of results.
		/// </summary>
		public void BeginGettingItemInformation()
		{
			BeginSubscibedItemsQuery(1);
			BeginOwnededItemsQuery(1);
		}


		/// <summary>
		/// The new item's id is unknown here; CreateItemResultHander writes it into pendingItem
		/// once Steam replies.
		/// </summary>
		public void CreateItem(BackEndManager.CreateItemCallback callback)
		{
			createItemCallback = callback;
			CGameID appID = SteamHelper.GameID;
			SteamAPICall_t tempHandle = SteamUGC.CreateItem(appID.AppID(), EWorkshopFileType.k_EWorkshopFileTypeCommunity);
			createItemCallbackHandler.Set(tempHandle, CreateItemResultHander);
			pendingItem = new WorkshopItem();
		}

		/// <summary>
		/// If CreateItem left a pendingItem, that object is reused with the id the create handler
		/// gave it; otherwise a new one is made for itemID.
		/// </summary>
		public void BeginUpdate(ulong itemID)
		{
			CGameID appID = SteamHelper.GameID;
			currentItemUpdateHandle = SteamUGC.StartItemUpdate(appID.AppID(), new PublishedFileId_t(itemID));
			if (pendingItem == null)
			{
				pendingItem = new WorkshopItem();
				pendingItem.PublishedFileId = new PublishedFileId_t(itemID);
			}
		}

		/// <summary>
		/// The type tag is sent as item metadata, which GetQueryItemInfo reads back as TypeTag. The
		/// values are also copied into pendingItem so the caches can be updated on success without
		/// a new query. pendingItem must already exist here.
		/// </summary>
		public void SetItemDetails(string name, string descirption, List<string> tags, string typeTag)
		{
			SteamUGC.SetItemTitle(currentItemUpdateHandle, name);
			SteamUGC.SetItemDescription(currentItemUpdateHandle, descirption);
			SteamUGC.SetItemTags(currentItemUpdateHandle, tags);

			SteamUGC.SetItemMetadata(currentItemUpdateHandle, typeTag);

			pendingItem.Title = name;
			pendingItem.Description = descirption;
			pendingItem.TypeTag = typeTag;
		}

		/// <summary>
		/// A failure is only logged; the update can still be submitted.
		/// </summary>
		public void SetItemContentFolder(string folderPath)
		{

			bool result = SteamUGC.SetItemContent(currentItemUpdateHandle, folderPath);
			if (!result)
			{
				MyDebug.Error("Steam", "Error setting content " + folderPath);
			}
		}

		public void SetItemPreview(string imagePath)
		{
			bool result = SteamUGC.SetItemPreview(currentItemUpdateHandle, imagePath);
			if (!result)
			{
				MyDebug.Error("Steam", "Error setting preview image " + imagePath);
			}
		}


		/// <summary>
		/// The item is always made public and submitted with an empty change note; the outcome
		/// arrives in SubmitItemResultHander.
		/// </summary>
		public void FinishUpdate(BackEndManager.WorkshopUpdateCompletedCallback callback)
		{
			submitItemCallback = callback;
			SteamUGC.SetItemVisibility(currentItemUpdateHandle, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic);
			string updateMessage = string.Empty;
			var call = SteamUGC.SubmitItemUpdate(currentItemUpdateHandle, updateMessage);
			submitUpdateCallbackHandler.Set(call, SubmitItemResultHander);
		}

		public void OpenWorkshopPageForItem(ulong itemID)
		{
			string url = "steam://url/CommunityFilePage/" + itemID;
			SteamFriends.ActivateGameOverlayToWebPage(url);

		}

		/// <summary>
		/// Gets the files downloaded for each item of the given type tag. Use this for items with a single file
		/// </summary>
		/// <returns>The first matching file path for each item of the type tag</returns>
		/// <param name="typeTag">Type tag.</param>
		/// <param name="extension">The required extension of the file</param>
		public List<string> GetSingleFileDownloadedItems(string typeTag, string extension)
		{

			// Runs in two passes. The first collects the folders of ready items whose tag matches;
			// the second takes the first file matching, for example, "*.xml" in each folder. Items
			// that are not ready, and folders with no match, add nothing, so the result can be
			// shorter than the number of tagged items.
			List<string> results = new List<string>();
			List<string> paths = new List<string>();
			foreach (WorkshopItem item in subscribedItems)
			{
				if (item.TypeTag == typeTag)
				{
					string itemFolderPath = item.GetFolder();
					if (itemFolderPath != null)
					{
						paths.Add(itemFolderPath);
					}
				}
			}

			string suffix = "*." + extension;
			foreach (string scenarioDirectory in paths)
			{
				string[] filePath = Directory.GetFiles(scenarioDirectory, suffix);

				if (filePath.Length > 0)
				{
					results.Add(filePath[0]);
				}
			}

			return results;
		}

		/// <summary>
		/// Compares the file's directory with each install folder by exact string equality, and
		/// returns 0 when no subscribed item matches.
		/// </summary>
		public ulong GetIDOfFilePath(string filePath)
		{
			string scenarioDirectory = Path.GetDirectoryName(filePath);
			foreach (WorkshopItem item in subscribedItems)
			{
				if (item.GetFolder() == scenarioDirectory)
				{
					return item.PublishedFileId.m_PublishedFileId;
				}
			}

			return 0;
		}

		/// <summary>
		/// Returns null both for an id that is not in the subscribed cache and for an item that is
		/// not ready.
		/// </summary>
		public string GetFolder(ulong itemID)
		{
			WorkshopItem item = subscribedItems.Find(x => x.PublishedFileId.m_PublishedFileId == itemID);
			if (item == null)
			{
				return null;
			}
			else
			{
				return item.GetFolder();
			}
		}

		public bool OwnsItem(ulong id)
		{
			return ownedItems.Exists(x => x.PublishedFileId.m_PublishedFileId == id);
		}

		/// <summary>
		/// Checks only whether the id is in the subscribed cache, not whether it is installed.
		/// </summary>
		public bool HasDownloadedItem(ulong id)
		{
			return subscribedItems.Exists(x => x.PublishedFileId.m_PublishedFileId == id);
		}

		/// <summary>
		/// Looks in the subscribed cache first, then in the owned cache, and falls back to
		/// "Unknown".
		/// </summary>
		public string GetItemName(ulong id)
		{
			WorkshopItem item = subscribedItems.Find(x => x.PublishedFileId.m_PublishedFileId == id);;
			if (item != null)
			{
				return item.Title;
			}
			item = ownedItems.Find(x => x.PublishedFileId.m_PublishedFileId == id);
			if (item != null)
			{
				return item.Title;
			}
			return "Unknown";
		}

		public string GetItemDescription(ulong id)
		{
			WorkshopItem item = subscribedItems.Find(x => x.PublishedFileId.m_PublishedFileId == id); ;
			if (item != null)
			{
				return item.Description;
			}
			item = ownedItems.Find(x => x.PublishedFileId.m_PublishedFileId == id);
			if (item != null)
			{
				return item.Description;
			}
			return "No Description";
		}

		/// <summary>
		/// Needs both title and tag to match; with duplicates, the first cached match wins, and 0
		/// means none was found.
		/// </summary>
		public ulong GetOwnedItemID(string itemName, string typeTag)
		{
			WorkshopItem item = ownedItems.Find(x => { return x.Title == itemName && x.TypeTag == typeTag; });
			if (item == null)
			{
				return 0;
			}
			return item.PublishedFileId.m_PublishedFileId;
		}

		/// <summary>
		/// Static caches filled by the query handlers. A new query clears its list as soon as it
		/// starts.
		/// </summary>
		private static List<WorkshopItem> subscribedItems = new List<WorkshopItem>();
		private static List<WorkshopItem> ownedItems = new List<WorkshopItem>();



		#region Steam Calls


		/// <summary>
		/// On failure the callback receives id 0 and false. On success it receives the new id and
		/// whether the user must accept the workshop legal agreement.
		/// </summary>
		private static void CreateItemResultHander(CreateItemResult_t data, bool failed)
		{
			if (failed || data.m_eResult != EResult.k_EResultOK)
			{
				MyDebug.Error("Steam", "Error createing workshop item " + data.m_eResult);
				pendingItem = null;
				if (createItemCallback != null)
				{
					createItemCallback(0, false);
				}
			}
			else
			{
				pendingItem.PublishedFileId = data.m_nPublishedFileId;
				if (createItemCallback != null)
				{
					createItemCallback(data.m_nPublishedFileId.m_PublishedFileId, data.m_bUserNeedsToAcceptWorkshopLegalAgreement);
				}

			}
		}

		/// <summary>
		/// On success any cached entry with the same id is replaced by pendingItem. The owned list
		/// always receives the item; the subscribed list receives it only if it already held that
		/// id. The id is saved before pendingItem is cleared so it can be passed to the callback.
		/// </summary>
		private static void SubmitItemResultHander(SubmitItemUpdateResult_t data, bool failed)
		{
			if (failed || data.m_eResult != EResult.k_EResultOK)
			{
				MyDebug.Error("Steam", "Error submitting workshop item update " + data.m_eResult);
				pendingItem = null;
				if (submitItemCallback != null)
				{
					submitItemCallback(false, 0);
				}
			}
			else
			{
				//Remove the old item in the owned items list

				ownedItems.RemoveAll(x => x.PublishedFileId == pendingItem.PublishedFileId);
				ownedItems.Add(pendingItem);
				//if the item is also in subscribedItems, remove and update that too
				if (subscribedItems.Exists(x => x.PublishedFileId == pendingItem.PublishedFileId))
				{
					subscribedItems.RemoveAll(x => x.PublishedFileId == pendingItem.PublishedFileId);
					subscribedItems.Add(pendingItem);
				}

				PublishedFileId_t itemId = pendingItem.PublishedFileId;
				pendingItem = null;
				if (submitItemCallback != null)
				{
					submitItemCallback(true, itemId.m_PublishedFileId);
				}
			}
		}


		/// <summary>
		/// The query handle is released on both the error path and the success path.
		/// </summary>
		private static void QueryCompletedHandler(SteamUGCQueryCompleted_t data, bool failed)
		{
			if (failed || data.m_eResult != EResult.k_EResultOK)
			{
				MyDebug.Error("Steam", "Error getting subscribed workshop items " + data.m_eResult);
				SteamUGC.ReleaseQueryUGCRequest(data.m_handle);
				return;
			}
			GetQueryItemInfo(data, subscribedItems);
			SteamUGC.ReleaseQueryUGCRequest(data.m_handle);
		}

		private static void OwnedQueryCompletedHandler(SteamUGCQueryCompleted_t data, bool failed)
		{
			if (failed || data.m_eResult != EResult.k_EResultOK)
			{
				MyDebug.Error("Steam", "Error getting owned workshop items " + data.m_eResult);
				SteamUGC.ReleaseQueryUGCRequest(data.m_handle);
				return;
			}
			GetQueryItemInfo(data, ownedItems);
			SteamUGC.ReleaseQueryUGCRequest(data.m_handle);
		}


		/// <summary>
		/// Reads the details and the metadata (up to 1000 characters) for each result index. If
		/// reading the metadata fails, the method returns, so that result and every later one are
		/// left out of the list.
		/// </summary>
		private static void GetQueryItemInfo(SteamUGCQueryCompleted_t data, List<WorkshopItem> itemList)
		{
			//for each item in the result
			for (uint i = 0; i < data.m_unNumResultsReturned; i++)
			{
				SteamUGCDetails_t details;
				if (SteamUGC.GetQueryUGCResult(data.m_handle, i, out details))
				{
					string temp;
					uint capacity = 1000;

					if (!SteamUGC.GetQueryUGCMetadata(data.m_handle, i, out temp, capacity))
					{
						return;
					}

					WorkshopItem item = new WorkshopItem(details, temp);
					
					itemList.Add(item);
				}
			}
		}


		/// <summary>
		/// Ignores other apps and failed downloads. An id that is already cached needs nothing
		/// more, because readiness is read live; an unknown id starts a full subscribed query.
		/// </summary>
		private static void DownloadCompleteHandler(DownloadItemResult_t data)
		{
			if (data.m_unAppID != SteamHelper.GameID.AppID())
			{
				return;
			}

			if (data.m_eResult != EResult.k_EResultOK)
			{
				return;
			}

			//if the item isn't found, we don't know about it, so do a full refetch
			if (!subscribedItems.Exists(x => x.PublishedFileId == data.m_nPublishedFileId))
			{
				BeginSubscibedItemsQuery(1);
			}
		}




		/// <summary>
		/// Clearing first means the subscribed lookups see an empty list until
		/// QueryCompletedHandler runs.
		/// </summary>
		private static void BeginSubscibedItemsQuery(uint startPage)
		{
			subscribedItems.Clear();
			AppId_t appID = SteamHelper.GameID.AppID();
			AccountID_t playerID = SteamHelper.PlayerID.GetAccountID();
			//Subscribed is the state of subscribed and installed
			//There are no types for a workshop item, so we store it in the metadata,
			//so we must fetch all items, and check the type tag
			UGCQueryHandle_t handle = SteamUGC.CreateQueryUserUGCRequest(playerID,
																		 EUserUGCList.k_EUserUGCList_Subscribed,
																		 EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items_ReadyToUse,
																		 EUserUGCListSortOrder.k_EUserUGCListSortOrder_SubscriptionDateDesc,
																		 appID, appID, startPage);

			//we want the items metadata
			SteamUGC.SetReturnMetadata(handle, true);

			SteamAPICall_t apiCall = SteamUGC.SendQueryUGCRequest(handle);
			// The handle is released in QueryCompletedHandler, after the results are read.
			queryCompletedCallbackHandler.Set(apiCall);
		}



		/// <summary>
		/// Runs the same flow over the player's published list, filling ownedItems.
		/// </summary>
		private static void BeginOwnededItemsQuery(uint startPage)
		{
			ownedItems.Clear();
			AppId_t appID = SteamHelper.GameID.AppID();
			AccountID_t playerID = SteamHelper.PlayerID.GetAccountID();

			//There are no types for a workshop item, so we store it in the metadata,
			//so we must fetch all items, and check the type tag
			UGCQueryHandle_t handle = SteamUGC.CreateQueryUserUGCRequest(playerID,
																	     EUserUGCList.k_EUserUGCList_Published,
																		 EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items_ReadyToUse,
																		 EUserUGCListSortOrder.k_EUserUGCListSortOrder_SubscriptionDateDesc,
																		 appID, appID, startPage);

			//we want the items metadata
			SteamUGC.SetReturnMetadata(handle, true);

			SteamAPICall_t apiCall = SteamUGC.SendQueryUGCRequest(handle);
			// The handle is released in OwnedQueryCompletedHandler, after the results are read.
			ownedQueryCompletedCallbackHandler.Set(apiCall);

		}


		#endregion

	}
}
