using Godot;

public partial class MainMenu : CanvasLayer
{
	private GlobalScene _globalScene;
	[Export]
	private Control _info;
	[Export]
	private string _startSceneName;
	[Export]
	private AnimationPlayer _animPlayer;

	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		// The GlobalScene node may be absent. Without it the menu still shows, but start and
		// settings do nothing.
		_globalScene = GetNodeOrNull<GlobalScene>("/root/GlobalScene");
		
		if (_globalScene != null)
		{
			_globalScene.HideLoading(); // Do NOT change scene since we are here.
		}

		// With no GlobalScene, this counts as a repeat visit, so the regular animation plays.
		bool firstTime = _globalScene?.IsSceneStartedFirstTime("menu") ?? false;
		
		if (_animPlayer != null) 
		{
			_animPlayer.Play(firstTime ? "first_time_anim" : "anim");
		}

		_info.Hide();
	}

	// Called every frame. 'delta' is the elapsed time since the previous frame.
	public override void _Process(double delta)
	{
		
	}

	private void _OnInfoButtonPress()
	{
		_info.Visible = !_info.Visible;
	}

	
	private void _OnStartButtonDown()
	{
		if (_globalScene != null)
		{
			_globalScene.ChangeScene(_startSceneName);
		}
	}
	
	private void _OnSettingsButtonDown()
	{
		if (_globalScene != null)
		{
			_globalScene.ShowSettings();
		}
	}


	private void _OnQuitButtonDown()
	{
		GetTree().Quit();
	}
}
