// Stand-in for Unity's Input System: the game's input actions, whose pressed state the host part sets.
namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static InputActionAsset actions = new();
    }

    public sealed class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> map = new() { ["Interact"] = new InputAction() };
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            map.TryGetValue(actionNameOrId, out var action) || !throwIfNotFound ? action : throw new ArgumentException("No action " + actionNameOrId);
    }

    public sealed class InputAction
    {
        public bool pressed;
        public bool IsPressed() => pressed;
    }
}
