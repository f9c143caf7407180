/*
 * Wraps a workshop backend that uploads items and looks up downloaded or owned ones by ulong item
 * ID. CreateItem and FinishUpdate report their results through BackEndManager callbacks.
 * SetItemDetails, SetItemContentFolder and SetItemPreview take no item ID, so they rely on state
 * the implementation keeps. BeginUpdate is the only update call that is given an ID.
 */
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.BackendService
{
	internal interface IWorkshopInterface
	{
		void CreateItem(BackEndManager.CreateItemCallback callback);

		void BeginUpdate(ulong itemID);

		void SetItemDetails(string name, string descirption, List<string> tags, string itemTypeTag);

		void SetItemContentFolder(string folderPath);

		void SetItemPreview(string imagePath);

		void FinishUpdate(BackEndManager.WorkshopUpdateCompletedCallback callback);

		void OpenWorkshopPageForItem(ulong itemID);

		List<string> GetSingleFileDownloadedItems(string typeTag, string extension);

		ulong GetIDOfFilePath(string filePath);

		string GetFolder(ulong itemID);

		bool OwnsItem(ulong id);

		bool HasDownloadedItem(ulong id);

		string GetItemName(ulong id);

		string GetItemDescription(ulong id);

		ulong GetOwnedItemID(string itemName, string typeTag);

		void BeginGettingItemInformation();
	}
}
