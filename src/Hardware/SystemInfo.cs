namespace Lanronex.Hardware;

/// <summary>
/// Three-part identification of the host PC: kind, maker and model.
/// </summary>
public sealed record SystemInfo(string Kind, string Maker, string Model);
