// Stand-in for UnityEngine.InputSystem: the current keyboard device and its IME switch.
namespace UnityEngine.InputSystem
{
    public class InputDevice { }
    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new();
        public bool imeEnabled { get; private set; }
        public void SetIMEEnabled(bool enabled) => imeEnabled = enabled;
    }
}
