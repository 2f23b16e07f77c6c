/*
 * Drives the game through Host.Run with the same commands the console takes, then checks nodes,
 * the current scene and the static engine state directly. xUnit creates a new instance for each
 * test, so each test gets a fresh tree from the field initializer, but Input, AudioServer,
 * DisplayServer and ResourceLoader are static and keep their state between tests. The helpers turn
 * common steps into command lines: a tap holds an action for exactly one frame, aiming sets what
 * the camera's ray hits, and starting a level presses Start and runs one frame.
 */
using System;
using System.IO;
using Godot;
using Xunit;

// Runs the game as the host joins it: its scenes, typed commands, frames and signals.
public class GameTests
{
	private const string Menu = "/root/MainMenu", Level = "/root/Level", Settings = "/root/GlobalScene/SettingsScene";
	private readonly SceneTree _tree = Host.Start();

	/// <summary>
	/// Run's result is ignored, so lines after a quit still run; the return value is everything
	/// printed.
	/// </summary>
	private string Play(params string[] lines)
	{
		var output = new StringWriter();
		foreach (var line in lines)
			Host.Run(_tree, line, output);
		return output.ToString();
	}

	/// <summary>
	/// Pressed for a single frame, so IsActionJustPressed holds during that frame only, because
	/// Frame clears the just-pressed set at its end.
	/// </summary>
	private void Tap(string action) => Play($"press {action}", "frames 1", $"release {action}");

	private T Node<T>(string path) where T : class => _tree.Root.GetNodeOrNull<T>(path);

	private bool Visible(string path) => Node<CanvasItem>(path).Visible;

	private string Animation(string path) => Node<AnimationPlayer>(path + "/AnimationPlayer").CurrentAnimation;

	private void StartLevel() => Play($"emit {Menu}/Start button_down", "frames 1");

	/// <summary>
	/// The target is a node path or "null", which Run's value parsing turns into a node or null;
	/// one frame then runs with the new hit.
	/// </summary>
	private void Aim(string target) => Play($"set {Level}/Player/Camera/AimRay Collider {target}", "frames 1");

	[Fact]
	public void StartAddsGlobalSceneAndOpensMenu()
	{
		Assert.False(Visible(Settings));
		// Expects buses 1 and 2 at -6 and -3, the starting values of the Music and SFX sliders.
		Assert.Equal((-6, -3), (AudioServer.GetBusVolumeDb(1), AudioServer.GetBusVolumeDb(2)));
		Assert.IsType<MainMenu>(_tree.CurrentScene);
		Assert.Equal("first_time_anim", Animation(Menu));
		Assert.False(Visible($"{Menu}/InfoPanel"));

		// With Master's minimum raised to its value 0 and Music's to its value -6, rerunning
		// _Ready is expected to mute buses 0 and 1, while SFX at -3 is above its -30 minimum and
		// bus 2 stays on.
		Play($"set {Settings}/Master MinValue 0", $"set {Settings}/Music MinValue -6", $"call {Settings} _Ready");
		Assert.Equal((true, true, false), (AudioServer.IsBusMute(0), AudioServer.IsBusMute(1), AudioServer.IsBusMute(2)));
		Play("call /root/GlobalScene _MuteAudio false");
		Assert.False(AudioServer.IsBusMute(0));
	}

	[Fact]
	public void SceneIsStartedFirstTimeOncePerName()
	{
		var global = Node<GlobalScene>("/root/GlobalScene");
		Assert.Equal((false, true, false), (global.IsSceneStartedFirstTime("menu"), global.IsSceneStartedFirstTime("x"), global.IsSceneStartedFirstTime("x")));
	}

	[Fact]
	public void MainMenuButtons()
	{
		Play($"emit {Menu}/Info pressed");
		Assert.True(Visible($"{Menu}/InfoPanel"));
		Play($"emit {Menu}/Info pressed", $"emit {Menu}/Settings button_down");
		Assert.Equal((false, true), (Visible($"{Menu}/InfoPanel"), Visible(Settings)));
		Assert.Contains("scene: res://scenes/level_1.tscn", Play($"emit {Menu}/Start button_down", "frames 1"));
		// Uses a separate fresh tree, since Run returns false once the quit has been asked for.
		Assert.False(Host.Run(Host.Start(), $"emit {Menu}/Quit button_down", TextWriter.Null));
	}

