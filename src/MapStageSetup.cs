/*
 * Drives one stage marker on the map. FromMapStageAsset restores position, tangents, type and
 * ticket point from saved data, adds child prefabs that exist only at runtime, then picks the
 * button sprite and number label; ToMapStageAsset writes the same fields back. Sprite names, label
 * offsets and colours come from the stage type, GameInfo's lock state and the area colour set by
 * SetStageAreaColor. Child objects are found by name prefix, and some are cached in fields, such
 * as the path and the pinball labels, which UpdateStage, SetGoldText and
 * StartPinballStageAnimation refresh before use.
 */
using UnityEngine;
using System;
using Melvezo;
using static WaterToss.Model;
[AddComponentMenu("My/MapStageSetup") ]
public class MapStageSetup : MonoBehaviour
{
	public int StageNumber;

	public enum AreaKind
	{
		Red,
		Blue,

	}
	/// <summary>
	/// Set only through SetStageAreaColor; chooses between the red and blue button sprites.
	/// </summary>
	private AreaKind areaColor;
	public AreaKind AreaColor
	{
		get
		{
			return areaColor;
		}
	}
	public enum PathKind
	{
		DoNotNeedTicket,
		NeedTicket,
	}
	public enum StageKind
	{
		Normal,
		Major,
		Pinball
	}

	public StageKind StageType;
	public bool HasTicketPoint;

	public class TableInfo
	{
		public string AreaName;
		public string CityName;
		public string CountryName;
		public string Trivia;
	}

	public TableInfo Info = new TableInfo();

	/// <summary>
	/// 나가는 path라서 outtangtent만 있고
	/// intangtent는 없다.
	/// </summary>
	public Vector3 OutTangent = Vector3.zero;
	public Vector3 InTangent = Vector3.zero;

	public TimeSpan TicketTimeSpan
	{
		get
		{
			// Hours grow by two per ticket point beyond the first, starting from 8 and capped at
			// 24: 3 ticket points give 12 hours, and 10 give 26, capped to 24.
			int ticket = (WaterToss.Model.GameData.GetTicketPointCount(StageNumber) -1 ) * 2;
			int hour = System.Math.Min(8 + ticket, 24);
			return new TimeSpan(hour, 0 ,0);
		}
	}

	private GameObject path;

	public GameObject Path
	{
		get
		{
			return path ;
		}
	}

	public Vector3 PathCenter
	{
		get
		{
			// Normal stages place their path centre slightly higher than Major and Pinball stages.
			if (StageType == StageKind.Normal && StageType == StageKind.Normal)
			{
				return new Vector3( 0f, -0.0105f, 0f);	
			}

			return new Vector3( 0f, -0.013f, 0f);
		}
	}
	private GameObject pinballStageLabelWhenDisabled;
	private GameObject pinballStageLabelWhenEnabled;
	private GameObject pinballStageLabelWhenEnabledGoldText;

	private GameObject SearchChildByName(GameObject findRoot, string name)
	{
		// Matches by prefix and checks the root first, then children depth-first, so the first
		// match in that order wins; "Path" also matches any name that starts with it.
		if ( findRoot.name.StartsWith(name))
		{
			return findRoot;
		}

		Transform rootTransform = findRoot.transform;
		for (int i=0; (i < rootTransform.childCount) ;i++)
		{
			Transform tr = rootTransform.GetChild(i);
			var result = SearchChildByName(tr.gameObject, name);
			if (result != null)
				return result;
		}
		return null;
	}

	public bool AddMajorStageNameLabel()
	{
		GameObject go = Repository.Instantiate("MajorStageNameLabel_Prefab");
		if (go == null) return false;

		go.name = "MajorStageNameLabel";

		// Parented to this stage so that UpdateStageNameLabel can find it by name.
		go.transform.parent = this.gameObject.transform;
		return true;

	}


