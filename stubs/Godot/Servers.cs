// Stands in for the Godot engine's C# API: input, audio and display servers, math types and
// collections, as src/ and example/ call them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
	public class InputEvent : GodotObject { }

	public class InputEventMouseMotion : InputEvent
	{
		public Vector2 Relative { get; set; }
	}

	public static class Input
	{
		public enum MouseModeEnum { Visible, Captured }

		private static readonly HashSet<string> Pressed = new(), JustPressed = new();

		/// <summary>
		/// The mode is only stored here; Godot also shows, hides or captures the real cursor.
		/// </summary>
		public static MouseModeEnum MouseMode { get; set; }

		public static void ActionPress(string action)
		{
			if (Pressed.Add(action))
				JustPressed.Add(action);
		}

		public static void ActionRelease(string action) => Pressed.Remove(action);
		public static bool IsActionPressed(string action) => Pressed.Contains(action);

		// True in the first frame after the press only.
		public static bool IsActionJustPressed(string action) => JustPressed.Contains(action);

		public static Vector2 GetVector(string negativeX, string positiveX, string negativeY, string positiveY)
		{
			float x = Strength(positiveX) - Strength(negativeX), y = Strength(positiveY) - Strength(negativeY);
			var length = MathF.Max(1, MathF.Sqrt(x * x + y * y));
			return new(x / length, y / length);
		}

		private static float Strength(string action) => IsActionPressed(action) ? 1 : 0;

		internal static void EndFrame() => JustPressed.Clear();
	}

	public static class AudioServer
	{
		/// <summary>
		/// Three buses are fixed here, and any other index throws; Godot takes its buses from the
		/// bus layout and reports an error for an unknown index.
		/// </summary>
		private static readonly float[] Volumes = new float[3];
		private static readonly bool[] Muted = new bool[3];

		public static float GetBusVolumeDb(int bus) => Volumes[bus];
		public static void SetBusVolumeDb(int bus, float volumeDb) => Volumes[bus] = volumeDb;
		public static bool IsBusMute(int bus) => Muted[bus];
		public static void SetBusMute(int bus, bool mute) => Muted[bus] = mute;
	}

	public static class DisplayServer
	{
		public enum WindowMode { Windowed, Fullscreen }
		public enum VSyncMode { Disabled, Enabled }

		private static WindowMode _windowMode;
		private static VSyncMode _vsyncMode;

		/// <summary>
		/// Modes are only stored here; Godot also changes the real window and its vsync.
		/// </summary>
		public static WindowMode WindowGetMode() => _windowMode;
		public static void WindowSetMode(WindowMode mode) => _windowMode = mode;
		public static VSyncMode WindowGetVsyncMode() => _vsyncMode;
		public static void WindowSetVsyncMode(VSyncMode mode) => _vsyncMode = mode;
	}

	public static class GD
	{
		public static void PrintErr(string what) => Console.Error.WriteLine(what);
	}

	public readonly record struct Variant(object Obj)
	{
		public static implicit operator Variant(float value) => new(value);
		public static implicit operator Variant(bool value) => new(value);

		public override string ToString() => $"{Obj}";
	}

	public static class Mathf
	{
		public static float MoveToward(float from, float to, float delta) =>
			MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;

		public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
	}

	public record struct Vector2(float X, float Y)
	{
		public static readonly Vector2 Zero = new(0, 0);
	}

	public record struct Vector3(float X, float Y, float Z)
	{
		public static readonly Vector3 Zero = new(0, 0, 0);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => a + -b;
		public static Vector3 operator -(Vector3 a) => a * -1;
		public static Vector3 operator *(Vector3 a, float scale) => new(a.X * scale, a.Y * scale, a.Z * scale);
		public static explicit operator Vector3I(Vector3 a) => new((int)a.X, (int)a.Y, (int)a.Z);

		public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

		public Vector3 Normalized()
		{
			var length = MathF.Sqrt(X * X + Y * Y + Z * Z);
			return length == 0 ? this : this * (1 / length);
		}

		public override string ToString() => $"({X}, {Y}, {Z})";
	}

	public record struct Vector3I(int X, int Y, int Z)
	{
		public static readonly Vector3I Zero = new(0, 0, 0);
	}

	// X, Y and Z are the columns: the basis' axes.
	public record struct Basis(Vector3 X, Vector3 Y, Vector3 Z)
	{
		public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
		public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);

		public Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));

		// Euler angles in Godot's YXZ order: the rotation about Y, then X, then Z.
		public static Basis FromEuler(Vector3 euler)
		{
			float cx = MathF.Cos(euler.X), sx = MathF.Sin(euler.X), cy = MathF.Cos(euler.Y), sy = MathF.Sin(euler.Y);
			float cz = MathF.Cos(euler.Z), sz = MathF.Sin(euler.Z);
			return new(new(cy * cz + sy * sx * sz, cx * sz, -sy * cz + cy * sx * sz),
				new(-cy * sz + sy * sx * cz, cx * cz, sy * sz + cy * sx * cz),
				new(sy * cx, -sx, cy * cx));
		}

		public Vector3 GetEuler() => new(MathF.Asin(Math.Clamp(-Z.Y, -1, 1)), MathF.Atan2(Z.X, Z.Z), MathF.Atan2(X.Y, Y.Y));
	}

	public record struct Transform3D(Basis Basis, Vector3 Origin)
	{
		public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a.Basis * b.Origin + a.Origin);

		// For rotations and translations alone, as here.
		public Transform3D Inverse()
		{
			var transposed = Basis.Transposed();
			return new(transposed, -(transposed * Origin));
		}
	}
}

namespace Godot.Collections
{
	public class Array<T> : List<T> { }

	public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
	{
		public override string ToString() => "{ " + string.Join(", ", this.Select(pair => $"\"{pair.Key}\": {pair.Value}")) + " }";
	}
}
