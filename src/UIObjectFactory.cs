/*
 * Creates the language selection buttons, one per supported language, each from a prefab with a
 * sprite and an optional event name. CreateLanguageButtons places a single button at the local
 * origin and lays out several buttons in two columns.
 */
using System.Collections.Generic;
using Melvezo;
using UnityEngine;

public static class UIObjectFactory
{
    public static List<Transform> CreateLanguageButtons(string eventName = null, float yGap = 90)
    {
        var list = new List<Transform>();
        var langs = LocaleConfig.SupportLanguages;

        // Prefab Create
        if (langs.Count == 1)
        {
            string lang = null;

            // 언어 1개씩
            {
                var lang0 = langs[0];
                lang = lang0.ToString();
            }
                
            var go = InstantiateLanguageButton(lang, eventName);
            go.transform.localPosition = Vector3.zero;
            list.Add(go.transform);
        }
        else
        {
            // half is the row count rounded up: 4 languages give 2, and 5 give 3.
            var half = (langs.Count - 1) / 2 + 1;

            for (int i = 0; i < langs.Count; i++)
            {
                string lang = null;

                // 언어 1개씩
                {
                    var lang0 = langs[i];
                    lang = lang0.ToString();
                }

                var go = InstantiateLanguageButton(lang, eventName);
                var transform = go.transform;
                // Even indices go to x = -140 and odd ones to x = 140; row q = i / 2 steps down by
                // yGap from half * yGap / 2. With 4 languages and yGap 90, the rows sit at y = 90
                // and y = 0.
                var q = i / 2;
                var position = transform.position;
                position.x = (1 == (i % 2)) ? 140 : -140;
                position.y = (half * (yGap / 2)) - (q * yGap);
                // This sets the world position, whereas the single-button case sets the local
                // position.
                transform.position = position;
                list.Add(transform);
            }
        }

        return list;
    }

    /// <summary>
    /// Returns null when the prefab or its Label_Sprite child cannot be found.
    /// </summary>
    private static GameObject InstantiateLanguageButton(string locale, string eventName)
    {
        var go = Repository.Instantiate("LanguageButton_Prefab");

        if (!go)
        {
            return null;
        }

        // The button is named Button_ plus the locale text, and its sprite language_ plus the same
        // text.
        go.name = "Button_" + locale;

        var spriteObject = go.FindChild("Label_Sprite");
        if (!spriteObject)
        {
            Debug.Log("UIFactory - InstantiateLanguageButton() :  Sprite Not Found.");
            return null;
        }

        var sprite = spriteObject.GetComponent<UISprite>();
        var spriteName = "language_" + locale;
        sprite.spriteName = spriteName;
        sprite.MakePixelPerfect();

        // With a null or empty eventName, the button's UIAssistant keeps its prefab settings.
        if (eventName.IsNullOrEmpty() == false)
        {
            var uiAssi = go.GetComponent<UIAssistant>();
            uiAssi.UsePrefix = false;
            uiAssi.EventName = eventName;
        }

        return go;
    }
}
