// The start: the host does the engine's part. It adds the GlobalScene autoload, opens the main menu
// and runs the game from the commands typed on standard input (see README.md).
using System;
using System.IO;
using System.Linq;
using Godot;

var tree = Host.Start();
string line;
// The loop body is empty: Run does the work, and reading stops at end of input, where ReadLine
// gives null, or once a command has made the game quit.
while ((line = Console.ReadLine()) != null && Host.Run(tree, line, Console.Out)) { }

public static class Host
{
	public static SceneTree Start()
	{
		var tree = new SceneTree();
		// The autoload is added first, so it enters the tree and is readied before the menu;
		// CurrentScene is assigned before AddChild runs, so the menu already is the current scene
		// when its _Ready runs.
		tree.Root.AddChild(Scenes.BuildGlobal());
		tree.Root.AddChild(tree.CurrentScene = Scenes.MainMenu.Instantiate());
		return tree;
	}

	// Runs one command, printing scene changes and what get and call return; false once the game quit.
	public static bool Run(SceneTree tree, string line, TextWriter output)
	{
		// Repeated spaces are dropped, so a blank line gives no words and falls into case null.
		var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var scene = tree.CurrentScene;
		try
		{
			// A command missing an argument throws IndexOutOfRangeException, which the catch below
			// prints as an error line.
			switch (words.FirstOrDefault())
			{
				case "press": Input.ActionPress(words[1]); break;
				case "release": Input.ActionRelease(words[1]); break;
				case "mouse": tree.PushInput(new InputEventMouseMotion { Relative = new(float.Parse(words[1]), float.Parse(words[2])) }); break;
				case "frames":
					// The count is parsed again on each pass, and the loop stops early once the
					// game quits.
					for (var frame = 0; frame < int.Parse(words[1]) && !tree.QuitRequested; frame++)
						tree.Frame();
					break;
				case "emit": Node(tree, words[1]).EmitSignal(words[2], words[3..].Select(word => Value(tree, word)).ToArray()); break;
				// The rest of the line is joined with single spaces, so a text value may hold
				// spaces; with nothing after the member the value is the empty string.
				case "set": Node(tree, words[1]).Set(words[2], Value(tree, string.Join(' ', words[3..]))); break;
				case "get": output.WriteLine(Node(tree, words[1]).Get(words[2]) ?? "null"); break;
				case "call": output.WriteLine(Node(tree, words[1]).Call(words[2], words[3..].Select(word => Value(tree, word)).ToArray()) ?? "null"); break;
				case null: break;
				default: output.WriteLine($"unknown command: {line}"); break;
			}
		}
		catch (Exception exception)
		{
			// Exceptions thrown by methods reached through reflection arrive wrapped in
			// TargetInvocationException, so the inner message is the one printed.
			output.WriteLine($"error: {(exception.InnerException ?? exception).Message}");
		}
		if (tree.CurrentScene != scene)
			output.WriteLine($"scene: {tree.CurrentScene.SceneFilePath}");
		return !tree.QuitRequested;
	}

	private static Node Node(SceneTree tree, string path) =>
		tree.Root.GetNodeOrNull<Node>(path) ?? throw new ArgumentException($"no node at {path}");

	/// <summary>
	/// Checked in this order: "null", a bool, a number (so "2" becomes a double, not text), an
	/// absolute node path, three comma-separated floats such as 0,-20,0 as a Vector3, and otherwise
	/// the text itself.
	/// </summary>
	private static object Value(SceneTree tree, string text) =>
		text == "null" ? null
		: bool.TryParse(text, out var flag) ? flag
		: double.TryParse(text, out var number) ? number
		: text.StartsWith("/root/") ? Node(tree, text)
		: text.Split(',') is [var x, var y, var z] ? new Vector3(float.Parse(x), float.Parse(y), float.Parse(z))
		: text;
}
