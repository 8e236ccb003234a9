/*
 * Lays out a ticket-shaped background from named child sprites under a "WithPattern" child. It
 * sizes the middle "Contents" sprite from Width and Height and can show a cut line. Refresh maps
 * children to Part roles by name, applies baseColor, points the bottom sprites' anchors at the
 * cut-line or contents sprite, resizes and positions Contents, then refreshes anchors on every
 * sprite. It also shows or hides and tints the dotted-line and scissor children directly under
 * this object. Start calls it once; after changing the public fields, callers must call Refresh
 * again.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("NGUI/UI Ticket Background")]
public class UITicketBackground : MonoBehaviour
{
    /// <summary>
    /// Names must match child object names exactly. Order matters, because BottomLeft through
    /// BottomRight and CutLine onward are tested as ranges.
    /// </summary>
    private enum Part
    {
        Top,
        Contents,
        BottomLeft,
        BottomCenter0,
        BottomCenter1,
        BottomCenter2,
        BottomRight,
        CutLine,
        CutLineContents,
    }

    private const int MIN_WIDTH = 200;
    private const int MIN_HEIGHT = 300;
    /// <summary>
    /// Contents is shortened by two of these, one for the top band and one for the bottom.
    /// </summary>
    private const int CORNER_TEXTURE_SIZE = 80; // 좌하단 텍스처 사이즈
    private const int MARGIN = 2;

    /// <summary>
    /// Height of the area below the cut line; used only when HasCutLine is set.
    /// </summary>
    public int HeightUnderCutLine = 0;
    public bool useTopColor = false;

    public int Width = MIN_WIDTH;
    public int Height = MIN_HEIGHT;
    public bool HasCutLine = true;
    public Color baseColor = Color.white;
    public Color topColor = Color.white;
    public Color scissorColor = Color.white;

    void Start()
    {
        Refresh();
    }

    public void Refresh()
    {
        List<UISprite> widgets = new List<UISprite>();
        List<UISprite> centerBottom = new List<UISprite>();
        UISprite listTop = null;									// 색을 외부에서 조정하기 위해 필요함
        UISprite contents = null;
        UISprite cutLineContents = null;

        GameObject withPattern = gameObject.GetChildByName("WithPattern");
        if(withPattern == null) { return; }

        for (int i = 0; i < withPattern.transform.childCount; ++i)
        {
            GameObject obj = withPattern.transform.GetChild(i).gameObject;
            UISprite sprite = obj.GetComponent<UISprite>();
            if (sprite == null) { continue; }
            widgets.Add(sprite);

            // Children whose names are not Part values are still made pixel-perfect and
            // re-anchored below, but keep their color and active state.
            if (System.Enum.IsDefined(typeof(Part), obj.name))
            {
                sprite.color = baseColor;
                Part part = (Part)System.Enum.Parse(typeof(Part), obj.name);

                if (part == Part.Top)
                {
                    listTop = sprite;
                }
                else if (part == Part.Contents)
                {
                    contents = sprite;
                }
                else if (part == Part.CutLineContents)
                {
                    cutLineContents = sprite;
                }
                else if (Part.BottomLeft <= part && part <= Part.BottomRight)
                {
                    centerBottom.Add(sprite);
                }


                // CutLine and CutLineContents are hidden when there is no cut line.
                if (HasCutLine == false && part >= Part.CutLine)
                {
                    obj.SetActive(false);
                }
                else
                {
                    obj.SetActive(true);
                }
            }
        }

        // Bottom Center의 앵커 설정.

        for (int i = 0; i < centerBottom.Count; ++i)
        {
            UISprite sprite = centerBottom[i];

            // Anchors follow the cut-line contents when that sprite is shown, otherwise Contents.
            // With neither, the anchors are left as they are.
            if (HasCutLine && cutLineContents != null)
            {
                sprite.topAnchor.target = cutLineContents.transform;
                sprite.bottomAnchor.target = cutLineContents.transform;
            }
            else if (contents != null)
            {
                sprite.topAnchor.target = contents.transform;
                sprite.bottomAnchor.target = contents.transform;
            }
            
            // 앵커를 적용시키기 위해 껐다 켜준다.
            sprite.gameObject.SetActive(false);
        }

        // 사이즈 변경

        if (contents != null)
        {
            contents.width = Width;
            // For example, Height 300 gives 300 - 160 + 2 = 142.
            contents.height = Height - (CORNER_TEXTURE_SIZE * 2) + MARGIN;

            Vector3 pos = contents.transform.localPosition;
            if (HasCutLine && cutLineContents)
            {
                // For example, with Height 400 and HeightUnderCutLine 40, the height becomes 242 -
                // 120 = 122. Then pos.y = (122 - 2) / 2 + 40 + 160 - 200 = 60, using integer
                // division.
                contents.height -= (CORNER_TEXTURE_SIZE + HeightUnderCutLine);
                // Places the cut-line area's bottom edge HeightUnderCutLine + MARGIN below its top
                // edge.
                cutLineContents.bottomAnchor.absolute = cutLineContents.topAnchor.absolute - (HeightUnderCutLine + MARGIN);
				pos.y = ((contents.height - MARGIN) / 2) + HeightUnderCutLine + (CORNER_TEXTURE_SIZE * 2) - Height/2;
            }
            else
            {
                // Without a cut line, Contents is centered vertically.
                pos.y = 0.0f;
            }
            contents.transform.localPosition = pos;
        }

        // 앵커 설정을 위해 껐다 켜준다.
        for (int i = 0; i < centerBottom.Count; ++i)
        {
            UISprite sprite = centerBottom[i];
            // Reactivated after the size change so the new anchor targets take effect.
            sprite.gameObject.SetActive(true);
        }


        // 갱신 및 앵커 업데이트
        for (int i = 0; i < widgets.Count; ++i)
        {
            UISprite widget = widgets[i];
            // Sizes are snapped before anchors are recalculated from them.
            widget.MakePixelPerfect();
            widget.UpdateAnchors();
        }

		// Applied last so it overrides the baseColor set earlier.
		if (useTopColor && listTop != null) { listTop.color = topColor; }

		// 가위 라인
		string[] names = { "CutLineDottedLeft", "CutLineDottedRight", "CutLineScissor" };
		// Scans only direct children, not those under WithPattern.
		for( int i = 0; i < transform.childCount; ++i )
		{
			GameObject child = transform.GetChild(i).gameObject;
			
			bool repeat = false;
			if( child.name == names[0] ) { repeat = true; }
			else if( child.name == names[1] ) { repeat = true; }
			else if( child.name == names[2] ) { repeat = true; }

			if( repeat )
			{
				child.SetActive( HasCutLine );
				UISprite sprite = child.GetComponent<UISprite>();
				if( sprite != null ) { sprite.color = scissorColor; }
			}
		}
	}
}
