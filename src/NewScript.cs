using Godot;

public partial class NewScript : Node
{
}
