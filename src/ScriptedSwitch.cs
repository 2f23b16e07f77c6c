/*
 * Toggles a switch between active, which plays "active" and shows the active material, and
 * passive, which pauses the animation and shows the passive material. _Ready applies the exported
 * starting state without toggling.
 */
using Godot;

public partial class ScriptedSwitch : StaticBody3D {
	[Export] private AnimationPlayer _anim;
	[Export] private Material _materialActive, _materialPassive;
	[Export] private MeshInstance3D _buttonMesh;
	[Export] private bool _activated, _oneShot;

	private bool _wasActivated = false;

	public override void _Ready() {
        Press(false);
    }
	public void Press(bool changeActivation = true) {
		if (_wasActivated) return;
		if (changeActivation) {
			_activated = !_activated;
			// With _oneShot set, the first press toggles and then locks out every later call,
			// including refreshes.
			if (_oneShot)
				_wasActivated = true;
		}
        if (_activated)
            _anim.Play("active");
		else
			_anim.Pause();
		_buttonMesh.MaterialOverride = _activated ? _materialActive : _materialPassive;
	}
}
