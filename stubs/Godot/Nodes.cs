// Stands in for the Godot engine's C# API: the node types that src/ and example/ use.
// Physics has no collision detection: bodies land on the floor plane y = 0, and a ray hits what
// its Collider names.
using System;

namespace Godot;

public class Node3D : Node
{
	public Vector3 Position { get; set; }
	public Vector3 Rotation { get; set; }

	public Vector3 RotationDegrees
	{
		get => Rotation * (180 / MathF.PI);
		set => Rotation = value * (MathF.PI / 180);
	}

	public Transform3D Transform
	{
		get => new(Basis.FromEuler(Rotation), Position);
		set => (Position, Rotation) = (value.Origin, value.Basis.GetEuler());
	}

	public Transform3D GlobalTransform
	{
		get => GetParent() is Node3D parent ? parent.GlobalTransform * Transform : Transform;
		set => Transform = GetParent() is Node3D parent ? parent.GlobalTransform.Inverse() * value : value;
	}

	public Vector3 GlobalPosition
	{
		get => GlobalTransform.Origin;
		set => GlobalTransform = GlobalTransform with { Origin = value };
	}

	public Vector3 GlobalRotationDegrees => GlobalTransform.Basis.GetEuler() * (180 / MathF.PI);

	// Turns -Z toward the target, Y up.
	public void LookAt(Vector3 target)
	{
		var z = (GlobalPosition - target).Normalized();
		var x = new Vector3(0, 1, 0).Cross(z).Normalized();
		GlobalTransform = GlobalTransform with { Basis = new(x, z.Cross(x), z) };
	}

	// Moves by velocity for delta; crossing the floor plane from above lands on it. True on the floor.
	internal bool Slide(ref Vector3 velocity, double delta)
	{
		var from = GlobalPosition;
		var to = from + velocity * (float)delta;
		var landed = from.Y >= 0 && to.Y <= 0;
		if (landed)
			(to.Y, velocity.Y) = (0, 0);
		GlobalPosition = to;
		return landed;
	}
}

public class CharacterBody3D : Node3D
{
	private bool _onFloor;

	public Vector3 Velocity { get; set; }

	public bool IsOnFloor() => _onFloor;

	public void MoveAndSlide()
	{
		var velocity = Velocity;
		_onFloor = Slide(ref velocity, SceneTree.FrameTime);
		Velocity = velocity;
	}
}

public class RigidBody3D : Node3D
{
	public float Mass { get; set; } = 1;
	public bool Freeze { get; set; }
	public Vector3 LinearVelocity { get; set; }

	public void ApplyCentralImpulse(Vector3 impulse) => LinearVelocity += impulse * (1 / Mass);

	// Falls under gravity unless frozen, and comes to rest on the floor.
	internal override void Step(double delta)
	{
		if (Freeze)
			return;
		var velocity = LinearVelocity + new Vector3(0, -9.8f * (float)delta, 0);
		LinearVelocity = Slide(ref velocity, delta) ? Vector3.Zero : velocity;
	}
}

public class StaticBody3D : Node3D { }

public class Area3D : Node3D { }

public class VisibleOnScreenNotifier3D : Node3D { }

public class CollisionShape3D : Node3D
{
	public bool Disabled { get; set; }
}

public class MeshInstance3D : Node3D
{
	public Material MaterialOverride { get; set; }
}

public class RayCast3D : Node3D
{
	// What the ray hits, as the scene or a typed command says; null hits nothing.
	public GodotObject Collider { get; set; }

	public bool IsColliding() => Collider != null;
	public GodotObject GetCollider() => Collider;
	public void ForceRaycastUpdate() { }
}

public class Timer : Node
{
	private double _timeLeft;

	public double WaitTime { get; set; } = 1;

	public void Start() => _timeLeft = WaitTime;
	public void Stop() => _timeLeft = 0;
	public bool IsStopped() => _timeLeft <= 0;

	// Counts down while processing; on timeout it starts again, as Godot's timers do by default.
	internal override void Step(double delta)
	{
		if (IsStopped() || (_timeLeft -= delta) > 1e-9)
			return;
		_timeLeft = WaitTime;
		EmitSignal("timeout");
	}
}

public class AnimationPlayer : Node
{
	private double _time;
	private bool _playing;

	// The last animation played; every animation here lasts one second.
	public string CurrentAnimation { get; private set; } = "";

	public bool IsPlaying() => _playing;

	public void Play(string name)
	{
		if (name != CurrentAnimation)
			_time = 0;
		(CurrentAnimation, _playing) = (name, true);
	}

	public void Pause() => _playing = false;

	internal override void Step(double delta)
	{
		if (!_playing || (_time += delta) < 1 - 1e-9)
			return;
		(_playing, _time) = (false, 0);
		EmitSignal("animation_finished", CurrentAnimation);
	}
}

public class AudioStreamPlayer : Node
{
	public bool Playing { get; private set; }

	public void Play() => Playing = true;
	public void Stop() => Playing = false;
}

// CanvasLayer is no CanvasItem in Godot; here both share visibility.
public class CanvasItem : Node
{
	public bool Visible { get; set; } = true;

	public void Show() => Visible = true;
	public void Hide() => Visible = false;
}

public class CanvasLayer : CanvasItem { }

public class Control : CanvasItem
{
	// A control's value; a change emits its signal.
	protected void Change<T>(ref T field, T value, string signal)
	{
		if (Equals(field, value))
			return;
		field = value;
		EmitSignal(signal, value);
	}
}

public class TextureButton : Control { }

public class RichTextLabel : Control
{
	public string Text { get; set; } = "";
}

public class Slider : Control
{
	private double _value;

	public double MinValue { get; set; }
	public double Value { get => _value; set => Change(ref _value, value, "value_changed"); }
}

public class CheckBox : Control
{
	private bool _pressed;

	public bool ButtonPressed { get => _pressed; set => Change(ref _pressed, value, "toggled"); }
}
