namespace Lucent.Visualizer;

/// <summary>
/// What the power source says about the machine: whether it has a battery of its own, whether it
/// is running on it, whether low power mode is on and whether it is running hot.
/// </summary>
public readonly record struct PowerState(bool InternalBattery, bool OnBattery, bool LowPower, bool Thermal);
