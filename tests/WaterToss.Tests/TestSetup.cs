using System.Linq;
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// A new process's statics: src keeps modules (AchievementController's and WaterTossController's MapController) and
// lazily made singletons (BuffEffectBuffer, RandomStampMaker) in static fields, which outlive Engine.Reset; a test that
// starts its own world starts without them, as a new process would (the order of the tests is not fixed).
static class NewProcess
{
	internal static void ForgetStatics()
	{
		foreach (var t in typeof(Melvezo.Module).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
			foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				if (!f.IsInitOnly && !f.IsLiteral && (f.FieldType == t || typeof(Melvezo.Module).IsAssignableFrom(f.FieldType)))
					f.SetValue(null, null);
	}
}
