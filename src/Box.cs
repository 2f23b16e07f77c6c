/*
 * Ends the round through _scene.Lose: with false once the body falls below _minHeight, and with
 * true when _lostTimer times out. The timer runs while the body is off screen, or while it is on
 * screen and the ray toward _player hits something else. It stops when the screen-entered handler
 * runs or the ray reaches the player again. With _canLost false, only the height check remains.
 */
using Godot;

public partial class Box : RigidBody3D
{
    [Export] private bool _canLost = true;
    [Export] private PlayingScene _scene;
    [Export] private Timer _lostTimer;
    [Export] private float _minHeight = -10;
    [Export] private Player _player;
    [Export] private RayCast3D _playerChecker;
    
    /// <summary>
    /// Only the screen handlers set this, so ray tests run just between a screen-entered call and
    /// the next screen-exited call.
    /// </summary>
    private bool _rayCheck;

    public override void _Process(double delta)
    {
        if (GlobalPosition.Y < _minHeight)
        {
            _scene?.Lose(false);
        }

        _UpdateRaycast();
    }
    
    private void _UpdateRaycast()
    {
        if (_canLost == false || _player == null || _rayCheck == false)
            return;

        _playerChecker.LookAt(_player.GlobalPosition);
        _playerChecker.ForceRaycastUpdate();
        
        if (_playerChecker.IsColliding() == false)
            return;

        if (_playerChecker.GetCollider() != _player && _lostTimer.IsStopped())
        {
            _lostTimer.Start();
        }
        else if (_playerChecker.GetCollider() == _player && !_lostTimer.IsStopped())
        {
            _lostTimer.Stop();
        }
    }

    private void _ScreenEntered()
    {
        _rayCheck = true;
        if (_canLost == false)
            return;
        _lostTimer.Stop();
    }

    private void _ScreenExited()
    {
        _rayCheck = false;
        if (_canLost == false)
            return;
        _lostTimer.Start();
    }

    private void _OnTimeOut()
    {
        _scene?.Lose(true);
    }
}
