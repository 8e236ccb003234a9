/*
 * Keeps the localized strings for the selected language and applies them to the UI. Initialize
 * creates one dictionary per Tag and then fills them from a JSON TextAsset named after
 * LocaleConfig.Language. Each entry's 8-digit hex key is parsed to a uint. The Format overloads
 * look a key up, run string.Format on its text and return a placeholder when the key is absent.
 * ReplaceNGUI and ReplaceRepository walk transform trees and swap any label text that is a valid
 * key. When LocaleConfig asks for it, they also point the cached original fonts' replacement at
 * per-language fonts, which ApplyMapFont then uses for TextMesh objects. Initialize must run
 * before any lookup, because the tables are null until then.
 */
using UnityEngine;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WaterToss {
	/// <summary> 지역화 정보 저장. 사용자 지정 폰트 미지원. </summary> 
	public class Localization {
		/// <summary>
		/// Filled with LocaleConfig.Language, for example "Localization_EN", to name the Resources
		/// TextAsset that Initialize loads.
		/// </summary>
		private const string DATABASE_ASSET_NAME_FORMAT = "Localization_{0}"; // 언어정보 에셋 명 포맷.
		/// <summary>
		/// Used both to fetch the original font from the repository and to match
		/// label.bitmapFont.name in the editor-only reference pass.
		/// </summary>
		private const string ORIGINAL_FONT_B_NAME = "Font_B"; // 기본 폰트B 이름.
		private const string ORIGINAL_FONT_BL_NAME = "Font_BL"; // 기본 폰트BL 이름.
		/// <summary>
		/// Font sizes are multiplied by this and cast to int, which truncates; at 1.0 the sizes
		/// stay as they are, while 1.5 on a size of 15 would give 22.
		/// </summary>
		private const float LANGUAGE_THAI_MULTIPLIER = 1.0f;  // 태국어 폰트 사이즈 배율.
		/// <summary>
		/// Set once by CachingDefaultFonts and never cleared; ReplaceDefaultFont then sets its
		/// replacement field.
		/// </summary>
		private  UIFont defaultFontB = null; // 폰트B 캐싱처리. 
		private  UIFont defaultFontBL = null;
		/// <summary>
		/// Loaded from Resources only while still unset, so after the first load the same objects
		/// are reused on later calls.
		/// </summary>
		private UIFont newFontB = null;
		private UIFont newFontBL = null;

		// 키 패턴.
		private static readonly Regex HEX_REGEX = new Regex(@"^[0-9A-Fa-f]+$", RegexOptions.Compiled);

		/// <summary>
		/// Written by Serialize and read back by Deserialize, which sets it to false when the key
		/// is missing.
		/// </summary>
		public bool IsLanguageSelected = false;

		/// <summary> 지역 데이터 정보. </summary> 
		private class LocalizationData {
			/// <summary>
			/// Holds only the text for the language active at load time, read from the entry's
			/// field named after that language.
			/// </summary>
			public string Text;
		}

		/// <summary> Localization 데이터 탭 분류. </summary> 
		public enum Tag {
			None,
			Subscript,
			Table,
		}

		/// <summary>
		/// Indexed by the int value of Tag, with one slot per enum name (three here); every slot
		/// stays null until Initialize creates it.
		/// </summary>
		Dictionary<uint, LocalizationData>[] tables = new Dictionary<uint, LocalizationData>[System.Enum.GetNames(typeof(Tag)).Length];

		/// <summary>
		/// GetCurrencyString returns an empty string for any language other than KR, EN and JA.
		/// </summary>
		public string CurrentCurrencyString { get { return GetCurrencyString(LocaleConfig.Language); } }

		public void Initialize() {
			var e = System.Enum.GetValues (typeof(Tag)).GetEnumerator ();
			while (e.MoveNext ()) {
				var tag = (Tag)e.Current;
				tables [(int)tag] = new Dictionary<uint, LocalizationData> ();
			}

			// Load runs after all tables exist, because it clears and fills every slot.
			Load(string.Format(DATABASE_ASSET_NAME_FORMAT, LocaleConfig.Language));
		}

		#region Serializing & Deserializing
		public void Deserialize(Newtonsoft.Json.JsonTextReader r) {
			// Both values live inside the LanguageInfo object; if that object is absent, neither
			// the flag nor the language changes.
			if (r.FindProperty("LanguageInfo")) {
				if (!r.FindObject("IsLanguageSelected", out IsLanguageSelected))
					IsLanguageSelected = false;

				string langStr;
				if (r.FindObject("Language", out langStr)) {
					// EN is passed as the fallback for ToEnum when the stored language string is
					// converted.
					LocaleConfig.Language = Melvezo.StringConv.ToEnum(langStr, LocaleConfig.LanguageType.EN);
				}
			}
		}

		public void Serialize(Newtonsoft.Json.JsonTextWriter w) {
			// Writes the LanguageInfo object with two pairs: the selection flag and the language
			// name.
			w.WriteStartObject("LanguageInfo");
			w.WriteKeyValue("IsLanguageSelected", IsLanguageSelected);
			w.WriteKeyValue("Language", LocaleConfig.Language.ToString());
		}
		#endregion

		#region 국제화 서비스
		/// <summary> 지역화 테이블에서 키에 상응하는 지역데이터를 포맷 처리해 반환. </summary> 
		public string Format(Tag tag, uint key, params object[] args)
		{
			Dictionary <uint, LocalizationData> table = tables[(int)tag];
			LocalizationData data = null;
			// A missing key is logged and does not throw; key 0x1A2B3C4D with args 5 and "x"
			// returns "NODATA1A2B3C4D: 5, x".
			if (!table.TryGetValue(key, out data))
			{
				Debug.LogError(string.Format("Localization.Format(): key not found \"{0:X08}\"", key));

				var output = string.Format("NODATA{0:X08}: ", key);
				for (int i = 0; i < args.Length; ++i)
				{
					// When i is 0 no separator is written, so commas appear only between
					// arguments.
					output += string.Format("{0}{1}", 0 >= i ? string.Empty : ", ", args[i]);
				}
				return output;
			}

			if(LocaleConfig.Language == LocaleConfig.LanguageType.KR)
			{
                // For Korean, KoreanFormatter.CurrentInfo is supplied as the format provider;
                // every other language uses the plain string.Format overload.
                return string.Format(Melvezo.KoreanFormatter.CurrentInfo, data.Text, args);
			}

            return string.Format(data.Text, args);
		}

		/// <summary> 지역화 테이블에서 키에 상응하는 지역데이터를 포맷 처리해 반환. </summary> 
        public string Format(Tag tag, string keyStr, params object[] args)
        {
			// An empty key for the Table tag returns an empty string without logging, whereas an
			// empty key for any other tag fails the check below and is logged.
			if (tag == Tag.Table && string.IsNullOrEmpty(keyStr))
				return string.Empty;

            if (!VerifyKeyFormat(keyStr))
            {
				Debug.LogError ("Localization.Format(): invalid key str: " + keyStr);
                return string.Empty;
            }

            // A valid key such as "0000001F" becomes 31 and is looked up in the tag's table.
            return Format(tag, ConvertKey(keyStr), args);
        }

		/// <summary> 지역화 테이블에서 키에 상응하는 지역데이터를 포맷 처리해 반환. </summary> 
		public string Format(uint key, params object[] args) {
			// Shortcut that looks up the key in the Tag.None table.
			return Format (Tag.None, key, args);
		}

		/// <summary> 지역화 테이블에서 키에 상응하는 지역데이터를 포맷 처리해 반환. </summary> 
		public string Format(string keyStr, params object[] args) {
			return Format (Tag.None, keyStr, args);
		}

		/// <summary> 키 포맷 검증 수행. </summary> 
		public bool VerifyKeyFormat(string str) {
			// Accepts exactly eight hex digits in either case, for example "00ab12CD"; "ab12" and
			// "0000001G" both fail.
			if (str == null)
				return false;
			if (str.Length != 8)
				return false;
			if (!HEX_REGEX.Match (str).Success)
				return false;
			return true;
		}
	    #endregion

		#region Language Specific
		/// <summary> 타입에 상응하는 통화문자열을 반환. </summary>
	    public static string GetCurrencyString(LocaleConfig.LanguageType type) {
	        switch (type) {
	            case LocaleConfig.LanguageType.KR:  return "₩";
	            case LocaleConfig.LanguageType.EN:  return "$";
	            case LocaleConfig.LanguageType.JA:  return "¥";
	        }
	        return string.Empty;
	    }
		#endregion

		#region UIRoot
		public void ReplaceNGUI(Transform uiRootTr) {
			// Text keys are replaced first; fonts are swapped only when LocaleConfig requires it,
			// and in the editor the label references are rewritten as well.
			ReplaceNGUITexts (uiRootTr);

			if (LocaleConfig.IsFontReplaceRequired ()) {
                ReplaceDefaultFont ();

                if (Application.isEditor) {
                    ReplaceFontReferenceForEditor(uiRootTr);
                }
            } 
		}

        /// <summary> NGUI를 바인딩하지 않은 3D 오브젝트에서 텍스트 치환처리. </summary>
        public void ApplyMapFont(Transform mapRootTr) {
            // Either branch caches the original fonts, but only ReplaceDefaultFont sets the BL
            // replacement that ApplyAllTextMeshFonts reads.
            if (LocaleConfig.IsFontReplaceRequired()) {
                ReplaceDefaultFont();
            } else {
                CachingDefaultFonts();
            }
            ApplyAllTextMeshFonts(mapRootTr);
        }
		#endregion

		#region Repository
		public void ReplaceRepository(Transform repositoryTr)
		{
			if (Application.isEditor) {
				// The editor path works on instantiated copies of the repository objects; the
				// player path edits the repository objects in place.
				ReplaceRepositoryForEditor(repositoryTr);
			} else {
				var nameMap = Melvezo.Repository.Singleton.NameMap;
				foreach (var pair in nameMap) {
					var go = pair.Value as GameObject;
					if (go == null)
						continue;

					// True if the object or any descendant, inactive ones included, has a UILabel.
					var containsLabel = go.GetComponent<UILabel>() || go.GetComponentsInChildren<UILabel>(true).Length > 0;
					if (containsLabel) {
						ReplaceNGUI (go.transform);
					}
				}
			}
		}
		#endregion

		#region Calendar
		public string GetDayOfWeek(DayOfWeek dayOfWeek) {
			switch (dayOfWeek) {
				// Each weekday maps to a fixed key looked up in the None table through
				// Model.Localization; any other value returns an empty string.
				case DayOfWeek.Monday:		return Model.Localization.Format(334015706u);
				case DayOfWeek.Tuesday:		return Model.Localization.Format(334011738u);
				case DayOfWeek.Wednesday:	return Model.Localization.Format(334016806u);
				case DayOfWeek.Thursday:	return Model.Localization.Format(333990005u);
				case DayOfWeek.Friday:		return Model.Localization.Format(333993238u);
				case DayOfWeek.Saturday:	return Model.Localization.Format(334011758u);
				case DayOfWeek.Sunday:		return Model.Localization.Format(334015554u);
			}
			return string.Empty;
		}
		#endregion

		#region PrivateMethods
        /// <summary> 기본폰트 B, BL을 대체. </summary>
        public void ReplaceDefaultFont() {
            // The originals must be cached first, because their replacement fields are assigned at
            // the end of this method.
            CachingDefaultFonts();

            // B 폰트 로딩. 
            if (!newFontB) {
                // For example, language EN loads the prefab "Font_B_EN".
                string loadPath = "Font_B_" + LocaleConfig.Language;
                GameObject b = Resources.Load(loadPath) as GameObject;
                if (b == null)
                    Debug.LogError("Localization : PreloadFont -> " + loadPath + " doesn't exists.");
                newFontB = b.GetComponent<UIFont>();
                if (newFontB == null)
                    Debug.LogError("Localization : PreloadFont -> " + loadPath + " doesn't exists.");
            }

            // BL 폰트 로딩.
            if (!newFontBL) {
                string loadPath = "Font_BL_" + LocaleConfig.Language;
                GameObject bl = Resources.Load(loadPath) as GameObject;
                if (bl == null)
                    Debug.LogError("Localization : PreloadFont -> " + loadPath + " doesn't exists.");
                newFontBL = bl.GetComponent<UIFont>();
                if (newFontBL == null)
                    Debug.LogError("Localization : PreloadFont -> " + loadPath + " doesn't exists.");
            }

            // Labels keep their reference to the original font; NGUI's replacement field makes
            // them render with the language font.
            this.defaultFontB.replacement = newFontB;
            this.defaultFontBL.replacement = newFontBL;
        }

        /// <summary> 에디터에서 원본 폰트 레퍼런스를 현재 언어의 폰트 레퍼런스로 치환. </summary>
        public void ReplaceFontReferenceForEditor(Transform uiRootTr) {
            // Depth-first walk over every descendant; labels are matched by the name of their
            // current bitmap font.
            foreach (Transform tr in uiRootTr) {
                var label = tr.GetComponent<UILabel>();
                if (label != null) {
                    if (label.bitmapFont.name == ORIGINAL_FONT_B_NAME) {
                        label.bitmapFont = defaultFontB;
                    } else if (label.bitmapFont.name == ORIGINAL_FONT_BL_NAME) {
                        label.bitmapFont = defaultFontBL;
                    } 
                }
                this.ReplaceFontReferenceForEditor(tr);
            }
        }

		#region Localization Deploy
		private void Load(string assetName)
		{
            var asset = Resources.Load(assetName) as TextAsset;
            // A missing or empty asset is logged and returns before anything is cleared, so the
            // tables keep their previous contents.
            if (asset == null || asset.text.Length == 0) {
                Debug.LogError("Localization.Load(): invalid data : " + assetName);
                return;
            }

            foreach (var item in tables) {
                item.Clear();
            }

            var lang = LocaleConfig.Language.ToString();
            // Expects a root object whose "Localization" array holds entries with "Key", "Tag" and
            // one text field per language name, such as "EN".
            var data = MiniJSON.Json.Deserialize(asset.text) as Dictionary<string, object>;
            var list = data["Localization"] as System.Collections.Generic.List<object>;

            foreach (Dictionary<string, object> p in list) {
                LocalizationData init = new LocalizationData();

                // The key is converted without VerifyKeyFormat, so this parse is the only check
                // applied to asset keys.
                uint key = ConvertKey((string)p["Key"]);
                Tag tag = Tag.None;
                var tagStr = (string)p["Tag"];
                if(!string.IsNullOrEmpty(tagStr)) {
                    // An empty tag string means Tag.None; other strings go through ToEnum, with
                    // None passed as the fallback.
                    tag = Melvezo.StringConv.ToEnum(tagStr, Tag.None);
                }
                init.Text = (string)p[lang];

                // Dictionary.Add throws when a key repeats within one tag; the same key may appear
                // under different tags.
                tables[(int)tag].Add(key, init);
            }
        }

		bool Contains(Tag tag, uint key)
		{
			return tables[(int)tag].ContainsKey (key);
		}

		uint ConvertKey (string keyStr)
		{
			// Parses the string as base 16, so "0000001F" gives 31.
			return Convert.ToUInt32(keyStr, 16);
		}
		#endregion

		#region ReplaceRepository()
		/// <summary>
		/// Clones every repository object that has labels under repositoryTr and runs ReplaceNGUI
		/// once over all the clones. Each clone is then deactivated and registered in place of its
		/// prefab under the same name.
		/// </summary>
		void ReplaceRepositoryForEditor(Transform repositoryTr)
		{
			Dictionary<string, GameObject> replaceMap = new Dictionary<string, GameObject> ();

			var nameMap = Melvezo.Repository.Singleton.NameMap;
			foreach (var pair in nameMap) {
				var go = pair.Value as GameObject;
				if (go == null)
					continue;

				var containsLabel = go.GetComponent<UILabel>() || go.GetComponentsInChildren<UILabel>(true).Length > 0;
				if (!containsLabel)
					continue;

				var clone = GameObject.Instantiate (go) as GameObject;
				Melvezo.TransformExtMethod.AttachChild (repositoryTr, clone.transform);

				// A later pair with the same name overwrites the earlier clone in the map.
				Melvezo.DictionaryExtMethod.AddOrUpdate (replaceMap, pair.Key, clone);
			}

			// Runs only after every clone is attached, so one pass covers them all.
			ReplaceNGUI (repositoryTr);

			foreach (var pair in replaceMap) {
				var go = pair.Value;
				// Deactivated before being swapped in, so the instances behave like inactive
				// prefabs when they are used.
				go.SetActive (false);
				Melvezo.Repository.ReplacePrefabToInstance (pair.Key, go);
			}
		}
		#endregion

		#region ReplaceNGUI()
		private void ReplaceNGUITexts(Transform uiRootTr)
		{
            if (!uiRootTr)
                return;

            // Recurses into every child, including the children of labels, so nested labels are
            // also translated.
            for (int i = 0 ; i < uiRootTr.childCount; i++ ) {
                Transform tr = uiRootTr.GetChild( i );
                UILabel label = tr.GetComponent<UILabel>();
                if (label != null) {
                    // 태국어 폰트 사이즈 조정. 
                    if (LocaleConfig.Language == LocaleConfig.LanguageType.TH) {
                        // With the multiplier at 1.0 this line leaves the size unchanged; each
                        // Thai label is also moved down 3 local units.
                        label.fontSize = (int)(label.fontSize * LANGUAGE_THAI_MULTIPLIER);
                        // 아직 폰트가 없어서 위치는 하드코딩 해줌.
                        Vector3 pos = label.cachedTransform.localPosition;
                        pos.y -= 3;
                        label.cachedTransform.localPosition = pos;
                        // 텍스트가 깨짐을 방지하기 위해 높이를 폰트 사이즈 이상으로 맞춤. 
                        if (label.overflowMethod == UILabel.Overflow.ClampContent || label.overflowMethod == UILabel.Overflow.ShrinkContent) {
                            // Only for clamp and shrink overflow, the height is raised to at least
                            // the font size, for example from 20 to 24 when fontSize is 24.
                            if (label.fontSize > label.height) {
                                label.height = label.fontSize;
                            }
                        }
                    }
                    // Only text that is exactly eight hex digits counts as a key; the Subscript
                    // table wins over None when both contain the key.
                    if (VerifyKeyFormat(label.text)) {
                        uint key = ConvertKey(label.text);
                        if (Contains(Tag.Subscript, key)) {
                            label.text = Format(Tag.Subscript, key);
                        } else {
                            label.text = Format(key);
                        }
                    }
                }
                this.ReplaceNGUITexts( tr );
            }
		}

        /// <summary> NGUI를 사용하지 않은 객체의 모든 텍스트 폰트변경 처리. (TextMesh 기반.) </summary> 
        private void ApplyAllTextMeshFonts(Transform parentTr) {
            if (parentTr == null)
                return;

            foreach (Transform tr in parentTr) {
                TextMesh label = tr.GetComponent<TextMesh>();
                if (label != null) {    // 텍스트메시 치환. 
                    // Every TextMesh gets the dynamic font of the BL replacement and its material,
                    // so ReplaceDefaultFont must have set that replacement.
                    label.font = this.defaultFontBL.replacement.dynamicFont;
                    label.GetComponent<Renderer>().material = this.defaultFontBL.replacement.dynamicFont.material;
                    if (LocaleConfig.Language == LocaleConfig.LanguageType.TH) {
                        label.fontSize = (int)(label.fontSize * LANGUAGE_THAI_MULTIPLIER);
                    }
                }
                this.ApplyAllTextMeshFonts(tr);
            }
        }

		/// <summary>
		/// Does nothing for KR. The atlas "Localization_&lt;Language&gt;" is loaded once at the top
		/// call and passed down the recursion. Sprites whose atlas name contains "Localization_KR"
		/// are moved to it.
		/// </summary>
		private void ReplaceNGUISprites(Transform uiRootTr, UIAtlas newAtlas = null)
		{
            if (LocaleConfig.Language == LocaleConfig.LanguageType.KR)
                return;

			if (uiRootTr == null)
				return;

            if (newAtlas == null) {
                string loadPath = "Localization_" + LocaleConfig.Language.ToString();
                newAtlas = Resources.Load(loadPath, typeof(UIAtlas)) as UIAtlas;
                if (newAtlas == null) {
                    Debug.LogError(loadPath + " doesn't exists.");
                    return;
                }
            }

            // The KR atlas name is the marker that selects which sprites to swap.
            string replacePath = "Localization_" + LocaleConfig.LanguageType.KR.ToString();
            foreach (Transform tr in uiRootTr) {
                UISprite sprite = tr.GetComponent<UISprite>();
                if (sprite != null) {
                    if (sprite.atlas.name.Contains(replacePath)) {
                        sprite.atlas = newAtlas;
                    }
                }

                this.ReplaceNGUISprites(tr, newAtlas);
            }
		}
		#endregion
		/// <summary>
		/// In the editor the fonts are instantiated from the repository; in a player build they are
		/// looked up with Repository.Find. Each font is fetched only while its field is unset.
		/// </summary>
		private void CachingDefaultFonts() {
			if( !defaultFontB ) {
				GameObject b = null;

				if( Application.isEditor ) {
					// Not need to check performance.
					b = Melvezo.Repository.Instantiate( ORIGINAL_FONT_B_NAME );
				} else {
					b = Melvezo.Repository.Find<GameObject>( ORIGINAL_FONT_B_NAME );
				}
				defaultFontB = b.GetComponent<UIFont>();
			}

			if( !defaultFontBL ) {
				GameObject bl = null;

				if( Application.isEditor ) {
					// Not need to check performance.
					bl = Melvezo.Repository.Instantiate( ORIGINAL_FONT_BL_NAME );
				} else {
					bl = Melvezo.Repository.Find<GameObject>( ORIGINAL_FONT_BL_NAME );
				}
				defaultFontBL = bl.GetComponent<UIFont>();
			}
		}		
		#endregion
	}
} // namespace WaterToss.
