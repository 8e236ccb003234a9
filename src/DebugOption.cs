/// <summary>
/// Holds three static boolean switches, all starting true and shared class-wide.
/// </summary>
public class DebugOption
{
	public DebugOption()
	{
	}

	public static bool Toggle01 = true;

	public static bool Toggle02 = true;

	public static bool Toggle03 = true;
}
