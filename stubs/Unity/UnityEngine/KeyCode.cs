// Stand-in for UnityEngine.KeyCode: keyboard keys and mouse buttons.
namespace UnityEngine;

public enum KeyCode
{
    Tab = 9,
    Return = 13,
    Escape = 27,
    Space = 32,
    E = 101,
    Home = 278, End, PageUp, PageDown,
    F7 = 288, F8,
    RightShift = 303, LeftShift,
    LeftAlt = 308,
    Mouse0 = 323, Mouse1, Mouse2,
}
