namespace Melvezo
{
	/// <summary>The framework's HTTP service module. The game only registers it: its requests go
	/// through BestHTTP with ChoreSignalHTTP.</summary>
	public class HttpModule : Module
	{
	}
}
