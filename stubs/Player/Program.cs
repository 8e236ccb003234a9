// Stand-in for the Unity player: does the first scene's part and no more. It makes the first scene (a blank scene),
// creates the framework's entry object (InitialExecution with WaterTossBootstrap), then runs frames and reads typed
// commands from standard input, the stand-in for the touch screen, keys, tilt and display:
//   frames N | seconds S            run frames (60 a second of game time)
//   click PATH | press PATH | release PATH | drag PATH DX DY | scroll PATH DELTA
//   key NAME                        KeyCode name: down this frame, up the next
//   tilt X Y Z                      accelerometer
//   show [PATH]                     the active objects under PATH (all roots without), with each label's text (if any),
//                                   sprite name and toggle/slider/progress value, a sound group's muted and playing state
//   quit                            (end of input quits too)
// A PATH is resolved like a [SceneObject] path: the first name anywhere, then each name as the nearest descendant. The
// object that exists, shown or hidden, comes before any blank one; blank objects (the placeholder rule of the blank scene)
// are made only below a shown object. Typed input to an object that is not shown is refused: a user can't touch it.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using DarkTonic.MasterAudio;
using Melvezo;
using Object = UnityEngine.Object;

public static class Program
{
	const string FirstScene = "Main";

	public static int Main(string[] args)
	{
		Engine.StartScene(FirstScene);
		InitialExecution.Run(new WaterTossBootstrap());
		Engine.Frame();

		string line;
		while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
		{
			var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0 || words[0].StartsWith("#"))
				continue;
			try
			{
				if (!Run(words))
					break;
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message);
			}
		}
		if (!Engine.QuitRequested)
			Engine.Quit();
		return 0;
	}

	public static bool Run(params string[] w)
	{
		switch (w[0])
		{
			case "frames": Engine.Frames(int.Parse(w[1], CultureInfo.InvariantCulture)); break;
			case "seconds": Engine.Frames((int)Math.Round(float.Parse(w[1], CultureInfo.InvariantCulture) * 60)); break;
			case "click": Click(w[1]); break;
			case "press": UICamera.Press(Touched(w[1]), true); Engine.Frame(); break;
			case "release": UICamera.Press(Touched(w[1]), false); Engine.Frame(); break;
			case "drag":
				UICamera.Drag(Touched(w[1]), new Vector2(Number(w[2]), Number(w[3])));
				Engine.Frame();
				break;
			case "scroll": UICamera.Scroll(Touched(w[1]), Number(w[2])); Engine.Frame(); break;
			case "key":
				var key = (KeyCode)Enum.Parse(typeof(KeyCode), w[1], true);
				Engine.SetKey(key, true);
				Engine.Frame();
				Engine.SetKey(key, false);
				Engine.Frame();
				break;
			case "tilt": Engine.SetAcceleration(new Vector3(Number(w[1]), Number(w[2]), Number(w[3]))); Engine.Frame(); break;
			case "show": Show(w.Length > 1 ? w[1] : null); break;
			case "quit": return false;
			default: Console.WriteLine("unknown command: " + w[0]); break;
		}
		return true;
	}

	public static GameObject Click(string path)
	{
		var target = Touched(path);
		UICamera.Press(target, true);
		UICamera.Press(target, false);
		UICamera.Click(target);
		Engine.Frame();
		return target;
	}

	static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

	public static GameObject Find(string path) { return Find(path, true); }

	// The object at path; without it, with make, the rest of the path made blank below the deepest object found on it
	// where that is shown, else that hidden object. A path whose first name is nowhere is nothing on the screen.
	static GameObject Find(string path, bool make)
	{
		var names = path.Split('/');
		Transform found = null;
		int depth = 0;
		foreach (var first in Object.FindObjectsOfType<Transform>(true).Where(t => t.name == names[0]).OrderBy(t => !t.gameObject.activeInHierarchy))
		{
			var tr = first;
			int i = 1;
			for (Transform next; i < names.Length && (next = Injector.FindDescendant(tr, names[i])) != null; i++)
				tr = next;
			if (i > depth) { found = tr; depth = i; }
		}
		if (depth == names.Length)
			return found.gameObject;
		if (!make || found == null)
			return null;
		if (!found.gameObject.activeInHierarchy)
			return found.gameObject;
		var made = found.Find(string.Join("/", names.Skip(depth)));
		return made != null ? made.gameObject : null;
	}

	// The object the finger lands on; a placeholder gets the UIAssistant that the scene would carry on it.
	static GameObject Touched(string path)
	{
		var go = Find(path);
		if (go == null)
			throw new ArgumentException("no object at " + path);
		if (!go.activeInHierarchy)
			throw new InvalidOperationException("not shown: " + path);
		if (go.IsPlaceholder && !go.GetComponents<Component>().Any(c => c is UIAssistant))
			go.AddComponent<UIAssistant>();
		return go;
	}

	static void Show(string path)
	{
		var sb = new StringBuilder();
		if (path == null)
		{
			foreach (var root in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t.gameObject.activeSelf))
				Show(root, 0, sb);
		}
		else
		{
			var go = Find(path, false);
			if (go != null && go.activeInHierarchy)
				Show(go.transform, 0, sb);
		}
		Console.Write(sb.ToString());
	}

	static void Show(Transform t, int depth, StringBuilder sb)
	{
		sb.Append(' ', depth * 2).Append(t.name);
		// GetComponents, not GetComponent: on a placeholder GetComponent<T> would add the component.
		foreach (var c in t.GetComponents<Component>())
		{
			if (c is UILabel label && !string.IsNullOrEmpty(label.text)) sb.Append("  text=\"").Append(label.text).Append('"');
			else if (c is UISprite sprite && !string.IsNullOrEmpty(sprite.spriteName)) sb.Append("  sprite=").Append(sprite.spriteName);
			else if (c is UIToggle toggle) sb.Append("  toggle=").Append(toggle.value);
			else if (c is MasterAudioGroup group) sb.Append("  muted=").Append(group.isMuted).Append("  playing=").Append(group.Variation.IsPlaying);
			else if (c is UIProgressBar progress) sb.Append("  value=").Append(progress.value.ToString("0.###", CultureInfo.InvariantCulture));
		}
		sb.AppendLine();
		foreach (Transform child in t)
			if (child.gameObject.activeSelf)
				Show(child, depth + 1, sb);
	}
}
