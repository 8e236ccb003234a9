using UnityEngine;

namespace Melvezo
{
	/// <summary>Supplies UIList with the prefab for a datum and fills/recycles its item views.</summary>
	public interface IListItemUpdater
	{
		Transform GetListItemPrefab(object data);
		void UpdateListItem(UIList list, int index, UIListItem listItem);
		void RecycleListItem(UIList list, int index, UIListItem listItem);
	}
}