	[Fact]
	public void SceneChangeWithLoadingScene()
	{
		Play($"set {Menu} _startSceneName res://nowhere.tscn", $"emit {Menu}/Start button_down", "frames 10");
		Assert.Null(Node<LoadingScene>($"{Menu}/LoadingScene"));
		Assert.IsType<MainMenu>(_tree.CurrentScene);
		Play($"set {Menu} _startSceneName res://scenes/level_1.tscn", $"emit {Menu}/Start button_down", "frames 1");
		Assert.IsType<PlayingScene>(_tree.CurrentScene);
	}

	[Fact]
	public void SceneChangeByFade()
	{
		var global = Node<GlobalScene>("/root/GlobalScene");
		// Without the loading scene, the change waits for StartLoading: 59 frames leave it
		// running, and the 60th completes its one second (60 × 1/60) and brings in the level.
		Play("set /root/GlobalScene _loadingScene null", $"emit {Menu}/Start button_down", "frames 59");
		Assert.Equal(("StartLoading", true), (Animation("/root/GlobalScene"), global.LoadingScreenShowing));
		Assert.IsType<MainMenu>(_tree.CurrentScene);
		Play("frames 1");
		Assert.IsType<PlayingScene>(_tree.CurrentScene);
		Assert.Equal(("EndLoading", false), (Animation("/root/GlobalScene"), global.LoadingScreenShowing));

		var error = new StringWriter();
		// GD.PrintErr writes to Console.Error, so redirecting it captures the message; it stays
		// redirected for the rest of the run.
		Console.SetError(error);
		Play("call /root/GlobalScene ChangeScene res://nowhere.tscn", "frames 60");
		Assert.Contains("Scene error", error.ToString());
		Assert.Equal(("EndLoading", false), (Animation("/root/GlobalScene"), global.LoadingScreenShowing));
		Assert.IsType<PlayingScene>(_tree.CurrentScene);
	}

	[Fact]
	public void SettingsSetBusesAndWindow()
	{
		Play($"emit {Menu}/Settings button_down", $"set {Settings}/Master Value -10", $"set {Settings}/Music Value -30",
			$"set {Settings}/SFX Value -5", $"set {Settings}/Fullscreen ButtonPressed true", $"set {Settings}/VSync ButtonPressed true");
		// Master at -10 keeps bus 0 on, while Music at -30, its minimum, mutes bus 1; a setting
		// change is also expected to play the Sample player.
		Assert.Equal((false, true), (AudioServer.IsBusMute(0), AudioServer.IsBusMute(1)));
		Assert.True(Node<AudioStreamPlayer>($"{Settings}/Sample").Playing);
		// The saved settings print through the Dictionary's ToString, with keys in the order they
		// were added.
		Assert.Equal("{ \"Master\": -10, \"Music\": -30, \"SFX\": -5, \"VSync\": True, \"FS\": True }",
			Play($"call {Settings} SaveStructure").Trim());
		Play($"set {Settings}/Music Value -29", $"emit {Settings}/Close button_down");
		Assert.Equal((false, false), (AudioServer.IsBusMute(1), Visible(Settings)));
	}

	[Fact]
	public void LevelStartsUnpausedWithItsMessage()
	{
		Play($"emit {Menu}/Settings button_down");
		Input.MouseMode = Input.MouseModeEnum.Visible;
		StartLevel();
		Assert.Equal((false, Input.MouseModeEnum.Captured), (_tree.Paused, Input.MouseMode));
		Assert.Equal((false, false), (Visible($"{Level}/LoseMenu"), Visible(Settings)));
		Assert.Equal("StartMessage_FT", Animation(Level));
		Play($"emit {Level}/PauseMenu/Reload button_down", "frames 1");
		Assert.Equal("StartMessage", Animation(Level));
	}

	[Fact]
	public void PauseMenu()
	{
		StartLevel();
		Tap("Pause");
		// The Player is Pausable, so ten frames of ui_up while paused leave it at the origin.
		Play("press ui_up", "frames 10", "release ui_up");
		Assert.Equal((true, true, Input.MouseModeEnum.Visible), (Visible($"{Level}/PauseMenu"), _tree.Paused, Input.MouseMode));
		Assert.Equal(Vector3.Zero, Node<Player>($"{Level}/Player").Position);
		Tap("Pause");
		Assert.Equal((false, false, Input.MouseModeEnum.Captured), (Visible($"{Level}/PauseMenu"), _tree.Paused, Input.MouseMode));
		Tap("Pause");
		Play($"emit {Level}/PauseMenu/Settings button_down");
		Assert.True(Visible(Settings));
		Play($"emit {Level}/PauseMenu/Resume button_down");
		Assert.Equal((false, false), (Visible($"{Level}/PauseMenu"), _tree.Paused));
		Tap("Pause");
		var level = _tree.CurrentScene;
		Tap("ui_restart");
		// Restarting from the pause menu gives a new level instance and an unpaused tree.
		Assert.Equal((false, false), (level == _tree.CurrentScene, _tree.Paused));
		Play($"emit {Level}/PauseMenu/Menu button_down", "frames 1");
		// Back at the menu the cursor is visible, and the menu plays anim rather than the
		// first_time_anim of the first start.
		Assert.Equal((Input.MouseModeEnum.Visible, "anim"), (Input.MouseMode, Animation(Menu)));
	}

