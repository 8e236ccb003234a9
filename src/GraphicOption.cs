/*
 * Holds three shared static FloatVariable settings, each with its middle number between its outer
 * two.
 */
using Melvezo;

public class GraphicOption
{
	public GraphicOption()
	{
	}

	public static FloatVariable Background_GryoScale = new FloatVariable(-0.2f, 0.025f, 0.2f);

	public static FloatVariable Glass_GryoScale = new FloatVariable(-0.2f, 0.025f, 0.2f);

	public static FloatVariable Gryo_YScale = new FloatVariable(0.5f, 0.8f, 10f);
}
