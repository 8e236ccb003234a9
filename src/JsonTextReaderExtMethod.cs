/*
 * Adds forward-only lookups to Json.NET's JsonTextReader that scan from the current token for a
 * named property inside the current object. FindProperty leaves the reader on the matched
 * property's value. FindObject locates a key through FindObjectKey, reads the value, checks its
 * runtime type and advances past it. The int and float overloads go through long and double
 * because Json.NET reports integers and floating-point numbers as those types. Misses are logged
 * with line and position and return false.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

public static class JsonTextReaderExtMethod
{
    /// <summary>
    /// Matches any token that carries a Value, not only property names; on a match the reader is
    /// advanced onto the value. With findNext false, only the first such token is tested.
    /// </summary>
    public static bool FindProperty(this JsonTextReader source, string property, bool findNext = true)
    {
        int depth = source.Depth;
        bool foundValue = false;
        do
        {
            if (source.Value != null)
            {
                foundValue = true;
                if (source.Value.Equals(property))
                {
                    source.Read();
                    return true;
                }
                if (!findNext)
                {
                    break;
                }
            }
            else if (source.TokenType == JsonToken.StartObject)
            {
                // The scope depth is set by the first object entered before any value is seen.
                if (!foundValue)
                {
                    depth = source.Depth;
                }
            }
            else if (source.TokenType == JsonToken.EndObject && foundValue && depth >= source.Depth)
            {
                // Leaving that object after a value has been seen ends the search.
                break;
            }
        } while (source.Read());
        string log = string.Format("FindProperty() - Not Found Property : {0} / {1} Line, {2} Position", property, source.LineNumber, source.LinePosition);
        Debug.LogError(log);
        return false;
    }

    public static bool FindObject<T>(this JsonTextReader source, string key, out T outValue)
    {
        if (FindObjectKey(source, key) && source.Read())
        {
            // Value must already be exactly a T and no conversion is attempted, so an integer JSON
            // number fails when T is double.
            if (source.Value is T)
            {
                outValue = (T)source.Value;
                source.Read();
                return true;
            }
            // A JSON null succeeds with default(T) but leaves the reader on the null token, unlike
            // the typed-value path.
            if (source.Value == null && source.TokenType == JsonToken.Null)
            {
                outValue = default(T);
                return true;
            }
        }
        string log = string.Format("FindObject() - Not Found key : {0} / {1} Line, {2} Position", key, source.LineNumber, source.LinePosition);
        Debug.LogError(log);
        outValue = default(T);
        return false;
    }

    public static bool FindObject(this JsonTextReader source, string name, out string outValue)
    {
        return FindObject<string>(source, name, out outValue);
    }

    public static bool FindObject(this JsonTextReader source, string name, out int outValue)
    {
        long value = 0L;
        bool result = FindObject<long>(source, name, out value);
        // Convert.ToInt32 throws OverflowException outside the int range, e.g. for 3000000000; on
        // a miss, value stays 0, so outValue is 0.
        outValue = Convert.ToInt32(value);
        return result;
    }

    public static bool FindObject(this JsonTextReader source, string name, out bool outValue)
    {
        return FindObject<bool>(source, name, out outValue);
    }

    public static bool FindObject(this JsonTextReader source, string name, out long outValue)
    {
        return FindObject<long>(source, name, out outValue);
    }

    public static bool FindObject(this JsonTextReader source, string name, out float outValue)
    {
        double value = 0d;
        bool result = FindObject<double>(source, name, out value);
        // Narrowing to float can lose precision but does not throw.
        outValue = Convert.ToSingle(value);
        return result;
    }

    public static bool FindObject(this JsonTextReader source, string name, out double outValue)
    {
        return FindObject<double>(source, name, out outValue);
    }

    private static bool FindObjectKey(JsonTextReader source, string key)
    {
        int depth = source.Depth;
        bool foundValue = false;
        do
        {
            if (source.Value != null)
            {
                foundValue = true;
                if (source.Value.Equals(key))
                {
                    // Returns with the reader still on the matching name; the Read in FindObject
                    // then moves it to the value.
                    return true;
                }
                // A non-matching name has its value read; arrays are skipped whole, but a nested
                // object is entered, so keys inside it can match too.
                if (source.TokenType == JsonToken.PropertyName)
                {
                    source.Read();
                    if (source.TokenType == JsonToken.StartArray)
                    {
                        source.Skip();
                    }
                    // continue jumps to the loop condition, whose Read moves past the value just
                    // read.
                    continue;
                }
                // A token with a value that is not a property name ends the search.
                break;
            }
            if (source.TokenType == JsonToken.StartObject)
            {
                // Unlike FindProperty, every object start resets the depth.
                depth = source.Depth;
            }
            else if (source.TokenType == JsonToken.EndObject)
            {
                // An object end met before any value is passed over.
                if (!foundValue)
                {
                    continue;
                }
                if (depth >= source.Depth)
                {
                    break;
                }
            }
        } while (source.Read());
        return false;
    }
}