	public MapStageAsset.Data ToMapStageAsset()
	{
		var data = new MapStageAsset.Data();

		Transform tr = this.transform;

		data.StageNumber = this.StageNumber;
		data.Position = tr.localPosition;
		data.OutTangent = this.OutTangent;
		data.InTangent = this.InTangent;
		data.StageType = (int)this.StageType;
		data.HasTicketPoint = HasTicketPoint;

		// The TicketPoint child must exist when HasTicketPoint is set, since its transform and
		// setup are read directly.
		if (HasTicketPoint)
		{	
			var stpData = new MapStageAsset.TicketPointData();
			GameObject stp = this.gameObject.GetChildByName("TicketPoint");
			Transform stpTr = stp.transform;
			var stpSetup = stp.GetComponent<MapTicketPointSetup>();
			stpData.Position = stpTr.localPosition;
			stpData.OutTangent = stpSetup.OutTangent;
			stpData.InTangent = stpSetup.InTangent;
			data.TicketPointData = stpData;

		}
		return data;
	}
	public void FromMapStageAsset(MapStageAsset.Data mapData)
	{
		Transform tr = this.transform;
		tr.localPosition = mapData.Position;
		this.OutTangent = mapData.OutTangent;
		this.InTangent = mapData.InTangent;

		this.StageNumber = mapData.StageNumber;
		this.StageType = (StageKind)mapData.StageType;
		this.HasTicketPoint = mapData.HasTicketPoint;

		// Names the object with a three-digit number, such as Stage007.
		tr.name = string.Format("Stage{0:D3}", this.StageNumber);

		if (StageNumber == 1) // 첫스테이지에 시작도움말을 만든다.
		{
			AddChildObject("StageStartHelp_Prefab", "StageStartHelp");
		}

		if (StageType == StageKind.Pinball)
		{
			// 핀볼 표시를 추가한다.
			AddChildObject("PinballStageLabel_Prefab", "PinballStageLabel");
		}

		// In the editor outside play mode AddChildObject returns null, so the saved ticket point
		// data is not applied there.
		if (HasTicketPoint)
		{	
			var ticketPointData = mapData.TicketPointData;
			GameObject ticketPointGo = AddChildObject("TicketPoint_Prefab", "TicketPoint");
			if (ticketPointGo != null)
			{
				MapTicketPointSetup stpSetup = ticketPointGo.GetComponent<MapTicketPointSetup>();
				ticketPointGo.transform.localPosition = ticketPointData.Position;
				stpSetup.OutTangent = ticketPointData.OutTangent;
				stpSetup.InTangent = ticketPointData.InTangent;
				stpSetup.UpdateSprite(false);
			}
		}

		// Runs after the fields above are set, since the sprite and label choice reads StageNumber
		// and StageType.
		UpdateStageSprite(false);
		UpdateNumberLabel();
	}

	private GameObject AddChildObject(string prefabFilename, string objectName)
	{
		// Child prefabs are spawned only at play time or in a build.
		if (Application.isEditor && !Application.isPlaying)
		{
			return null;
		}

		GameObject newObj = Repository.Instantiate(prefabFilename);
		newObj.name = objectName;

		this.transform.AttachChild(newObj.transform, false);

		return newObj;
	}

	public void SetStageAreaColor(AreaKind areaColor_)
	{
		this.areaColor = areaColor_;
	}

