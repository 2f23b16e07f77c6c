// The game's scenes, built in code on the engine's stand-in as their scene files would build them:
// nodes, exports set and signals connected to the handlers in src/.
using Godot;

public static class Scenes
{
	private const string MainMenuPath = "res://scenes/main_menu.tscn", Level1Path = "res://scenes/level_1.tscn", Level2Path = "res://scenes/level_2.tscn";

	/// <summary>
	/// Each PackedScene registers itself in ResourceLoader.Scenes under its path when these static
	/// fields are initialized, so ChangeSceneToFile can find all four paths, the private ones too;
	/// level 1 leads on to level 2, and level 2 back to the menu.
	/// </summary>
	public static readonly PackedScene MainMenu = new(MainMenuPath, BuildMainMenu);
	private static readonly PackedScene Loading = new("res://scenes/loading_scene.tscn", () => new LoadingScene { Name = "LoadingScene" });
	private static readonly PackedScene Level1 = new(Level1Path, () => BuildLevel(Level2Path));
	private static readonly PackedScene Level2 = new(Level2Path, () => BuildLevel(MainMenuPath));

	// The GlobalScene autoload.
	public static GlobalScene BuildGlobal()
	{
		var global = new GlobalScene { Name = "GlobalScene" };
		var animationPlayer = Add<AnimationPlayer>(global, "AnimationPlayer");
		// The method track at the end of "StartLoading".
		animationPlayer.Connect("animation_finished", Callable.From<string>(name =>
		{
			// Only the end of StartLoading changes the scene; EndLoading or any other animation
			// finishing on this player does nothing here.
			if (name == "StartLoading")
				global.Call("_ChangeScene");
		}));
		var settings = Add<SettingsScene>(global, "SettingsScene");
		// Add sets the exports before Connect runs, so setting the starting Value fires no
		// handler.
		Slider Slider(string name, double volumeDb, string handler)
		{
			var slider = Add<Slider>(settings, name, ("MinValue", -30.0), ("Value", volumeDb));
			Connect(slider, "value_changed", settings, handler);
			return slider;
		}
		// Both check boxes share the one handler _ChecksChanged.
		CheckBox CheckBox(string name)
		{
			var checkBox = Add<CheckBox>(settings, name);
			Connect(checkBox, "toggled", settings, "_ChecksChanged");
			return checkBox;
		}
		// The arguments are evaluated in order, so the children are added as Master, Music, SFX,
		// Fullscreen, VSync, Sample; global is not in the tree yet, so nothing is readied until
		// Host adds it to the root, and then children are readied before their parents, with every
		// export already set.
		Export(settings, ("_masterSlider", Slider("Master", 0, "_SliderMasterChanged")), ("_musicSlider", Slider("Music", -6, "_SliderMusicChanged")),
			("_sfxSlider", Slider("SFX", -3, "_SliderSFXChanged")), ("_fullscreen", CheckBox("Fullscreen")), ("_vsync", CheckBox("VSync")),
			("_audioPlayer", Add<AudioStreamPlayer>(settings, "Sample")));
		Connect(Button(settings, "Close", "Close"), "button_down", settings, "_OnCloseDown");
		// _loadingScene holds the PackedScene itself, not an instance; the tests set it to null to
		// run a change through the fade alone.
		Export(global, ("_animationPlayer", animationPlayer), ("_settingsScene", settings), ("_loadingScene", Loading));
		return global;
	}

	private static Node BuildMainMenu()
	{
		var menu = new MainMenu { Name = "MainMenu" };
		// _startSceneName is the path that Start leads to; the tests point it at an unknown path
		// to check that the menu stays.
		Export(menu, ("_info", Add<Control>(menu, "InfoPanel")), ("_startSceneName", Level1Path),
			("_animPlayer", Add<AnimationPlayer>(menu, "AnimationPlayer")));
		Connect(Button(menu, "Start", "Start"), "button_down", menu, "_OnStartButtonDown");
		Connect(Button(menu, "Settings", "Settings"), "button_down", menu, "_OnSettingsButtonDown");
		// Info reacts to pressed, the other three buttons to button_down.
		Connect(Button(menu, "Info", "Info"), "pressed", menu, "_OnInfoButtonPress");
		Connect(Button(menu, "Quit", "Quit"), "button_down", menu, "_OnQuitButtonDown");
		return menu;
	}

