/*
 * Wraps a string-keyed dictionary of objects and reads typed values, nested objects and lists from
 * it by key. The scalar getters convert through System.Convert. The object and list getters cast
 * instead, and return null when the stored value has a different type. Because Json is a struct
 * holding one reference, every copy of a Json shares and sees the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Melvezo;

namespace Cloud {
    public struct Json {
        public Dictionary<string, object> Raw;

        /// <summary>
        /// Keeps the reference exactly as given, null included, so unlike the object overload it
        /// never throws.
        /// </summary>
        public Json(Dictionary<string, object> raw) {
            Raw = raw;
        }

        /// <summary>
        /// Accepts only a real Dictionary&lt;string, object&gt;; anything else, null included,
        /// throws here.
        /// </summary>
        public Json(object obj) {
            Raw = obj as Dictionary<string, object>;
            if (Raw == null) {
                throw new Exception("Wrong Json Object");
            }
        }

        #region Get Common
        public T Get<T>(string key) where T : class {
            return Raw.GetOrDefault(key) as T;
        }

        /// <summary>
        /// If the lookup yields null, Convert gives false, 0, an empty string or DateTime.MinValue
        /// rather than throwing, but a value of the wrong kind, such as "abc" read through GetInt,
        /// throws a FormatException.
        /// </summary>
        public bool GetBool(string key) {
            return Convert.ToBoolean(Raw.GetOrDefault(key));
        }

        public int GetInt(string key) {
            return Convert.ToInt32(Raw.GetOrDefault(key));
        }

        public string GetString(string key) {
            return Convert.ToString(Raw.GetOrDefault(key));
        }

        public DateTime GetDateTime(string key) {
            return Convert.ToDateTime(Raw.GetOrDefault(key));
        }
        #endregion

        #region Get Json or Array or List
        /// <summary>
        /// A missing or non-dictionary value sends null to the dictionary constructor, so the
        /// result has a null Raw instead of throwing.
        /// </summary>
        public Json GetJson(string key) {
            var obj = Raw.GetOrDefault(key);
            var dict = obj as Dictionary<string, object>;
            return new Json(dict);
        }

        public Dictionary<string, object> GetDictionary(string key) {
            var obj = Raw.GetOrDefault(key);
            return obj as Dictionary<string, object>;
        }

        /// <summary>
        /// Cast&lt;T&gt; unboxes without converting, so reading boxed long values as
        /// List&lt;int&gt; throws InvalidCastException once ToList enumerates them.
        /// </summary>
        public List<T> GetList<T>(string key) {
            var list = Raw.GetOrDefault(key) as List<object>;
            if (list == null) {
                return null;
            }

            return list.Cast<T>().ToList();
        }

        /// <summary>
        /// Elements that are not dictionaries are skipped, so the result can be shorter than the
        /// source list.
        /// </summary>
        public List<Json> GetJsonList(string key) {
            var list = Raw.GetOrDefault(key) as List<object>;
            if (list == null) {
                return null;
            }

            var newList = new List<Json>(list.Count);
            for (int i = 0; i < list.Count; ++i) {
                var element = list[i] as Dictionary<string, object>;
                if (element != null) {
                    newList.Add(new Json(element));
                }
            }

            return newList;
        }
        #endregion

        /// <summary>
        /// Lets a dictionary be passed or returned wherever a Json is expected, without the
        /// throwing object constructor.
        /// </summary>
        public static implicit operator Json(Dictionary<string, object> dict) {
            return new Json(dict);
        }
    }
}
