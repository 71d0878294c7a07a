namespace ZalroLia.Core.Protocol;

/// <summary>Data3 of a Key frame carries SendInput KEYEVENTF bits: 1 extended key, 2 key up.</summary>
public static class KeyInputFlags
{
    public static bool IsKeyUp(int flags) => (flags & 2) != 0;
}
