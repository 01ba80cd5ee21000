// Engine stand-in members that only the game stand-in's host uses (not the mod).
namespace Godot;

public partial class LineEdit
{
    public event Action<string>? TextChanged;

    public void EmitSignalTextChanged(string newText) => TextChanged?.Invoke(newText);
}
