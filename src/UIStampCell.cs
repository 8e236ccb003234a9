/*
 * Fills one stamp entry: a number label, prefixed "S." for side stages, the city name, an optional
 * underline and fixed label colors. The stamp sprite is chosen by shape index and then passed to
 * RandomStampMaker before being resized.
 */
using Melvezo;
using UnityEngine;
using static WaterToss.GameData;
using static WaterToss.Model;

public class UIStampCell : MonoBehaviour
{
    //! 색상 정의
    static readonly Color DEFAULT_LABEL_COLOR = Melvezo.ColorEx.FromInt(70, 107, 116);
    //

    public UISprite StampSprite;
    public UILabel InformationLabel;
    public UILabel NumberLabel;
    public UISprite UnderLineSprite;

    const string STAMP_NAME_FORMAT = "Stamp_Immigration{0}";
    const int STAMP_RANDOM_COUNT = 4;

    /// <summary>
    /// number is only displayed; the prefix depends on city.StageNumber, e.g. number 3 on a side
    /// stage shows S.3.
    /// </summary>
    public void SetStampInfo(int number, City city, int shapeIndex, bool showUnderLine)
    {
        //! 도장 번호
        if (GameData.IsSideStageNumber(city.StageNumber))
            NumberLabel.text = "S." + number;
        else
            NumberLabel.text = number.ToString();

        //! 도시 이름
        InformationLabel.text = city.Name;

        //! 밑줄 표시 유무
        UnderLineSprite.cachedGameObject.SetActive(showUnderLine);

        //! 색상 지정
        NumberLabel.color = DEFAULT_LABEL_COLOR;
        InformationLabel.color = DEFAULT_LABEL_COLOR;

        //! 도장
        StampSprite.cachedGameObject.SetActive(true);
        SetRandomStamp(shapeIndex);
    }

    void SetRandomStamp(int shapeIndex)
    {        
        // shapeIndex is zero-based while the sprite names start at 1: index 0 selects
        // Stamp_Immigration1.
        StampSprite.spriteName = string.Format(STAMP_NAME_FORMAT, shapeIndex + 1);
        RandomStampMaker.Instance.ApplyRandomStamp(StampSprite);
        // Runs after the sprite and the random stamp are applied, so the widget takes the final
        // sprite's pixel size.
        StampSprite.MakePixelPerfect();
    }
}
