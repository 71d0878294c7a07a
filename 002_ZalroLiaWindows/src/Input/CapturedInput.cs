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
