/*
 * Shows _buttonText on the child RichTextLabel named "Label" and switches it to _buttonTextHover
 * while the mouse is over the button. _Ready applies the normal text first.
 */
using Godot;

public partial class CustomButton : TextureButton
{
    [Export] private string _buttonText;
    [Export] private string _buttonTextHover;

    private RichTextLabel _richTextLabel;

    public override void _Ready()
    {
        _richTextLabel = GetNodeOrNull<RichTextLabel>("Label");
        
        _OnMouseExited();
    }

    private void _OnMouseEntered()
    {
        if (_buttonTextHover != "" && _richTextLabel != null)
            _richTextLabel.Text = _buttonTextHover;
    }

    private void _OnMouseExited()
    {
        if (_buttonText != "" && _richTextLabel != null)
            _richTextLabel.Text = _buttonText;
    }
}
