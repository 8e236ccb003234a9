/// <summary>
/// Empty class holding only a public parameterless constructor, no settings.
/// </summary>
public class UITouchOption
{
	public UITouchOption()
	{
	}
}
