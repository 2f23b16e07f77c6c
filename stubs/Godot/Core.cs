// Stands in for the Godot engine's C# API: objects, nodes, the scene tree, signals and scenes.
// Plain and small, written from what src/ and example/ call; no native engine runs behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public class ExportAttribute : Attribute { }

public enum Error { Ok, CantOpen }

public class GodotObject
{
	private readonly Dictionary<string, List<Callable>> _signals = new();

	/// <summary>
	/// Connecting the same callable twice adds it twice here, so it runs twice per emit; Godot
	/// refuses the second connection and reports an error.
	/// </summary>
	public void Connect(string signal, Callable callable)
	{
		if (!_signals.TryGetValue(signal, out var callables))
			_signals[signal] = callables = new();
		callables.Add(callable);
	}

	public void EmitSignal(string signal, params object[] args)
	{
		foreach (var callable in _signals.GetValueOrDefault(signal, new()).ToList())
			callable.Call(args);
	}

	// Members are reached by name, private ones and those of base classes included, as scene files
	// reach exports and signals reach their handlers.
	public void Set(string member, object value)
	{
		switch (Member(member))
		{
			case PropertyInfo property: property.SetValue(this, ConvertTo(value, property.PropertyType)); break;
			case FieldInfo field: field.SetValue(this, ConvertTo(value, field.FieldType)); break;
			default: throw new MissingMemberException(GetType().Name, member);
		}
	}

	public object Get(string member) => Member(member) switch
	{
		PropertyInfo property => property.GetValue(this),
		FieldInfo field => field.GetValue(this),
		_ => throw new MissingMemberException(GetType().Name, member),
	};

	public object Call(string method, params object[] args)
	{
		var info = Members(method).OfType<MethodInfo>().FirstOrDefault(m => m.GetParameters().Length >= args.Length)
			?? throw new MissingMethodException(GetType().Name, method);
		var parameters = info.GetParameters();
		return info.Invoke(this, parameters.Select((p, i) => i < args.Length ? ConvertTo(args[i], p.ParameterType) : p.DefaultValue).ToArray());
	}

	private MemberInfo Member(string name) => Members(name).FirstOrDefault(m => m is PropertyInfo or FieldInfo);

	private IEnumerable<MemberInfo> Members(string name)
	{
		for (var type = GetType(); type != null; type = type.BaseType)
			foreach (var member in type.GetMember(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase))
				yield return member;
	}

	private static object ConvertTo(object value, Type type) =>
		value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type);
}

public readonly struct Callable
{
	private readonly GodotObject _target;
	private readonly string _method;
	private readonly Delegate _action;

	public Callable(GodotObject target, string method) => (_target, _method) = (target, method);

	private Callable(Delegate action) => _action = action;

	public static Callable From<T>(Action<T> action) => new(action);

	public object Call(params object[] args) => _action != null ? _action.DynamicInvoke(args) : _target.Call(_method, args);
}

public class Node : GodotObject
{
	public enum ProcessModeEnum { Inherit, Pausable, Always }

	private readonly List<Node> _children = new();
	private Node _parent;
	private SceneTree _tree;
	private bool _ready;

	public string Name { get; set; } = "";
	public string SceneFilePath { get; set; } = "";
	public ProcessModeEnum ProcessMode { get; set; }

	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _PhysicsProcess(double delta) { }
	public virtual void _Input(InputEvent inputEvent) { }

	// The engine's own work on a node each frame (timers, animations, rigid bodies).
	internal virtual void Step(double delta) { }

	public SceneTree GetTree() => _tree;
	public Node GetParent() => _parent;
	public int GetChildCount() => _children.Count;
	public Node GetChild(int index) => _children[index];

	public void AddChild(Node node)
	{
		node._parent = this;
		_children.Add(node);
		if (_tree != null)
			node.Enter(_tree);
	}

	public void RemoveChild(Node node)
	{
		_children.Remove(node);
		node._parent = null;
		node.Enter(null);
	}

	// Entering the tree readies a node once, its children before it.
	internal void Enter(SceneTree tree)
	{
		_tree = tree;
		foreach (var child in _children.ToList())
			child.Enter(tree);
		if (tree != null && !_ready)
		{
			_ready = true;
			_Ready();
		}
	}

	public void Reparent(Node newParent)
	{
		var global = (this as Node3D)?.GlobalTransform;
		_parent.RemoveChild(this);
		newParent.AddChild(this);
		if (global is { } transform)
			((Node3D)this).GlobalTransform = transform;
	}