	[Fact]
	public void LoseByFallingOrLosingTheBox()
	{
		StartLevel();
		Play($"set {Level}/Player Position 0,-20,0", "frames 1");
		Assert.Equal((true, "You fell."), (Visible($"{Level}/LoseMenu"), Node<RichTextLabel>($"{Level}/LoseMenu/Label").Text));
		Tap("Pause");
		// With the lose menu up, Pause still pauses the tree but does not show the pause menu.
		Assert.Equal((false, true), (Visible($"{Level}/PauseMenu"), _tree.Paused));

		Tap("ui_restart");
		Play($"set {Level}/Box Position 0,-11,0", "frames 1");
		Assert.True(Visible($"{Level}/LoseMenu"));

		Tap("ui_restart");
		// Leaving the screen starts the two-second LostTimer: 119 frames are one short of the 120
		// it needs, and the next frame shows the lose text.
		Play($"emit {Level}/Box/ScreenNotifier screen_exited", "frames 119");
		Assert.False(Visible($"{Level}/LoseMenu"));
		Play("frames 1");
		Assert.Equal("The box was lost.", Node<RichTextLabel>($"{Level}/LoseMenu/Label").Text);
	}

	[Fact]
	public void BoxCountdownStartsAndStops()
	{
		StartLevel();
		var timer = Node<Timer>($"{Level}/Box/LostTimer");
		// The box is on screen, but its checker hits the Weight, not the player, so the countdown
		// runs; hitting the player again, or coming back on screen, stops it, and with _canLost
		// false nothing starts it.
		Play($"emit {Level}/Box/ScreenNotifier screen_entered", $"set {Level}/Box/PlayerChecker Collider {Level}/Weight", "frames 1");
		Assert.False(timer.IsStopped());
		Play($"set {Level}/Box/PlayerChecker Collider {Level}/Player", "frames 1");
		Assert.True(timer.IsStopped());
		Play($"emit {Level}/Box/ScreenNotifier screen_exited");
		Assert.False(timer.IsStopped());
		Play($"emit {Level}/Box/ScreenNotifier screen_entered");
		Assert.True(timer.IsStopped());
		Play($"set {Level}/Box _canLost false", $"emit {Level}/Box/ScreenNotifier screen_exited",
			$"emit {Level}/Box/ScreenNotifier screen_entered", $"set {Level}/Box/PlayerChecker Collider {Level}/Weight", "frames 1");
		Assert.True(timer.IsStopped());
	}

	[Fact]
	public void WinByCarryingTheBoxIntoTheGoal()
	{
		StartLevel();
		Play($"emit {Level}/Goal body_entered {Level}/Weight");
		Assert.Equal("StartMessage_FT", Animation(Level));
		// Only the player counts as entering; without the box that gives Notification, and with
		// the box carried it leads to level 2.
		Play("frames 60", $"emit {Level}/Goal body_entered {Level}/Player");
		Assert.Equal("Notification", Animation(Level));
		Aim($"{Level}/Box");
		Tap("ui_use");
		Assert.Contains("scene: res://scenes/level_2.tscn", Play($"emit {Level}/Goal body_entered {Level}/Player", "frames 1"));
	}

	[Fact]
	public void PlayerMovesLooksAndSteps()
	{
		StartLevel();
		var player = Node<Player>($"{Level}/Player");
		Play("press ui_up", "frames 60");
		// About 7 units in the first second of walking, then 30 more in one second of running.
		Assert.Equal(-7, player.Position.Z, 3);
		Assert.True(Node<AudioStreamPlayer>($"{Level}/Player/Steps").Playing);
		Play("press ui_run", "frames 60");
		Assert.Equal(-37, player.Position.Z, 3);
		Play("release ui_run", "release ui_up", "frames 10");
		Assert.False(Node<AudioStreamPlayer>($"{Level}/Player/Steps").Playing);
		Tap("ui_accept");
		Play("frames 9");
		// Nine frames after the jump frame the player is above 1; 60 frames later it has landed on
		// the floor plane at 0.
		Assert.True(player.Position.Y > 1);
		Play("frames 60", "mouse 100 1000", "frames 1");
		Assert.Equal(0, player.Position.Y);
		Assert.Equal(-35, player.RotationDegrees.Y, 3);
		Assert.Equal(-36.5, Node<Node3D>($"{Level}/Player/Camera").RotationDegrees.X, 3);
	}

