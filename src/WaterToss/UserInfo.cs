/*
 * Holds the user Id; saving writes an empty "User" object, and Initialize and Deserialize do
 * nothing.
 */
using Newtonsoft.Json;
namespace WaterToss
{
	public class UserInfo
	{
      public string Id = string.Empty;		//User Id
		public UserInfo()
		{
		}
		public void Initialize()
		{
		}
		public void Deserialize(JsonTextReader r)
		{
		}
		public void Serialize(JsonTextWriter w)
		{
			w.WriteStartObject("User");
			w.WriteEndObject();
		}
	}
}
