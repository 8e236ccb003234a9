/*
 * Holds one shop entry as loaded from the shop table: prices, purchase and sale data, and
 * per-language name and description lists that the locale properties index by the current
 * language.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using Newtonsoft.Json;

public class ShopItemInfo
{
   public string ItemId;
   public List<string> NameML;
   public List<string> DescML;
	public string StoreId;
	public string Purchase;
	public float Price;
	public float PrevPrice;
	public string Currency;
	public string Type;
   public int BundleCount;
   public bool Unique;
   public int SortIndex;
   public int Category;
   private string imageKey;
   public DateTime SaleBegin;
   public DateTime SaleEnd;
   public int SalePercent;


   public ShopItemInfo()
	{
	}

   public string LocaleName { get { return NameML[(int)LocaleConfig.Language]; } }
   public string LocaleDesc { get { return DescML[(int)LocaleConfig.Language]; } }
   public string ImageKey
   {
      get
      {
         // An unset key reads back as the text "null", so GetItemList callers pass "null" to match
         // items with no image.
         return imageKey == null ? "null" : imageKey;
      }
      set
      {
         imageKey = value;
      }
   }
   public bool SaleLimited
   {
      get
      {
         // SaleBegin keeps its default DateTime.MinValue unless the table gave a start time.
         return SaleBegin != DateTime.MinValue;
      }
   }
   public bool IsSale
   {
      get
      {
         return SalePercent > 0;
      }
   }
}
