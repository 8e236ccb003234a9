// Stand-in for the Unity player: starts the first scene's entry object and runs frames
// from typed commands (see README). Filled in by the start issue.
public static class Program {
	public static int Main(string[] args) {
		System.Console.Error.WriteLine("player: the entry scene is not wired yet");
		return 0;
	}
}
