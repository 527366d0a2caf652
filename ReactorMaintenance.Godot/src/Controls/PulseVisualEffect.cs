using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

/// <summary>A visual effect that a Pulse produced at one cell.</summary>
public sealed record PulseVisualEffect(GridPosition Position, EGridVisualEffect Effect);