	/// <summary>
	/// Updates the stage name.
	/// 도시 국가 표시. 가운데 검은 공백을 없애기 위해 dimensions을 수동으로 계산함.
	/// </summary>
	public void UpdateStageNameLabel()
	{
		// Layout starts only when a major stage name label child exists; any later missing piece
		// stops the layout at that point and leaves the rest unchanged.
		var mahorStageNameLabel = SearchChildByName(this.gameObject, "MajorStageNameLabel");
		if (mahorStageNameLabel != null)
		{
			mahorStageNameLabel.transform.localPosition = new Vector3(0, -0.04f, -0.01f);
		}
		else
		{
			return;
		}

		// FACTOR converts pixel sizes to local units, 0.00078125 units per pixel.
		const float FACTOR = 0.00078125f;

		const float LABEL_HEIGHT = 65f;
		const float LABEL_WIDTH_PADDING = 15f;
		const float DEFAULT_WIDTH_TEMP = 44f;
		const float HIDE_BLACK_SPACE_WIDTH = 10f;
		const float DEFAULT_Y_SPACE = 20f;
		const float CITY_X_SPACE = 10f;

		var textObj = SearchChildByName(this.gameObject, "CityLabelTextMesh");
		if (textObj == null)
			return;
		var textMesh = textObj.GetComponent<TextMesh>();
		textMesh.text = this.Info.CityName;

		var tempStyle = new GUIStyle();
		tempStyle.font = textMesh.font;
		tempStyle.fontSize = textMesh.fontSize;
		tempStyle.fontStyle = textMesh.fontStyle;

		// CalcSize measures the city name in pixels using the TextMesh's font settings.
		var size = tempStyle.CalcSize(new GUIContent(this.Info.CityName)) * FACTOR;
		var offsetY = -LABEL_HEIGHT * 0.5f * FACTOR;
		// TextMesh 영역의 중앙이 라벨 스프라이트 대비 어디로부터 얼마나 떨어지는지를 계산(첫 줄 아래에 spillover되는 텍스트들이 중앙에 위치하도록 offset 계산)
		textObj.transform.localPosition = new Vector3(textObj.transform.localPosition.x, offsetY, textObj.transform.localPosition.z);	// 첫 줄 아래에 spillover되는 텍스트들이 중앙에 위치하도록

		int width;
		var labelObj = SearchChildByName(this.gameObject, "NameLabelSprite0");
		if (labelObj == null)
			return;
		var labelSprite = labelObj.GetComponent<tk2dSlicedSprite>();




		// Label 크기 조정 (300, 65) 은 원래 라벨 이미지의 크기이다.

		width = Mathf.CeilToInt(size.x / FACTOR + (LABEL_WIDTH_PADDING )*2 );
		// Rounded up to an even width so halving it below is exact: a 121-pixel name gives 151,
		// then 152.
		width = width + (width %2);

		labelSprite.dimensions = new Vector2(width, LABEL_HEIGHT);




		// Country 표시
		Vector2 temp;

		var textObjSecond = SearchChildByName(this.gameObject, "CountryLabelTextMesh");
		if (textObjSecond == null)
			return;
		var textMeshSecond = textObjSecond.GetComponent<TextMesh>();
		textMeshSecond.text = this.Info.CountryName;

		var tempStyle2 = new GUIStyle();
		tempStyle2.font = textMeshSecond.font;
		tempStyle2.fontSize = textMeshSecond.fontSize;
		tempStyle2.fontStyle = textMeshSecond.fontStyle;

		temp = tempStyle2.CalcSize(new GUIContent(this.Info.CountryName)) * FACTOR;

		int width2;
		var labelObj2 = SearchChildByName(this.gameObject, "NameLabelSprite1");
		if (labelObj2 == null)
			return;
		var labelSprite2 = labelObj2.GetComponent<tk2dSlicedSprite>();
		// The country label pads its text by 10 pixels on each side and is 44 pixels tall.
		width2 = Mathf.CeilToInt(temp.x / FACTOR + (CITY_X_SPACE )*2 ); 

		width2 = width2 + (width2 %2);
		labelSprite2.dimensions = new Vector2(width2, DEFAULT_WIDTH_TEMP);


		// Because width is even, integer halving loses nothing; the country label sits at the city
		// label's half width and 85 pixels below.
		float width_2float_div2 = width / 2 * FACTOR;
		var offsetY2 = -(LABEL_HEIGHT + DEFAULT_Y_SPACE) * FACTOR;
		labelSprite2.transform.localPosition = new Vector3 (width_2float_div2, offsetY2, labelSprite2.transform.localPosition.z);


		var tempSecond = SearchChildByName(this.gameObject, "CountryLabelTextMesh");
		if (tempSecond == null)
			return;
		// Country text is centred in its label: half the label width across and half the 44-pixel
		// height up.
		var secondTextOffset = width2 * 0.5f * FACTOR;
		var secondTextLocation = DEFAULT_WIDTH_TEMP * 0.5f * FACTOR;
		tempSecond.transform.localPosition = new Vector3(secondTextOffset, secondTextLocation, tempSecond.transform.localPosition.z);	




		// Shadow 객체의 Transform과 사이즈를 조절해 준다. ( Y축 높이는 절대 변경 x. )
		var shadowObj = SearchChildByName(this.gameObject, "NameLabelSprite_Shadow");
		if (shadowObj == null)
			return;
		// The shadow starts 10 pixels in from the city label's left half-width and spans both
		// labels less 20 pixels, covering the gap between them.
		var shadowOffsetX = -(width * 0.5f - HIDE_BLACK_SPACE_WIDTH) * FACTOR;
		var shadowOffsetY = -LABEL_HEIGHT * FACTOR;
		shadowObj.transform.localPosition = new Vector3(shadowOffsetX, shadowOffsetY, shadowObj.transform.localPosition.z);
		var shadowSprite = shadowObj.GetComponent<tk2dSlicedSprite>();
		shadowSprite.dimensions = new Vector2(width + width2 - HIDE_BLACK_SPACE_WIDTH * 2, shadowSprite.dimensions.y);
	}

