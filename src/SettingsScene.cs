/*
 * Keeps audio bus volumes and mutes and the window's vsync and fullscreen modes in line with the
 * exported sliders and checkboxes. _Ready applies the controls' starting values, the handlers
 * apply later changes, and SaveStructure reads the applied state back from AudioServer and
 * DisplayServer.
 */
using Godot;
using Godot.Collections;

public partial class SettingsScene : CanvasLayer
{
	[Export] private Slider _masterSlider;
	[Export] private Slider _musicSlider;
	[Export] private Slider _sfxSlider;
	
	[Export] private CheckBox _fullscreen;
	[Export] private CheckBox _vsync;
	
	[Export] private AudioStreamPlayer _audioPlayer;

	public override void _Ready()
	{
		// Master starts muted while volumes and window modes are applied; the mute step below then
		// sets it from its slider.
		AudioServer.SetBusMute(0, true);
		
		// Slider values go straight in as decibels, so each slider's range is its bus's dB range.
		AudioServer.SetBusVolumeDb(0, (float)_masterSlider.Value);
		AudioServer.SetBusVolumeDb(1, (float)_musicSlider.Value);
		AudioServer.SetBusVolumeDb(2, (float)_sfxSlider.Value);

		// The argument is ignored; both checkboxes are read and applied together.
		_ChecksChanged(true);
		
		// Then each bus is muted only where its slider stands at the minimum.
		AudioServer.SetBusMute(0, _masterSlider.Value <= _masterSlider.MinValue);
		AudioServer.SetBusMute(1, _musicSlider.Value <= _musicSlider.MinValue);
		AudioServer.SetBusMute(2, _sfxSlider.Value <= _sfxSlider.MinValue);
	}

	private void _OnCloseDown()
	{
		Hide();
	}

	private void _SliderMasterChanged(float val)
	{
		AudioServer.SetBusVolumeDb(0, val);
		// Only a value at or below MinValue mutes; with MinValue -80, -80 mutes and -79.5 plays.
		AudioServer.SetBusMute(0, val<=_masterSlider.MinValue);
	}
	
	private void _SliderMusicChanged(float val)
	{
		AudioServer.SetBusVolumeDb(1, val);
		AudioServer.SetBusMute(1, val<=_musicSlider.MinValue);
	}
	
	private void _SliderSFXChanged(float val)
	{
		AudioServer.SetBusVolumeDb(2, val);
		AudioServer.SetBusMute(2, val<=_sfxSlider.MinValue);

		// Starting the sample only when it is idle means dragging the slider doesn't restart it on
		// every step.
		if (!_audioPlayer.Playing)
		{
			_audioPlayer.Play();
		}
			
	}
	
	private void _ChecksChanged(bool togled)
	{
		DisplayServer.WindowSetVsyncMode(_vsync.ButtonPressed ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
		DisplayServer.WindowSetMode(_fullscreen.ButtonPressed ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
	}

	/// <summary>
	/// Values come from the servers rather than the controls, so they record what is actually
	/// applied.
	/// </summary>
	public Dictionary<string, Variant> SaveStructure()
	{
		Dictionary<string, Variant> result = new();
		
		result.Add("Master", AudioServer.GetBusVolumeDb(0));
		result.Add("Music", AudioServer.GetBusVolumeDb(1));
		result.Add("SFX", AudioServer.GetBusVolumeDb(2));

		result.Add("VSync", DisplayServer.WindowGetVsyncMode() == DisplayServer.VSyncMode.Enabled);
		result.Add("FS", DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Fullscreen);

		return result;
	}
}
