// Stand-in for Unity's input system, not Unity's own code: one keyboard and one gamepad whose
// buttons the host presses for a single frame.
namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        // Stand-in host call: the button goes down during the next frame that runs.
        public void Press() => pressedFrame = Time.frameCount + 1;
    }

    // A two-axis control read as its left and right directions.
    public class Vector2Control
    {
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public class DpadControl : Vector2Control { }
    public class StickControl : Vector2Control { }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public ButtonControl aKey { get; } = new ButtonControl();
        public ButtonControl dKey { get; } = new ButtonControl();
        public ButtonControl leftArrowKey { get; } = new ButtonControl();
        public ButtonControl rightArrowKey { get; } = new ButtonControl();
    }

    public class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();
        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
    }
}
