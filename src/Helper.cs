/*
 * Collects stateless utilities: thousands-grouped number text, stripping or reversibly escaping
 * markup-like characters, Base64 over UTF-8, spawning and despawning pooled prefabs by name,
 * resetting transforms and tweens, device identity strings, a UTC time-window check and relative
 * path building. The only shared data are the paired symbols and conversions arrays, which Escape
 * and Unescape index in lockstep.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using PathologicalGames;
using UnityEngine;

public static class Helper
{
    /// <summary>
    /// Character class of every character IgnoreSpecialCharacters removes; the non-capturing group
    /// only wraps it.
    /// </summary>
    private const string IGNORE_CHARACTERS = "(?:[<>/,=:{}'\"])";

    private static char[] symbols = new char[] { '#', '&', '<', '>', '\'', '"' };

    /// <summary>
    /// Each code is exactly three characters and belongs to the symbol at the same index; Unescape
    /// relies on both facts.
    /// </summary>
    private static string[] conversions = new string[] { "#35", "#38", "#60", "#62", "#39", "#34" };

    public static string CommaString(int value)
    {
        // n0 groups thousands with the current culture's separator and drops decimals, e.g.
        // 1234567 becomes "1,234,567" in an English culture.
        return string.Format("{0:n0}", value);
    }

    public static string IgnoreSpecialCharacters(string input)
    {
        // Each listed character is removed wherever it occurs, e.g. "a<b>" becomes "ab"; a new
        // Regex is built on every call.
        Regex regex = new Regex(IGNORE_CHARACTERS, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return regex.Replace(input, string.Empty);
    }

    public static string Escape(string input)
    {
        StringBuilder builder = new StringBuilder(string.Empty);
        // '#' is itself escaped to #35, so a literal '#' cannot be mistaken for a code on
        // unescape, e.g. "#<" becomes "#35#60".
        for (int i = 0; i < input.Length; i++)
        {
            bool converted = false;
            for (int j = 0; j < conversions.Length; j++)
            {
                if (input[i] == symbols[j])
                {
                    builder.Append(conversions[j]);
                    converted = true;
                    break;
                }
            }
            if (!converted)
            {
                builder.Append(input[i]);
            }
        }
        return builder.ToString();
    }

    public static string Unescape(string input)
    {
        StringBuilder builder = new StringBuilder(string.Empty);
        char[] chars = input.ToCharArray();
        int index = 0;
        while (index < chars.Length)
        {
            // Every '#' starts a fixed three-character token; a '#' within the last two characters
            // reads past the array and throws IndexOutOfRangeException.
            if (chars[index] == '#')
            {
                StringBuilder code = new StringBuilder(string.Empty);
                code.Append(chars[index++]);
                code.Append(chars[index++]);
                code.Append(chars[index++]);
                string token = code.ToString();
                bool converted = false;
                for (int i = 0; i < conversions.Length; i++)
                {
                    if (conversions[i] == token)
                    {
                        builder.Append(symbols[i]);
                        converted = true;
                        break;
                    }
                }
                // Unknown tokens are kept verbatim, e.g. "#99" stays "#99".
                if (!converted)
                {
                    builder.Append(token);
                }
            }
            else
            {
                builder.Append(chars[index++]);
            }
        }
        return builder.ToString();
    }

    public static GameObject SpawnPooledPrefabObject(string poolName, string prefabName, string whereLog)
    {
        // whereLog prefixes the error to identify the caller; callers must handle the null return.
        GameObject prefab = Melvezo.Repository.Find<GameObject>(prefabName);
        if (prefab == null)
        {
            Debug.LogError(string.Format(whereLog + " : prefab {0} not found", prefabName));
            return null;
        }
        Transform spawned = PoolManager.Pools[poolName].Spawn(prefab.transform);
        // The spawned instance is activated explicitly before it is returned.
        spawned.gameObject.SetActive(true);
        return spawned.gameObject;
    }

    public static void DespawnPooledPrefabObject(string poolName, GameObject obj)
    {
        SpawnPool pool = PoolManager.Pools[poolName];
        // The object is reparented under the pool's transform before it goes back into the pool.
        obj.transform.parent = pool.transform;
        pool.Despawn(obj.transform);
    }

    public static bool IsNowInTime(DateTime beginTime, DateTime endTime)
    {
        // Both bounds are exclusive, and DateTime comparison ignores Kind, so callers must pass
        // UTC values for the window to be correct.
        DateTime now = DateTime.UtcNow;
        return beginTime < now && endTime > now;
    }

    public static string Base64Encode(string plain)
    {
        // Null and empty input both yield empty; encoding failures are logged rather than thrown
        // and also yield empty.
        if (string.IsNullOrEmpty(plain))
        {
            return string.Empty;
        }
        byte[] bytes = null;
        try
        {
            bytes = Encoding.UTF8.GetBytes(plain);
        }
        catch (Exception e)
        {
            Debug.Log("Base64Encode() -> Exception : " + e);
            return string.Empty;
        }
        return Convert.ToBase64String(bytes);
    }

    public static string Base64Decode(string encoded)
    {
        // Malformed Base64 is logged and returns empty, so an empty result cannot tell bad input
        // from empty input.
        if (string.IsNullOrEmpty(encoded))
        {
            return string.Empty;
        }
        byte[] bytes = null;
        try
        {
            bytes = Convert.FromBase64String(encoded);
        }
        catch (Exception e)
        {
            Debug.Log("Base64Decode() -> Exception : " + e);
            return string.Empty;
        }
        return Encoding.UTF8.GetString(bytes);
    }

    public static void SetNoBackupFlag(string filePath)
    {
    }

    public static void InitTransform(Transform transform)
    {
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
    }

    public static void InitTween(UITweener tween)
    {
        // Rewinds, disables and drops finish callbacks, so a reused tween neither replays nor
        // fires stale handlers.
        tween.ResetToBeginning();
        tween.enabled = false;
        tween.onFinished.Clear();
    }

    public static void InitTween(GameObject gameObject)
    {
        // Includes the object itself; without includeInactive, tweens on inactive children are
        // skipped.
        UITweener[] tweens = gameObject.GetComponentsInChildren<UITweener>();
        foreach (UITweener tween in tweens)
        {
            InitTween(tween);
        }
    }

    public static string MakeDeviceId()
    {
        return SystemInfo.deviceUniqueIdentifier;
    }

    public static string MakeDeviceString()
    {
        // Editor runs always report "PC", whatever the host machine.
        return !Application.isEditor ? SystemInfo.deviceModel + "_" + SystemInfo.operatingSystem : "PC";
    }

    public static GameObject GetChild(GameObject gameObject)
    {
        Transform transform = gameObject.transform;
        if (transform.childCount != 0)
        {
            // Only the first child is returned; null when there is none.
            return transform.GetChild(0).gameObject;
        }
        return null;
    }

    public static string GetRelativePath(string file, string folder)
    {
        char separator = Path.DirectorySeparatorChar;
        // A trailing separator makes the folder Uri a directory; without it MakeRelativeUri treats
        // the last segment as a file, e.g. file /a/b/c.txt with folder /a/b gives "c.txt" instead
        // of "b/c.txt".
        if (!folder.EndsWith(separator.ToString()))
        {
            folder += separator.ToString();
        }
        // Both paths must be absolute, or the Uri constructor throws UriFormatException.
        Uri fileUri = new Uri(file);
        Uri folderUri = new Uri(folder);
        Uri relative = folderUri.MakeRelativeUri(fileUri);
        // Unescaping turns sequences such as %20 back into characters; the result uses '/'
        // separators.
        return Uri.UnescapeDataString(relative.ToString());
    }
}
