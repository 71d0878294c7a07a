namespace ZalroLia.Windows.Input;

/// <summary>Typed mouse input captured by either the low-level hook or Raw Input.</summary>
internal readonly record struct CapturedMouseButton(
    int Button,
    bool IsDown,
    int MouseData,
    bool IsPhysical = true);

/// <summary>Typed mouse-wheel input captured by either the low-level hook or Raw Input.</summary>
internal readonly record struct CapturedMouseWheel(
    int Delta,
    bool Horizontal,
    bool IsPhysical = true);

/// <summary>Keyboard input captured by the low-level hook; Flags are SendInput KEYEVENTF bits.</summary>
internal readonly record struct CapturedKey(
    int VirtualKey,
    int ScanCode,
    int Flags,
    bool IsDown,
    bool IsPhysical = true);

/// <summary>Relative pointer movement in pixels, from Raw Input or the low-level hook.</summary>
internal readonly record struct CapturedMouseMove(
    int DeltaX,
    int DeltaY);
