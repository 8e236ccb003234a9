/*
 * Pairs a Json.NET property name with the token or value that follows it, so a named object, array
 * or key/value pair is written in one call; each opened scope still needs its matching WriteEnd
 * call.
 */
using Newtonsoft.Json;

public static class JsonTextWriterExtMethod
{
    public static void WriteStartObject(this JsonTextWriter source, string propertyName)
    {
        source.WritePropertyName(propertyName);
        source.WriteStartObject();
    }

    public static void WriteStartArray(this JsonTextWriter source, string propertyName)
    {
        source.WritePropertyName(propertyName);
        source.WriteStartArray();
    }

    public static void WriteKeyValue<T>(this JsonTextWriter source, string key, T value)
    {
        source.WritePropertyName(key);
        source.WriteValue((object)value);
    }
}
