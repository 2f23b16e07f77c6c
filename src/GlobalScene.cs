/*
 * Keeps a first-visit registry of scene names, toggles the settings scene and switches scenes in
 * one of two modes. With a _loadingScene, ChangeScene adds an instance of it under the current
 * scene and hands it the path. Without one, ChangeScene stores the path and plays StartLoading,
 * and _ChangeScene opens the stored path. HideLoading plays EndLoading only in this second mode.
 */
using Godot;
using Godot.Collections;

public partial class GlobalScene : Node
{
    [Export] private AnimationPlayer _animationPlayer;
    [Export] private SettingsScene _settingsScene;
    [Export] private PackedScene _loadingScene;
    
    private string _sceneName = "";
    
    private Array<string> _sceneNames = [];
    
    public bool LoadingScreenShowing { get; set; }

    /// <summary>
    /// Returns true only on the first call for a name and records that name, so every later call
    /// with it returns false.
    /// </summary>
    public bool IsSceneStartedFirstTime(string sceneName)
    {
        if (_sceneNames.Contains(sceneName))
        {
            return false;
        }
        
        _sceneNames.Add(sceneName);
        return true;
    }
    
    private void _MuteAudio(bool mute)
    {
        // Leaves the mute state alone while bus 0, the master bus, is at or below -40 dB.
        if (AudioServer.GetBusVolumeDb(0) <= -40f)
            return;
        AudioServer.SetBusMute(0, mute);
    }

    public void ChangeScene(string sceneName)
    {
        if (_loadingScene == null)
        {
            _sceneName = sceneName;
            _animationPlayer?.Play("StartLoading");
            LoadingScreenShowing = true;
            return;
        }

        var loadingScene = _loadingScene.Instantiate<LoadingScene>();
        GetTree().CurrentScene.AddChild(loadingScene);
        
        loadingScene.LoadScene(sceneName);
    }

    private void _ChangeScene()
    {
        // A scene that fails to open prints an error and ends the fade, and the game stays where it was.
        try
        {
            var error = GetTree().ChangeSceneToFile(_sceneName);
            if (error == Error.Ok)
                return;
            GD.PrintErr($"Scene error: {error}");
        }
        catch
        {
            GD.PrintErr("Scene error");
        }
        HideLoading();
    }
    
    public void HideLoading()
    {
        // With a _loadingScene set, nothing is hidden here; only the fade from ChangeScene's
        // animation path is ended.
        if (LoadingScreenShowing && _loadingScene == null)
        {
            _animationPlayer?.Play("EndLoading");
            LoadingScreenShowing = false;
        }
    }
    
    public void ShowSettings()
    {
        _settingsScene?.Show();
    }
    
    public void HideSettings()
    {
        _settingsScene?.Hide();
    }
    
    public override void _Ready()
    {
        _settingsScene?.Hide();
    }
    public override void _Process(double delta)
    {
    }
}