	/// <summary>
	/// The node is only removed from its parent at the end of the frame and is not freed here;
	/// Godot also frees it.
	/// </summary>
	public void QueueFree() => _tree.Deferred.Add(() => _parent?.RemoveChild(this));

	// A path is child names joined by '/', or starts at the root as "/root/...".
	public T GetNodeOrNull<T>(string path) where T : class
	{
		var names = path.Split('/', StringSplitOptions.RemoveEmptyEntries).AsEnumerable();
		var node = this;
		if (path.StartsWith('/'))
			(node, names) = (_tree?.Root, names.Skip(1));
		foreach (var name in names)
			node = node?._children.Find(child => child.Name == name);
		return node as T;
	}

	internal IEnumerable<Node> Subtree() => _children.SelectMany(child => child.Subtree()).Prepend(this);

	internal bool CanProcess() => !_tree.Paused || Mode() == ProcessModeEnum.Always;

	private ProcessModeEnum Mode() => ProcessMode != ProcessModeEnum.Inherit || _parent == null ? ProcessMode : _parent.Mode();
}

public class SceneTree : GodotObject
{
	public const double FrameTime = 1.0 / 60;

	internal readonly List<Action> Deferred = new();

	public SceneTree() => Root.Enter(this);

	public Node Root { get; } = new() { Name = "root" };
	public Node CurrentScene { get; set; }
	public bool Paused { get; set; }
	public bool QuitRequested { get; private set; }

	public void Quit() => QuitRequested = true;

	// An unknown path returns CantOpen, and the current scene stays.
	public Error ChangeSceneToFile(string path) =>
		ResourceLoader.Scenes.TryGetValue(path, out var scene) ? ChangeSceneToPacked(scene) : Error.CantOpen;

	/// <summary>
	/// The old scene is removed but not freed here, unlike Godot, which frees it.
	/// </summary>
	public Error ChangeSceneToPacked(PackedScene scene)
	{
		Deferred.Add(() =>
		{
			if (CurrentScene != null)
				Root.RemoveChild(CurrentScene);
			Root.AddChild(CurrentScene = scene.Instantiate());
		});
		return Error.Ok;
	}

	public Error ReloadCurrentScene() => ChangeSceneToFile(CurrentScene.SceneFilePath);

	// One frame: physics, then process and the engine's own steps, then what was deferred.
	public void Frame()
	{
		foreach (var node in Processing())
			node._PhysicsProcess(FrameTime);
		foreach (var node in Processing())
		{
			node._Process(FrameTime);
			node.Step(FrameTime);
		}
		while (Deferred.Count > 0)
		{
			var action = Deferred[0];
			Deferred.RemoveAt(0);
			action();
		}
		Input.EndFrame();
	}

	public void PushInput(InputEvent inputEvent)
	{
		foreach (var node in Processing())
			node._Input(inputEvent);
	}

	private IEnumerable<Node> Processing() => Root.Subtree().ToList().Where(node => node.GetTree() == this && node.CanProcess());
}

public class Resource : GodotObject { }

public class Material : Resource { }

public class PackedScene : Resource
{
	private readonly string _path;
	private readonly Func<Node> _build;

	// Built in code by the host, as the scene file would be, and registered under its res:// path.
	public PackedScene(string path, Func<Node> build)
	{
		(_path, _build) = (path, build);
		ResourceLoader.Scenes[path] = this;
	}

	public Node Instantiate()
	{
		var node = _build();
		node.SceneFilePath = _path;
		return node;
	}

	public T Instantiate<T>() where T : class => Instantiate() as T;
}

public static class ResourceLoader
{
	public enum ThreadLoadStatus { InvalidResource, Failed, Loaded }

	internal static readonly Dictionary<string, PackedScene> Scenes = new();
	private static readonly HashSet<string> Requested = new();

	public static void LoadThreadedRequest(string path) => Requested.Add(path);

	/// <summary>
	/// A requested, registered path counts as Loaded at once here; Godot can report a load as still
	/// in progress, a status this enum lacks.
	/// </summary>
	public static ThreadLoadStatus LoadThreadedGetStatus(string path) =>
		Requested.Contains(path) && Scenes.ContainsKey(path) ? ThreadLoadStatus.Loaded : ThreadLoadStatus.InvalidResource;

	public static Resource LoadThreadedGet(string path) => Scenes[path];
}
