/*
 * Runs a level's pause, lose, restart and exit flow. On ready it hides the loading screen and
 * menus, unpauses, and plays a start animation. Each frame it toggles pause on the "Pause" action,
 * except after a loss, and reloads on "ui_restart". Lose, pause and resume each set the tree's
 * Paused flag and the mouse mode together. Leaving for the menu or the next level goes through
 * GlobalScene.
 */
using Godot;

public partial class PlayingScene : Node {
	private GlobalScene _globalScene;
	[Export] private CanvasLayer _pauseMenu, _loseMenu;
	[Export] private bool _useFirstPirsonController;
	[Export] private string _nextLevel;
	[Export] private AnimationPlayer _animPlayer;
	[Export] private RichTextLabel _loseLabel;
	[Export] private string _loseLabelText, _loseLabelTextAlt;
	[Export] private bool _checkFirstStart;

	/// <summary>
	/// Set by Lose to block the pause toggle. Nothing here clears it, so only a reload resets it.
	/// </summary>
	private bool _lose = false;

	public override void _Ready() {
		_globalScene = GetNodeOrNull<GlobalScene>("/root/GlobalScene");
		_globalScene?.HideLoading();
		_OnResumeDown();
		_loseMenu?.Hide();
		if (_checkFirstStart) {
			bool firstTime = _globalScene.IsSceneStartedFirstTime(SceneFilePath);
			// The scene's first start plays StartMessage_FT instead of StartMessage.
			_animPlayer?.Play(firstTime ? "StartMessage_FT" : "StartMessage");
		} else {
			_animPlayer?.Play("StartMessage");
		}
	}
	public override void _Process(double delta) {
		if (!_lose && Input.IsActionJustPressed("Pause") && _pauseMenu != null) {
			if (_pauseMenu.Visible)
				_OnResumeDown();
			else
				_OnPauseDown();
		}
		// Restart stays available after a loss.
		if (Input.IsActionJustPressed("ui_restart"))
			_OnReloadDown();
	}

	public void Lose(bool useAlt = false) {
		_pauseMenu?.Hide();
		_lose = true;
		_loseMenu?.Show();
		GetTree().Paused = true;
		Input.MouseMode = Input.MouseModeEnum.Visible;
		_loseLabel.Text = useAlt ? _loseLabelTextAlt : _loseLabelText;
	}

	private void _OnPauseDown() {
		_pauseMenu?.Show();
		GetTree().Paused = true;
		Input.MouseMode = Input.MouseModeEnum.Visible;
	}
	private void _OnReloadDown() {
		// Unpauses and restores the mouse before reloading, so the tree is not left paused.
		_OnResumeDown();
		GetTree().ReloadCurrentScene();
	}
	private void _OnResumeDown() {
		_pauseMenu?.Hide();
		GetTree().Paused = false;
		// The mouse is captured only for first-person levels.
		Input.MouseMode = _useFirstPirsonController ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
		// Если открыто окно настроек - закрываем
		_globalScene?.HideSettings();
    }
	private void _OnSettingsButtonDown() {
		// Открываем окно настроек
		_globalScene?.ShowSettings();
    }

	private void _OnMenuDown() {
		// Clearing the flag makes _OnResumeDown leave the mouse visible for the menu rather than
		// captured.
		_useFirstPirsonController = false;
		_OnResumeDown();
		_globalScene?.ChangeScene("res://scenes/main_menu.tscn");
	}

	private void _NextLevel() {
		_useFirstPirsonController = false;
		_OnResumeDown();
		// Следующий уровень
		_globalScene?.ChangeScene(_nextLevel);
	}

	private void _OnCheckBodyEnter(Node3D node) {
		Player player = node as Player;
		if (player != null && player.CanWin) {
			_NextLevel();
		} else {
			// A body that cannot win triggers Notification only when no animation is running, so
			// the start message is not cut off.
			if (!_animPlayer.IsPlaying()) {
				_animPlayer.Play("Notification");
			}
		}
	}
}