	private static Node BuildLevel(string nextLevel)
	{
		// The level keeps processing while paused; its world does not.
		var level = new PlayingScene { Name = "Level", ProcessMode = Node.ProcessModeEnum.Always };
		// World nodes are marked Pausable outright, because a node left at Inherit takes the
		// Always of the level above it; PauseMenu, LoseMenu and Floor inherit Always and keep
		// processing while the tree is paused.
		var pausable = ("ProcessMode", (object)Node.ProcessModeEnum.Pausable);
		var pauseMenu = Add<CanvasLayer>(level, "PauseMenu");
		foreach (var (name, handler) in new[] { ("Resume", "_OnResumeDown"), ("Settings", "_OnSettingsButtonDown"), ("Menu", "_OnMenuDown"), ("Reload", "_OnReloadDown") })
			Connect(Button(pauseMenu, name, name), "button_down", level, handler);
		var loseMenu = Add<CanvasLayer>(level, "LoseMenu");
		var goal = Add<Area3D>(level, "Goal", pausable, ("Position", new Vector3(0, 0, -10)));
		Connect(goal, "body_entered", level, "_OnCheckBodyEnter");
		var floor = Add<StaticBody3D>(level, "Floor");

		var player = Add<Player>(level, "Player", pausable);
		var camera = Add<Node3D>(player, "Camera", ("Position", new Vector3(0, 1.5f, 0)));
		// A ray hits only what its Collider names, so the check ray starts out on the floor and
		// the box's PlayerChecker on the player; the tests change both with set commands.
		Export(player, ("_cameraNode", camera), ("_rayCast", Add<RayCast3D>(camera, "AimRay")),
			("_pickingNode", Add<Node3D>(camera, "PickingNode", ("Position", new Vector3(0, 0, -2)))),
			("_checkRay", Add<RayCast3D>(player, "CheckRay", ("Collider", floor))),
			("_additionalCollision", Add<CollisionShape3D>(player, "AdditionalCollision")), ("_playingScene", level),
			("_targetShower", Add<Control>(player, "Target")), ("_sfxPlayerSteps", Add<AudioStreamPlayer>(player, "Steps")),
			("_sfxPlayerDrop", Add<AudioStreamPlayer>(player, "Drop")));

		var box = Add<Box>(level, "Box", pausable, ("Mass", 2f), ("Position", new Vector3(0, 0, -3)));
		Add<CollisionShape3D>(box, "CollisionShape3D");
		// Two seconds are 120 frames at 1/60 s each.
		var lostTimer = Add<Timer>(box, "LostTimer", ("WaitTime", 2.0));
		Connect(lostTimer, "timeout", box, "_OnTimeOut");
		var notifier = Add<VisibleOnScreenNotifier3D>(box, "ScreenNotifier");
		Connect(notifier, "screen_entered", box, "_ScreenEntered");
		Connect(notifier, "screen_exited", box, "_ScreenExited");
		Export(box, ("_scene", level), ("_lostTimer", lostTimer), ("_player", player),
			("_playerChecker", Add<RayCast3D>(box, "PlayerChecker", ("Collider", player))));

		var weight = Add<RigidBody3D>(level, "Weight", pausable, ("Mass", 8f), ("Position", new Vector3(3, 0, -3)));
		Add<CollisionShape3D>(weight, "CollisionShape3D");

		var button = Add<ScriptedSwitch>(level, "Switch", pausable, ("Position", new Vector3(-3, 0, -3)));
		// Two separate Material instances, so the one on the mesh can be told apart by reference.
		Export(button, ("_anim", Add<AnimationPlayer>(button, "AnimationPlayer")), ("_buttonMesh", Add<MeshInstance3D>(button, "Mesh")),
			("_materialActive", new Material()), ("_materialPassive", new Material()));

		Export(level, ("_pauseMenu", pauseMenu), ("_loseMenu", loseMenu), ("_useFirstPirsonController", true), ("_nextLevel", nextLevel),
			("_animPlayer", Add<AnimationPlayer>(level, "AnimationPlayer")), ("_loseLabel", Add<RichTextLabel>(loseMenu, "Label")),
			("_loseLabelText", "You fell."), ("_loseLabelTextAlt", "The box was lost."), ("_checkFirstStart", true));
		return level;
	}

	private static CustomButton Button(Node parent, string name, string caption)
	{
		// The hover caption is the caption in brackets, e.g. Start shows as [Start] while hovered.
		var button = Add<CustomButton>(parent, name, ("_buttonText", caption), ("_buttonTextHover", $"[{caption}]"));
		Add<RichTextLabel>(button, "Label");
		Connect(button, "mouse_entered", button, "_OnMouseEntered");
		Connect(button, "mouse_exited", button, "_OnMouseExited");
		return button;
	}

	/// <summary>
	/// The name and exports are set before the node is added, so if the parent is already in the
	/// tree, the node is readied with its exports in place.
	/// </summary>
	private static T Add<T>(Node parent, string name, params (string Member, object Value)[] exports) where T : Node, new()
	{
		var node = new T { Name = name };
		Export(node, exports);
		parent.AddChild(node);
		return node;
	}

	/// <summary>
	/// Set finds fields and properties by name, ignoring case and including private and inherited
	/// ones; a name matching neither throws MissingMemberException.
	/// </summary>
	private static void Export(Node node, params (string Member, object Value)[] exports)
	{
		foreach (var (member, value) in exports)
			node.Set(member, value);
	}

	/// <summary>
	/// The handler is looked up by name only when the signal is emitted, so a misspelled method
	/// fails then with MissingMethodException, not here.
	/// </summary>
	private static void Connect(GodotObject source, string signal, GodotObject target, string method) =>
		source.Connect(signal, new Callable(target, method));
}