	/// <summary>
	/// Finds the name of the stage sprite.
	/// </summary>
	/// <returns>
	/// The stage sprite name.
	/// </returns>
	/// <param name='isPressed'>
	/// If set to <c>true</c> is pressed.
	/// </param>
	public string FindStageSpriteName(bool isPressed)
	{
		// The last stage always shows the under-construction sprite, whatever its type or lock
		// state.
		if (this.StageNumber == GameInfo.MaxStageNumber ) return "UnderConstructionStage";
		if (this.StageType == StageKind.Normal)
		{
			// Locked means GameInfo does not report the stage as playable; locked stages ignore
			// the area colour.
			var isLocked = !GameInfo.IsPlayableStage (StageNumber);
			if (isLocked)
			{
				return isPressed ? "UnclearedStageButton1_Touch" : "UnclearedStageButton1";
			}							
			else if (this.AreaColor == AreaKind.Red)
			{
				return isPressed ? "StageButton1_Touch" : "StageButton1";
			}
			else
			{
				return isPressed ? "StageButton3_Touch" : "StageButton3";
			}
		}
		else if (this.StageType == StageKind.Major)
		{
			var isLocked = !GameInfo.IsPlayableStage (StageNumber);
			if (isLocked)
			{
				return isPressed ? "UnclearedStageButton2_Touch" : "UnclearedStageButton2";
			}
			else if (this.AreaColor == AreaKind.Red)
			{
				return isPressed ? "StageButton2_Touch" : "StageButton2";
			}
			else
			{
				return isPressed ? "StageButton4_Touch" : "StageButton4";
			}
		}
		else if (this.StageType == StageKind.Pinball)
		{
			var isLocked = this.StageType == StageKind.Pinball && !GameInfo.IsPlayableStage(this.StageNumber);
			if (isLocked)
			{
				return isPressed ? "BonusStageButton_Disabled_Touch" : "BonusStageButton_Disabled";
			}
			else
			{
				return isPressed ? "BonusStageButton_Touch" : "BonusStageButton";
			}
		}

		// Reached only by a StageKind value outside the three handled ones; returns an empty name.
		Debug.LogError("Unknown StageType: " + this.StageType.ToString() + ", StageType: " + this.StageType.ToString() + ", Pressed: " + isPressed.ToString());
		return string.Empty;
	}

	/// <summary>
	/// Finds the stage number label offset.
	/// </summary>
	/// <returns>
	/// The stage number label offset.
	/// </returns>
	/// <param name='isPressed'>
	/// If set to <c>true</c> is pressed.
	/// </param>
	public Vector3 FindStageNumberLabelOffset(bool isPressed)
	{
		// The last stage's number label is moved far away so it is not seen.
		if (this.StageNumber == GameInfo.MaxStageNumber ) return new Vector3( 0, -10000f,0);

		var offset = Vector3.zero;
		const float normalSpriteOffsetY = 0.012f;
		const float majorSpriteOffsetY = 0.0185f;


		const float pinballSpriteOffsetY = 0.0185f;
		// Pressing lowers the label by 1/128 unit: a pressed normal stage gets y 0.012 - 0.0078125
		// = 0.0041875.
		const float touchOffsetY =  - (1f / 128);
		if (this.StageType == StageKind.Normal)
		{
			offset.y = normalSpriteOffsetY;
			if (isPressed)
			{
				offset.y += touchOffsetY;
			}
			else
			{
				offset.y += 0;
			}
			return offset;
		}
		else if (this.StageType == StageKind.Major)
		{
			offset.y = majorSpriteOffsetY;
			if (isPressed)
			{
				offset.y += touchOffsetY;
			}
			else
			{
				offset.y += 0;
			}
			return offset;
		}
		else if (this.StageType == StageKind.Pinball)
		{
			offset.y = pinballSpriteOffsetY;
			if (isPressed)
			{
				offset.y += touchOffsetY;
			}
			else
			{
				offset.y += 0;
			}
			return offset;
		}

		Debug.LogError("Unknown StageType: " + this.StageType.ToString());
		return offset;
	}