	[Fact]
	public void CarryDropAndThrow()
	{
		StartLevel();
		var player = Node<Player>($"{Level}/Player");
		var box = Node<Box>($"{Level}/Box");
		Aim($"{Level}/Box");
		Assert.True(Visible($"{Level}/Player/Target"));
		Tap("ui_use");
		// Picking reparents the box under PickingNode, frozen and with its collision shape
		// disabled.
		Assert.Same(box, Node<Box>($"{Level}/Player/Camera/PickingNode/Box"));
		Assert.Equal((true, true), (box.Freeze, box.GetNodeOrNull<CollisionShape3D>("CollisionShape3D").Disabled));
		Tap("ui_use");
		Assert.Same(_tree.CurrentScene, box.GetParent());
		// The dropped box stays where PickingNode held it: player at the origin and PickingNode 2
		// units along -Z, so z is -2.
		Assert.Equal((-2, false), (box.GlobalPosition.Z, box.Freeze));
		Tap("ui_use");
		Tap("ui_accept");
		Assert.False(player.PickedBox);
		Tap("ui_use");
		// With nothing under the check ray, the carried box drops and the Drop sound plays.
		Play($"set {Level}/Player/CheckRay Collider null", "frames 1");
		Assert.Equal((false, true), (player.PickedBox, Node<AudioStreamPlayer>($"{Level}/Player/Drop").Playing));
		Play($"set {Level}/Player/CheckRay Collider {Level}/Floor");
		Tap("ui_use");
		Tap("ui_lmb");
		Assert.Equal(-250, box.LinearVelocity.Z, 3);
		Aim("null");
		Assert.False(Visible($"{Level}/Player/Target"));
	}

	[Fact]
	public void MassLimitsWhatTheCarrierMayDo()
	{
		StartLevel();
		var player = Node<Player>($"{Level}/Player");
		Play($"set {Level}/Weight Mass 6.5");
		Aim($"{Level}/Weight");
		Tap("ui_use");
		// At mass 6.5 the carrier can neither jump nor run but can still shoot and look; at 8 it
		// loses those two as well, though ui_left still turns the player.
		Assert.Equal((false, false, true, true), (player.CanJump, player.CanRun, player.CanShoot, player.CanLook));
		Tap("ui_use");
		Play($"set {Level}/Weight Mass 8");
		Tap("ui_use");
		Assert.Equal((false, false), (player.CanShoot, player.CanLook));
		Play("press ui_up", "press ui_left", "frames 10", "release ui_up", "release ui_left");
		Assert.True(player.RotationDegrees.Y > 10);
	}

	[Fact]
	public void SwitchToggles()
	{
		StartLevel();
		var button = Node<ScriptedSwitch>($"{Level}/Switch");
		var mesh = Node<MeshInstance3D>($"{Level}/Switch/Mesh");
		Assert.Same(button.Get("_materialPassive"), mesh.MaterialOverride);
		Aim($"{Level}/Switch");
		Tap("ui_use");
		// While aimed at, one use plays active and puts the active material on; a second use stops
		// the animation and restores the passive one; with _oneShot set, two uses leave it active.
		Assert.Equal((true, "active"), (Visible($"{Level}/Player/Target"), Animation($"{Level}/Switch")));
		Assert.Same(button.Get("_materialActive"), mesh.MaterialOverride);
		Tap("ui_use");
		Assert.False(Node<AnimationPlayer>($"{Level}/Switch/AnimationPlayer").IsPlaying());
		Assert.Same(button.Get("_materialPassive"), mesh.MaterialOverride);

		Play($"set {Level}/Switch _oneShot true");
		Tap("ui_use");
		Tap("ui_use");
		Assert.Same(button.Get("_materialActive"), mesh.MaterialOverride);
	}

	[Fact]
	public void CustomButtonCaptions()
	{
		Play($"emit {Menu}/Start mouse_entered");
		Assert.Equal("[Start]", Node<RichTextLabel>($"{Menu}/Start/Label").Text);
		// The set with no value gives an empty hover text, and hovering then shows the plain
		// caption.
		Play($"emit {Menu}/Start mouse_exited", $"set {Menu}/Start _buttonTextHover", $"emit {Menu}/Start mouse_entered");
		Assert.Equal("Start", Node<RichTextLabel>($"{Menu}/Start/Label").Text);
	}
}
