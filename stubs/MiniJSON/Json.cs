// Stand-in for MiniJSON: parsing and writing handed to Newtonsoft.Json. Objects → Dictionary<string, object>,
// arrays → List<object>, numbers → long or double, strings → string, true/false → bool, null → null; bad JSON → null.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiniJSON
{
	public static class Json
	{
		public static object Deserialize(string json)
		{
			if (json == null) return null;
			try
			{
				using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
					return ToPlain(JToken.ReadFrom(reader));
			}
			catch (JsonException)
			{
				return null;
			}
		}

		public static string Serialize(object obj)
		{
			return JsonConvert.SerializeObject(obj);
		}

		static object ToPlain(JToken token)
		{
			switch (token.Type)
			{
				case JTokenType.Object: return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
				case JTokenType.Array: return token.Select(ToPlain).ToList();
				case JTokenType.Integer: var v = ((JValue)token).Value; return v is long ? v : (double)token;
				case JTokenType.Float: return (double)token;
				case JTokenType.String: return (string)token;
				case JTokenType.Boolean: return (bool)token;
				default: return null;
			}
		}
	}
}
