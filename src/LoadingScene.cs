using Godot;

public partial class LoadingScene : CanvasLayer
{
	[Export]
	public string NextScenePath { get; set; }

	// Use a private flag to know if we are currently loading something
	private bool _loadingStarted = false;

	public void LoadScene(string nextScenePath)
	{
		// Stored so that _Process polls the same path that was requested.
		NextScenePath = nextScenePath;

		// Loading runs in the background, and _Process checks its status each frame, switching
		// scenes once it reports Loaded.
		ResourceLoader.LoadThreadedRequest(NextScenePath);

		// Tell our own loop that we are now loading
		_loadingStarted = true;
	}

	public override void _Process(double delta)
	{
		// If we haven’t actually started a load, exit
		if (!_loadingStarted)
			return;

		// Check status
		var status = ResourceLoader.LoadThreadedGetStatus(NextScenePath);

		// If it’s finished...
		if (status == ResourceLoader.ThreadLoadStatus.Loaded)
		{
			// ... change scene to the new loaded PackedScene
			var packedScene = (PackedScene)ResourceLoader.LoadThreadedGet(NextScenePath);
			GetTree().ChangeSceneToPacked(packedScene);
		}
		// If it failed, show the error and close the loading screen; the current scene stays.
		else if (status == ResourceLoader.ThreadLoadStatus.InvalidResource || status == ResourceLoader.ThreadLoadStatus.Failed)
		{
			GD.PrintErr($"Scene error: {status}");
			QueueFree();
		}

		// Otherwise do nothing (next frame we check again)
	}
}
