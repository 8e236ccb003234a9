using System.Collections.Generic;
using UnityEngine;

public class LocaleConfig
{
    public enum LanguageType
    {
        KR,
        EN,
        TW,
        TH,
        VN,
        MY,
        JA,
    }
    
    public static LanguageType Language = LanguageType.EN;
    public static List<LanguageType> SupportLanguages = new List<LanguageType>();
    
    public static string CDN_BasePath
    {
        get
        {
            return "http://downloads.example/RingToss";
        }
    }

	public static void Initialize()
    {
        Language = GetSystemLanguage();
        
        SupportLanguages.Clear();
        SupportLanguages.Add(LanguageType.KR);
        SupportLanguages.Add(LanguageType.EN);
        SupportLanguages.Add(LanguageType.TW);
        SupportLanguages.Add(LanguageType.TH);
        SupportLanguages.Add(LanguageType.VN);
        SupportLanguages.Add(LanguageType.MY);
        SupportLanguages.Add(LanguageType.JA);
    }
	
	public static bool IsFontReplaceRequired()
	{
		return !(Language == LocaleConfig.LanguageType.KR || Language == LocaleConfig.LanguageType.JA || Language == LocaleConfig.LanguageType.TW);
	}

    //------------------------------------------------------------------------------------------------------------------
    private static LanguageType GetSystemLanguage()
    {
        var result = Application.systemLanguage;
        
        if (result == SystemLanguage.English)
        {
            return LanguageType.EN;
        } 
        else if (result == SystemLanguage.Korean)
        {
            return LanguageType.KR;
        } 
        else if (result == SystemLanguage.Japanese)
        {
            return LanguageType.JA;
        }
        else if (result == SystemLanguage.Chinese || result == SystemLanguage.ChineseSimplified || result == SystemLanguage.ChineseTraditional)
        {
            return LanguageType.TW;
        }
        else if (result == SystemLanguage.Thai)
        {
            return LanguageType.TH;
        }
        else if (result == SystemLanguage.Vietnamese)
        {
            return LanguageType.VN;
        }

        return LanguageType.EN;
    }
}