	/// <summary>
	/// Finds the color of the stage number.
	/// </summary>
	/// <returns>
	/// The stage number color.
	/// </returns>
	public Color FindStageNumberColor()
	{
		// The last stage's number is drawn fully transparent.
		if (this.StageNumber == GameInfo.MaxStageNumber ) return new Color(0, 0, 0,0);
		if (this.StageType == StageKind.Normal || this.StageType == StageKind.Major)
		{
			return new Color(108.0f / 255.0f, 121.0f / 255.0f, 127.0f / 255.0f);
		}
		else if (this.StageType == StageKind.Pinball)
		{
			return new Color(58.0f / 255.0f, 65.0f / 255.0f, 70.0f / 255.0f);
		}
		else
		{
			UnityEngine.Debug.LogError("Unknown StageType: " + this.StageType.ToString());
			return Color.magenta;
		}
	}

	public string PickTrivia()
	{
		return this.Info.Trivia;
	}

	public void SetStageLabel( string text)
	{
		var stageLabel = SearchChildByName(this.gameObject, "NumberLabelTextMesh");
		if (stageLabel == null)
			return;
		var stageMesh = stageLabel.GetComponent<TextMesh>();
		stageMesh.text = text;

		// Longer labels get smaller characters: 1 character gives 0.008, 2 give 0.007, and 3 or
		// more give 0.006.
		var size = Mathf.Max(0.009f - text.Length*0.001f, 0.006f);
		stageMesh.characterSize = size ;
	}

	/// <summary>
	/// Updates the path between stages.
	/// </summary>
	public void UpdatePathToNextStage()
	{
		if (gameObject == null) return;
		if (gameObject.transform == null) return;
		if (gameObject.transform.parent == null) return;


		// Looked up once by name prefix and then cached.
		if (path == null)
		{
			path = SearchChildByName(this.gameObject, "Path");
		}
		if ( this.path == null ) return;

		// Outside the editor at play time the path child is hidden.
		if (!Application.isEditor && Application.isPlaying)
		{
			this.path.SetActive(false);
			return;
		}
	}

	/// <summary>
	/// Updates the stage sprite.
	/// </summary>
	/// <param name='isPressed'>
	/// If set to <c>true</c> is pressed.
	/// </param>
	private void UpdateStageSprite(bool isPressed)
	{
		var spriteMapper = this.gameObject.GetComponent<tk2dSprite>();
		int spriteId = spriteMapper.GetSpriteIdByName(this.FindStageSpriteName(isPressed));

		// The sprite is reset only when its id changes.
		if (spriteMapper.spriteId != spriteId)
		{
			spriteMapper.SetSprite(spriteMapper.GetSpriteIdByName(this.FindStageSpriteName(isPressed)));
		}
		var col = this.gameObject.GetComponent<BoxCollider>();

		// The collider is resized to the renderer's bounds; its centre is the bounds centre minus
		// the stage's world position.
		if (col.size != spriteMapper.GetComponent<Renderer>().bounds.size)
		{
			col.size = spriteMapper.GetComponent<Renderer>().bounds.size;
			col.center = spriteMapper.GetComponent<Renderer>().bounds.center - this.gameObject.transform.position;
		}
	}

	/// <summary>
	/// Updates the number label.
	/// </summary>
	private void UpdateNumberLabel()
	{
		var offsetObject = SearchChildByName(this.gameObject, "NumberLabelTextMesh");
		if (offsetObject == null)
			return;

		// Uses the unpressed offset; UpdateStage applies the pressed one.
		offsetObject.transform.localPosition = this.FindStageNumberLabelOffset(false);

		var textMesh = offsetObject.GetComponent<TextMesh>();
		textMesh.color = this.FindStageNumberColor();
		textMesh.text = this.StageNumber.ToString();
	}

