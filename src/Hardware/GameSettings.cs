namespace Lanronex.Hardware;

/// <summary>
/// Current Windows game-mode setting plus the hardware-accelerated
/// GPU scheduling setting.
/// </summary>
public sealed record GameSettings(int GameMode, int Hags);
