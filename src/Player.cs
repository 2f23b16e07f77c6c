/*
 * Drives a first-person character body on each physics tick: gravity, walking, running, jumping
 * and look rotation, then picking up, dropping and throwing rigid bodies held under a picking
 * node, step sounds, a target indicator and a loss when the body falls too low. _Input adds mouse
 * motion into _lookDir, and _ControllProcess applies it to camera pitch and body yaw. While a body
 * is held, its mass decides which abilities stay on. When CanLook is off, yaw goes to the camera
 * alone and the movement keys turn the body tank-style. _ActivateBox is the one place that
 * switches a held body's parent, collision, freeze and PickedBox, so both pick-up and release go
 * through it.
 */
using Godot;

public partial class Player : CharacterBody3D
{
	[Export] public float Speed = 7.0f;
	[Export] public float RunSpeed = 30.0f;
	[Export] public float JumpVelocity = 10.0f;
	/// <summary>
	/// Limits for camera pitch in degrees, applied in _Input.
	/// </summary>
	[Export] private float _maxAngle = 75.0f;
	[Export] private float _minAngle = -36.5f;

	/// <summary>
	/// X is camera pitch and Y is body or camera yaw, both in degrees.
	/// </summary>
	[Export] protected Vector2 _lookDir;
	[Export] protected Node3D _cameraNode;
	[Export] private float _sensitivity = 0.35f;
	[Export] private float _tankRotationSpeed = 150f;
	[Export] private Node3D _pickingNode;
	[Export] private RayCast3D _rayCast;
	[Export] private RayCast3D _checkRay;
	[Export] private float _dropForce = 1000;
	[Export] private CollisionShape3D _additionalCollision;
	[Export] private PlayingScene _playingScene;
	[Export] private float _minHeight = -10;

	[Export] public bool CanMove { get; set; } = true;
	[Export] public bool PickedBox { get; set; } = false;
	[Export] public bool CanJump { get; set; } = true;
	[Export] public bool CanRun { get; set; } = true;
	[Export] public bool CanLook { get; set; } = true;
	[Export] public bool CanShoot { get; set; } = true;
	[Export] public bool CanLose { get; set; } = true;

	public bool CanWin { get; set; } = false;

	[Export] private Control _targetShower;

	[Export] private AudioStreamPlayer _sfxPlayerSteps;
	[Export] private AudioStreamPlayer _sfxPlayerDrop;

	public float gravity = 35;


	public override void _Ready()
	{
		if(_additionalCollision != null)
		{
			_additionalCollision.Disabled = true;
		}
	}

	private void _WalkSoundProcess()
	{
		// The cast truncates toward zero, so velocity under 1 on every axis counts as standing
		// still, for example (0.9, 0, -0.5) becomes zero.
		Vector3I vel = (Vector3I)Velocity;

		if (IsOnFloor())
		{
			if(vel != Vector3I.Zero && !_sfxPlayerSteps.Playing)
			{
                _sfxPlayerSteps.Play();
			}
			if(vel == Vector3I.Zero && _sfxPlayerSteps.Playing)
			{
				_sfxPlayerSteps.Stop();
            }
		}
		else
		{
			if(_sfxPlayerSteps.Playing)
			{
				_sfxPlayerSteps.Stop();
            }
        }
	}

    public override void _PhysicsProcess(double delta)
    {
        _ControllProcess((float)delta);
		_PickProcess();

		_WalkSoundProcess();

		_targetShower.Visible = _rayCast.IsColliding() && (_rayCast.GetCollider() is RigidBody3D || _rayCast.GetCollider() is ScriptedSwitch);

        if (GlobalPosition.Y < _minHeight)
		{
			_playingScene?.Lose(false);
		}
        // Mass limits apply only while something is held, so looking is restored once nothing is
        // held.
        if(!CanLook && !PickedBox)
        {
            CanLook = true;
        }
	}

	private void _ControllProcess(float delta)
	{
		var vel = Velocity;

        if (!IsOnFloor())
		{
			vel.Y -= gravity * delta;
		}

		float speed = 0f;

		if(Input.IsActionPressed("ui_run") && CanRun)
		{
			speed = RunSpeed;
		}
		else
		{
            speed = Speed;
		}

		Vector2 forwardDir = Vector2.Zero;

        // True while a held body is heavy enough to switch off normal looking.
        bool bMouseLook = !CanLook;

		if(CanMove)
		{
            if (!bMouseLook) 
			{
                // Normal mode pitches the camera and yaws the body, so movement follows the view.
                _cameraNode.RotationDegrees = new Vector3(_lookDir.X, _cameraNode.RotationDegrees.Y, _cameraNode.RotationDegrees.Z);
                RotationDegrees = new Vector3(RotationDegrees.X, _lookDir.Y, RotationDegrees.Z);
            }
			else
			{
                // Restricted mode yaws the camera on its own and leaves the body's heading
                // unchanged.
                _cameraNode.RotationDegrees = new Vector3(_lookDir.X, _lookDir.Y, _cameraNode.RotationDegrees.Z);

            }

                // Get the input direction and handle the movement/deceleration.
                // As good practice, you should replace UI actions with custom gameplay actions.
            if (Input.IsActionJustPressed("ui_accept") && IsOnFloor() && CanJump)
			{
                vel.Y += JumpVelocity;
			}
            forwardDir = Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down");
            
		}
		else
		{
			vel = new Vector3(0, vel.Y, 0);
		}
		float cardDir = bMouseLook ? 0f : forwardDir.X;
        Vector3 direction = (Transform.Basis * new Vector3(cardDir, 0, forwardDir.Y)).Normalized();

        if (bMouseLook && forwardDir.Y != 0f)
		{
            // The sign flips when moving backward so steering mirrors like reversing. With up
            // pressed (Y = -1) and right (X = 1), yaw changes by -150 * delta degrees.
            RotationDegrees += new Vector3(0, ((forwardDir.Y < 0f ? -1 : 1) * forwardDir.X) * _tankRotationSpeed * delta, 0);
        }

		if (direction != Vector3.Zero)
		{
			vel.X = direction.X * speed;
			vel.Z = direction.Z * speed;
		}
		else
		{
			// The step equals speed (7 or 30), so horizontal velocity usually reaches zero within
			// one tick.
			vel.X = Mathf.MoveToward(Velocity.X, 0, speed);
			vel.Z = Mathf.MoveToward(Velocity.Z, 0, speed);
		}
		Velocity = vel;

		MoveAndSlide();
	}


