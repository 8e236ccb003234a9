/*
 * Saves and loads game state as JSON through the LocalJsonStorage base, with the overrides
 * supplying a file name and a body layout. Storage nests the user, game, shop and option sections
 * under a "Storage" object and writes and reads them in that order. LanguageStorage reuses the
 * same pipeline for a separate file holding only localization.
 */
using Melvezo;
using Newtonsoft.Json;
using UnityEngine;
namespace WaterToss 
{
	public class Storage : LocalJsonStorage
	{
		
		public Storage()
		{
		}

      public override string SavePath
      {
         get
         {
            return "WaterTossStorage.json";
         }
      }

	   public override bool Load()
      {
         if (!base.Load())
         {
		      return false;
         }

         return true;
      }
      public override bool Save()
      {
			if (!string.IsNullOrEmpty(GameSystem.Config["DeviceId"]))
			{
				return false;
			}
         if (!base.Save())
         {
            return false;
         }

			return true;
      }
   	public string GetRawContent ()
		{
         // Reads the saved file text straight from disk at the base's FullPath, without parsing
         // it.
         return ResourcesEx.LoadTextFromHDD(FullPath);
		}

      protected override void Serialize(JsonTextWriter w)
      {
         w.Formatting = Formatting.Indented;

         w.WriteStartObject();
         w.WriteStartObject("Storage");
         Model.UserInfo.Serialize(w);
         Model.GameInfo.Serialize(w);
         Model.ShopInfo.Serialize(w);
         Model.OptionInfo.Serialize(w);
         w.WriteEndObject();
         w.WriteEndObject();
      }
      protected override void Deserialize(JsonTextReader r)
      {
         if (r.FindProperty("Storage"))
         {
            // Sections are read in the order Serialize writes them.
            Model.UserInfo.Deserialize(r);
            Model.GameInfo.Deserialize(r);
            Model.ShopInfo.Deserialize(r);
            Model.OptionInfo.Deserialize(r);
         }
      }
	}

   public class LanguageStorage : Storage
   {
      public LanguageStorage() : base()
      {
      }

      public override string SavePath
      {
         get
         {
            return "WaterTossLanguageStorage.json";
         }
      }
      /// <summary>
      /// Replaces the whole body, so this file carries only localization.
      /// </summary>
      protected override void Serialize(JsonTextWriter w)
      {
         w.WriteStartObject();
         w.WriteStartObject("Storage");
         Model.Localization.Serialize(w);
         w.WriteEndObject();
      }
      protected override void Deserialize(JsonTextReader r)
      {
         if (r.FindProperty("Storage"))
         {
            Model.Localization.Deserialize(r);
         }
		}
   }
}