	private void UpdatePinballStageLabel()
	{
		if (this.gameObject.activeSelf == false)
			return;

		if (this.StageType != StageKind.Pinball)
			return;

		// All three label references are looked up again whenever any cached one is missing.
		if ((this.pinballStageLabelWhenDisabled == null || this.pinballStageLabelWhenEnabled == null) || this.pinballStageLabelWhenEnabledGoldText == null)
		{
			this.pinballStageLabelWhenDisabled = this.gameObject.FindChildByName("Disabled");
			this.pinballStageLabelWhenEnabled = this.gameObject.FindChildByName("Enabled");
			this.pinballStageLabelWhenEnabledGoldText = pinballStageLabelWhenEnabled.FindChildByName("GoldText");
		}

		if (this.pinballStageLabelWhenDisabled == null || this.pinballStageLabelWhenEnabled == null || this.pinballStageLabelWhenEnabledGoldText == null)
			return;

		// Side stage numbers and stages before NextStage show the disabled label; stages at or
		// past NextStage show the enabled one.
		if (WaterToss.Model.GameData.IsSideStageNumber(this.StageNumber))
		{
			this.pinballStageLabelWhenDisabled.SetActive(true);
			this.pinballStageLabelWhenEnabled.SetActive(false);
		}
		else if (this.StageNumber < GameInfo.NextStage)
		{
			this.pinballStageLabelWhenDisabled.SetActive(true);
			this.pinballStageLabelWhenEnabled.SetActive(false);
		}
		else
		{
			this.pinballStageLabelWhenDisabled.SetActive(false);
			this.pinballStageLabelWhenEnabled.SetActive(true);
		}
	}

	public void StartPinballStageAnimation()
	{
		if (this.gameObject.activeSelf == false)
			return;

		if (this.StageType != StageKind.Pinball)
			return;

		UpdatePinballStageLabel();

		// The pulse runs only while the enabled label is showing.
		if (this.pinballStageLabelWhenEnabled.activeSelf == false)
			return;

		// Begin starts the tween, then from and to are overwritten so the label scales between 1
		// and 1.06, easing in and out and going back and forth every 0.3333 s.
		var tweenScale = TweenScale.Begin(this.pinballStageLabelWhenEnabled, 0.3333f, Vector3.zero);
		tweenScale.from = new Vector3(1, 1, 1);
		tweenScale.to = new Vector3(1.06f, 1.06f, 1.06f);
		tweenScale.method = UITweener.Method.EaseInOut;
		tweenScale.style = UITweener.Style.PingPong;
	}

	public void SetGoldText(string text)
	{
		if (this.gameObject.activeSelf == false)
			return;

		if (this.StageType != StageKind.Pinball)
			return;

		// Refreshes label visibility and the cached references first so the gold text object is
		// known.
		UpdatePinballStageLabel();

		if (this.pinballStageLabelWhenEnabledGoldText == null)
			return;

		this.pinballStageLabelWhenEnabledGoldText.GetComponent<TextMesh>().text = text;
	}

	/// <summary>
	/// Updates the stage.
	/// </summary>
	/// <param name='isActive'>
	/// If set to <c>true</c> is active.
	/// </param>
	/// <param name='isPressed'>
	/// If set to <c>true</c> is pressed.
	/// </param>
	public void UpdateStage(bool isActive, bool isPressed)
	{
		// Activation comes first because UpdatePinballStageLabel returns early for an inactive
		// object.
		this.gameObject.SetActive(isActive);
		
		this.UpdateStageSprite(isPressed);
		var numberLabel = this.gameObject.FindChildByName("NumberLabelTextMesh");
		// The number label follows the pressed state, using the same offset rule as
		// UpdateNumberLabel.
		numberLabel.transform.localPosition = this.FindStageNumberLabelOffset(isPressed);

		this.UpdatePinballStageLabel();
	}

	void Start()
	{
		
	}
}