	private void _UnPick()
	{
		// Only child 0 of the picking node is treated as the held item.
		if (_pickingNode.GetChildCount() <= 0)
		{
            return;
        }

        Node node = _pickingNode.GetChild(0);


		if(node is RigidBody3D box)
		{
			_ActivateBox(box, false);
		}
		else
		{
			node.QueueFree();
		}
    }

	private void _PickProcess()
	{
		if (Input.IsActionJustPressed("ui_use"))
		{
			if (PickedBox)
			{
				_UnPick();
			}
			else if(!PickedBox && _rayCast.IsColliding())
			{
				if(_rayCast.GetCollider() is ScriptedSwitch scriptedSwitch)
				{
                    scriptedSwitch.Press(true);
                }
				else if(_rayCast.GetCollider() is RigidBody3D rigidBody)
				{
                    _ActivateBox(rigidBody);
                }
			}
		}

		// When the check ray loses contact while something is held, the item is dropped and the
		// drop sound plays.
		bool checkRayAct = PickedBox && _checkRay != null && !_checkRay.IsColliding();

		// ui_accept is also the jump key, so jumping drops the item when CanLose is set.
		if ((Input.IsActionJustPressed("ui_accept") && CanLose) || checkRayAct)
        {
			if (checkRayAct && _sfxPlayerDrop != null && !_sfxPlayerDrop.Playing)
			{
				_sfxPlayerDrop.Play();
			}

            _UnPick();
        }
        if (Input.IsActionJustPressed("ui_lmb") && PickedBox && CanShoot)
        {
            if (_pickingNode.GetChildCount() <= 0)
            {
                return;
            }

            if (_pickingNode.GetChild(0) is not RigidBody3D box)
				return;

            _ActivateBox(box, false);
            // The impulse points along camera forward (-Z) and is divided by mass. Mass 2 gives an
            // impulse of 500 and a velocity change of 250.
            box.ApplyCentralImpulse((-_cameraNode.GlobalTransform.Basis.Z.Normalized()) * (_dropForce / box.Mass));
		}
		
    }

	private void _ActivateBox(RigidBody3D box, bool activate = true)
	{
		if(activate)
		{
			// Heavier bodies switch off more abilities. Mass 5.5 blocks only jumping, and mass 9
			// blocks all four.
			CanJump = box.Mass < 5;
			CanRun = box.Mass < 6;
			CanShoot = box.Mass < 7;
			CanLook = box.Mass < 8;

            box.Reparent(_pickingNode);
            box.Position = Vector3.Zero;
            box.Rotation = Vector3.Zero;

			if (box is Box)
			{
                CanWin = true;
            }
		}
		else
		{
            if (!CanLook) 
			{
                // Hands the camera's global yaw back to the body when restricted looking ends.
                RotationDegrees = new Vector3(RotationDegrees.X, _cameraNode.GlobalRotationDegrees.Y, RotationDegrees.Z);
                _cameraNode.RotationDegrees = new Vector3(_lookDir.X, _cameraNode.RotationDegrees.Y, _cameraNode.RotationDegrees.Z);
            }
            CanJump = true;
			CanRun = true;
			CanShoot = true;
			CanLook = true;

			CanWin = false;

            box.Reparent(GetParent());
        }
        
		// With its shape disabled and the body frozen, the held item follows the picking node
		// without physics. The shape must be a child named CollisionShape3D.
		box.GetNodeOrNull<CollisionShape3D>("CollisionShape3D").Disabled = activate;

		box.Freeze = activate;

		PickedBox = activate;

		if (_additionalCollision != null)
		{
			// The extra shape is active only while something is held; _Ready disables it at start.
			_additionalCollision.Disabled = !activate;
		}
    }
    public override void _Input(InputEvent inputEvent)
	{
		if (inputEvent is InputEventMouseMotion mouseMotion && CanMove)
		{
			// Mouse Y drives pitch and mouse X drives yaw. A relative motion of (10, 4) lowers yaw
			// by 3.5 and pitch by 1.4.
			Vector2 lookEvent = new Vector2(mouseMotion.Relative.Y * _sensitivity, mouseMotion.Relative.X * _sensitivity);

			
			_lookDir.Y -= lookEvent.Y;
			_lookDir.X -= lookEvent.X;
			_lookDir.X = Mathf.Clamp(_lookDir.X, _minAngle, _maxAngle);
        }
	}

}
