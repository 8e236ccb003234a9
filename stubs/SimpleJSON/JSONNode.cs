// Stand-in for SimpleJSON: a read view of a JSON tree (parsed by Newtonsoft.Json); a missing key gives an
// empty node whose Value is "".
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
	public class JSONNode
	{
		readonly JToken token;

		JSONNode(JToken token) { this.token = token; }

		public static JSONNode Parse(string json)
		{
			using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
				return new JSONNode(JToken.ReadFrom(reader));
		}

		public JSONNode this[string key] { get { return new JSONNode((token as JObject)?[key]); } }

		public string Value
		{
			get
			{
				if (token is JValue v && v.Value != null) return v.Value is bool b ? (b ? "true" : "false") : System.Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture);
				return "";
			}
		}

		public override string ToString() { return token == null ? "" : token.ToString(Formatting.None); }
	}
}
