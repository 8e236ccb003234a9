/*
 * Loads the shop table text into a dictionary of ShopItemInfo keyed by ItemId and answers queries
 * over it. Load reads the resource, DeserializeShopInfoList walks the item array and LoadMLStrings
 * fills each item's language lists. The lookups and list builders then scan ShopItems, filtering
 * by category, type, purchase or image key and sorting by SortIndex. GetPermitPrice combines the
 * permit item's price with the stage's ticket point count from game data. Before Load has filled
 * ShopItems, the queries return empty lists or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Melvezo;
using Newtonsoft.Json;
using System.IO;
using UnityEngine.Analytics;


namespace WaterToss
{
	public class ShopInfo
	{
      /// <summary>
      /// Purchase kinds that an item's Purchase field can be matched against, for example through
      /// GetItemList.
      /// </summary>
      public const string PURCHASE_TYPE_GOOGLE = "google";
      public const string PURCHASE_TYPE_CASH = "cash";
      public const string PURCHASE_TYPE_MILEAGE = "mileage";

      //dev사에서 정해놓은 category 번호 0 : 현금, 1: 인게임, 2: 마일리지
      public const int ITEM_CATEGORY_CASH = 0;
      public const int ITEM_CATEGORY_PREMIUM = 1;
      public const int ITEM_CATEGORY_MILEAGE = 2;

      public const string UNLIMIT_ITEM_CONTAINS = "unlimit";

      public const string ITEM_TYPE_PERMIT = "permit";    //허가증 아이템 타입

      /// <summary>
      /// ChargeHeartItemInfo and PermitItemInfo look up by key, so they find an item only when its
      /// ItemId equals that key.
      /// </summary>
      public Dictionary<string /* itemId */, ShopItemInfo> ShopItems = new Dictionary<string, ShopItemInfo>();


      public ShopInfo()
      {
      }

      /// <summary>
      /// Every item regardless of category, in ascending SortIndex; a new list is built on each
      /// read.
      /// </summary>
      public List<ShopItemInfo> InGameItemList
      {
         get
         {
            List<ShopItemInfo> list = new List<ShopItemInfo>();

            foreach (KeyValuePair<string, ShopItemInfo> kv in ShopItems)
            {
               list.Add(kv.Value);
            }
            list.Sort(delegate (ShopItemInfo s1, ShopItemInfo s2)
            {
               return s1.SortIndex.CompareTo(s2.SortIndex);
            });

            return list;
         }
      }

      /// <summary>
      /// Category 1 items in SortIndex order, with the heart-charging item appended last whenever
      /// the table has one, whatever its SortIndex.
      /// </summary>
      public List<ShopItemInfo> PremiumItemList
      {
         get
         {
            List<ShopItemInfo> list = GetItemListFromCategory(ITEM_CATEGORY_PREMIUM);

            if(ChargeHeartItemInfo != null)
            {
               list.Add(ChargeHeartItemInfo);
            }


            return list;
         }
      }

      public ShopItemInfo ChargeHeartItemInfo
      {
         get
         {
            return ShopItems.GetOrDefault(Model.GameData.Item_Heart.ServerName);
         }
      }

      public ShopItemInfo PermitItemInfo
      {
         get
         {
            // Finds the permit only if an item's ItemId is literally "permit", the same text as
            // the type constant.
            return ShopItems.GetOrDefault(ShopInfo.ITEM_TYPE_PERMIT);
         }
      }

		/// <summary>
		/// Linear scan returning the first item whose ItemId matches, or null.
		/// </summary>
		public ShopItemInfo FindByItemId(string itemId)
		{
			foreach (KeyValuePair<string, ShopItemInfo> kv in ShopItems)
			{
				if (kv.Value.ItemId == itemId)
				{
					return kv.Value;
				}
			}
			return null;
		}
      /// <summary>
      /// Returns the first item whose store product id matches, or null; if several share it,
      /// dictionary enumeration order decides which one wins.
      /// </summary>
      public ShopItemInfo FindByStoreId(string storeId)
      {
         foreach (KeyValuePair<string, ShopItemInfo> kv in ShopItems)
         {
            if (kv.Value.StoreId == storeId)
            {
               return kv.Value;
            }
         }
         return null;
      }
		/// <summary>
		/// Collects every item of the given type and returns the one with the smallest ItemId under
		/// string comparison, e.g. ids "b2" and "a9" yield "a9"; null when none match.
		/// </summary>
		public ShopItemInfo FindByType(string type)
		{
         List<ShopItemInfo> list = new List<ShopItemInfo>();

			foreach (KeyValuePair<string, ShopItemInfo> kv in ShopItems)
			{
				if (kv.Value.Type == type)
				{
               list.Add(kv.Value);
				}
			}

         if (list.Count == 0)
         {
            return null;
         }
         list.Sort(delegate (ShopItemInfo x, ShopItemInfo y)
         {
            return x.ItemId.CompareTo(y.ItemId);
         });
         return list[0];
		}
		public void Load()
		{
         // A missing table resource yields null here; the load then logs and leaves ShopItems
         // unchanged.
         string jsontext = ResourcesEx.LoadText("ShopInfoTable");
         if (jsontext == null)
         {
            Debug.LogError("ShopInfo.Load(): Can't find ShopInfoTable.json");
            return;
         }

          // Both readers are disposed after parsing; items already added stay in ShopItems if
          // parsing stops partway.
          using (StringReader reader = new StringReader(jsontext))
          {
             using (JsonTextReader r = new JsonTextReader(reader))
             {
                DeserializeShopInfoList(r);
             }
         }
		}
		
		public void Deserialize(JsonTextReader stream)
		{
		}
		public void Serialize(JsonTextWriter stream)
		{
      }

      /// <summary>
      /// Filters by the numeric category (0 cash, 1 in-game, 2 mileage per the constants) and sorts
      /// by ascending SortIndex; List.Sort is not stable, so items with equal SortIndex have no
      /// fixed relative order.
      /// </summary>
      public List<ShopItemInfo> GetItemListFromCategory(int category)
      {
         List<ShopItemInfo> list = new List<ShopItemInfo>();
         foreach (KeyValuePair<string, ShopItemInfo> kv in ShopItems)
         {
            if (kv.Value.Category == category)
            {
               list.Add(kv.Value);
            }
         }

         list.Sort(delegate (ShopItemInfo s1, ShopItemInfo s2)
         {
            return s1.SortIndex.CompareTo(s2.SortIndex);
         });

         return list;
      }

      /// <summary>
      /// All three must match exactly; because ImageKey reports a missing key as "null", pass
      /// "null" to select items without an image.
      /// </summary>
      public List<ShopItemInfo> GetItemList(string itemType, string purchaseType, string imageKey)
      {
         List<ShopItemInfo> list = new List<ShopItemInfo>();
         foreach (KeyValuePair<string, ShopItemInfo> kv in ShopItems)
         {
            if (itemType == kv.Value.Type && purchaseType == kv.Value.Purchase
               && imageKey == kv.Value.ImageKey)
            {
               list.Add(kv.Value);
            }
         }
         list.Sort(delegate (ShopItemInfo s1, ShopItemInfo s2)
         {
            return s1.SortIndex.CompareTo(s2.SortIndex);
         });

         return list;
      }

      /// <summary>
      /// Free when the stage has exactly one ticket point; otherwise the permit price plus one per
      /// extra ticket point, capped at 20. For a price of 5: one point gives 0, four points give 5
      /// + 3 = 8, twenty points give min(24, 20) = 20.
      /// </summary>
      public int GetPermitPrice(int stageNumber)
      {
         // The float price is truncated, so 5.9 counts as 5.
         int permitPrice = (int)PermitItemInfo.Price;
         int ticketPointCount = Model.GameData.GetTicketPointCount(stageNumber);

         if (ticketPointCount == 1)  //초보 스테이지 무료구간
            return 0;

         permitPrice += ticketPointCount - 1;

         permitPrice = Mathf.Min(permitPrice, 20);

         return permitPrice;
      }

      /// <summary>
      /// Treats a null item as unavailable: returns false and, unless showPopup is false,
      /// dispatches the currently-unavailable popup message.
      /// </summary>
      public bool CheckAvailableProduct(ShopItemInfo itemInfo, bool showPopup = true)
      {
         if (itemInfo == null)
         {
            if (showPopup)
            {
               GameSystem.Dispatch(new PopupController.CurrenlyUnavailable());
            }
            return false;
         }
         return true;
      }

      private void DeserializeShopInfoList(JsonTextReader r)
      {
         if (r.FindProperty("ShopItemInfoes"))
         {
            int c;
            // The loop below reads exactly this many entries from the array.
            r.FindObject("Count", out c);

            if (r.FindProperty("ShopItemInfo"))
            {
               for (int i=0; i<c; ++i)
               {
                  string dummyString = null;
                  ShopItemInfo m = new ShopItemInfo();
                  // Scalar fields are read in the same order SerializeShopInfoList writes them.
                  r.FindObject("ItemId", out m.ItemId);
                  r.FindObject("StoreId", out m.StoreId);
                  r.FindObject("Purchase", out m.Purchase);
                  r.FindObject("Price", out m.Price);
                  r.FindObject("Type", out m.Type);
                  r.FindObject("BundleCount", out m.BundleCount);
                  r.FindObject("Unique", out m.Unique);
                  r.FindObject("SortIndex", out m.SortIndex);
                  r.FindObject("Category", out m.Category);
                  // A property cannot be an out argument, so the key goes through a local and then
                  // the ImageKey setter.
                  r.FindObject("ImageKey", out dummyString);
                  m.ImageKey = dummyString;

                  r.FindObject("SaleBegin", out dummyString);
                  // Sale times are stored as the Int64 text of DateTime.ToBinary; an empty or null
                  // value leaves the field at DateTime.MinValue, which SaleLimited reads as no
                  // sale window.
                  if (!string.IsNullOrEmpty(dummyString))
                  {
                     m.SaleBegin = DateTime.FromBinary((long)System.Int64.Parse(dummyString));
                  }
                  dummyString = null;
                  r.FindObject("SaleEnd", out dummyString);
                  if (!string.IsNullOrEmpty(dummyString))
                  {
                     m.SaleEnd = DateTime.FromBinary((long)System.Int64.Parse(dummyString));
                  }

                  // The language lists stay null when the property is absent.
                  if (r.FindProperty("NameML"))
                  {
                     m.NameML = new List<string>();
                     LoadMLStrings(r, m.NameML);
                  }
                  if (r.FindProperty("DescML"))
                  {
                     m.DescML = new List<string>();
                     LoadMLStrings(r, m.DescML);
                  }

                  // Items are stored under their ItemId, the key the GetOrDefault lookups above
                  // use.
                  ShopItems.AddOrUpdate(m.ItemId, m);
               }
            }
         }
      }
      private void LoadMLStrings(JsonTextReader r, List<string> mlList)
      {
         // The indexed writes below need slots 0 to 6 to exist.
         mlList.FillTo(7);

         string s;
         // Each language code has a fixed slot, KR 0, EN 1, TW 2, TH 3, VN 4, MY 5, JA 6, and
         // LocaleName reads the slot numbered by the current language.
         r.FindObject("EN", out s); mlList[1] = s;
         r.FindObject("KR", out s); mlList[0] = s;
         r.FindObject("MY", out s); mlList[5] = s;
         r.FindObject("TH", out s); mlList[3] = s;
         r.FindObject("TW", out s); mlList[2] = s;
         r.FindObject("VN", out s); mlList[4] = s;
         r.FindObject("JA", out s); mlList[6] = s;
      }
      /// <summary>
      /// Writes the same scalar layout DeserializeShopInfoList reads; the language lists are not
      /// written.
      /// </summary>
      private void SerializeShopInfoList(JsonTextWriter w)
      {
         Dictionary<string, ShopItemInfo> d = ShopItems;

         w.WriteStartObject("ShopItemInfoes");
         w.WriteKeyValue("Count", d.Count);
         w.WriteStartArray("ShopItemInfo");
         for (int i=0; i<d.Count; ++i)
         {
            ShopItemInfo m = d.ElementAt(i).Value;

            w.WriteStartObject();
            w.WriteKeyValue("ItemId", m.ItemId);
            w.WriteKeyValue("StoreId", m.StoreId);
            w.WriteKeyValue("Purchase", m.Purchase);
            w.WriteKeyValue("Price", m.Price);
            w.WriteKeyValue("Type", m.Type);
            w.WriteKeyValue("BundleCount", m.BundleCount);
            w.WriteKeyValue("Unique", m.Unique);
            w.WriteKeyValue("SortIndex", m.SortIndex);
            w.WriteKeyValue("Category", m.Category);
            w.WriteKeyValue("ImageKey", m.ImageKey);
            // Sale times are written as ToBinary text, which DeserializeShopInfoList turns back
            // with DateTime.FromBinary.
            w.WriteKeyValue("SaleBegin", m.SaleBegin.ToBinary().ToString());
            w.WriteKeyValue("SaleEnd", m.SaleEnd.ToBinary().ToString());
            w.WriteEndObject();
         }
         w.WriteEndArray();
         w.WriteEndObject();
      }
	}
}
