/*
 * Supplies one complete set of constant tuning values for the abstract Balancing base. It covers
 * default grid size, forecast length, Safe, Caution and Critical thresholds for each surface
 * quantity, source strength and distance falloff, consumer and reactor demand, structural
 * integrity and leak scaling, sprinkler and evaporation rates, surface flow and ignition amounts,
 * remedy durations and junction split presets. Every member is a fixed override, so the class
 * holds no state. SurfaceInteractionSystem reads several of these through Balancing.Current.
 * FuelSafe, WaterSafe and ElectricitySafe are the limits above which fuel can ignite, water counts
 * as wet and electricity can spark or conduct.
 */
using System.Collections.Generic;

namespace ReactorMaintenance.Simulation.Difficulties;

public class NormalBalancing : Balancing
{

    public override int DefaultLevelWidth => 16;

    public override int DefaultLevelHeight => 12;

    public override int MinimumLevelSize => 4;

    public override int ForecastHorizon => 6;

    public override int StepsPerPulse => 7;

    public override float MinValue => 0f;

    public override float MaxValue => 10f;

    /// <summary>
    /// The fuel thresholds rise from 1 through 3.5 to 6.5 inside the 0 to 10 range. Any fuel above
    /// 1 counts as ignitable unless the water on the same cell dilutes it.
    /// </summary>
    public override float FuelSafe { get => 1f; }

    public override float FuelCaution { get => 3.5f; }

    public override float FuelCritical { get => 6.5f; }

    public override float WaterSafe { get => 1.5f; }

    public override float WaterCaution { get => 3.5f; }

    public override float WaterCritical { get => 6.5f; }

    public override float ElectricitySafe { get => 1.5f; }

    public override float ElectricityCaution { get => 3.5f; }

    public override float ElectricityCritical { get => 6f; }

    /// <summary>
    /// Heat uses the widest spacing of the four quantities, with thresholds at 2, 5 and 8 below
    /// TerminalHeat of 10.
    /// </summary>
    public override float HeatSafe { get => 2f; }

    public override float HeatCaution { get => 5f; }

    public override float HeatCritical { get => 8f; }

    public override float TerminalHeat => 10f;

    public override float RobotFuelSafetyThreshold { get => 6.5f; }

    public override float RobotWaterSafetyThreshold { get => 8f; }

    public override float RobotElectricitySafetyThreshold { get => 6.5f; }

    public override float RobotHeatSafetyThreshold { get => 5f; }

    public override float SourceAmount => 8f;

    public override float SourceIntensity => 8f;

    public override float FuelDistanceAmountFalloff => 0.5f;

    public override float FuelDistanceIntensityFalloff => 0.4f;

    public override float WaterDistanceAmountFalloff => 0.5f;

    public override float WaterDistanceIntensityFalloff => 0.4f;

    public override float ElectricityDistanceAmountFalloff => 0.1f;

    public override float ElectricityDistanceIntensityFalloff => 0.4f;

    public override float ConsumerRequiredAmount => 1f;

    public override float ConsumerRequiredIntensity => 1f;

    public override float ReactorRequiredAmount => 2.5f;

    public override float ReactorRequiredIntensity => 1.5f;

    public override int MaxStructuralIntegrity => 10;

    public override int StructuralIntegrityLeakThreshold => 2;

    public override float StructuralIntegrityDamageScale => 0.35f;

    public override float LeakBaseAmount => 0.9f;

    public override float LeakAmountScale => 0.22f;

    public override float LeakIntensityScale => 0.14f;

    public override float LeakPressureDebtFactor => 0.75f;

    public override float SprinklerWaterPerStep => 0.8f;

    public override float SprinklerPressureDebtFactor => 0.75f;

    /// <summary>
    /// With these rates, a cell holding heat 5 and ample water loses 0.1 + 5 × 0.08 = 0.5 water in
    /// one step. It then cools by 0.5 × 0.25 = 0.125 heat. A cell with less water than that loses
    /// only what it holds.
    /// </summary>
    public override float AmbientEvaporationPerStep => 0.1f;

    public override float HeatEvaporationScale => 0.08f;

    public override float EvaporationCoolingScale => 0.25f;

    public override float FlowTransferRatio => 0.05f;

    public override float FuelFlowTransferRatio => 0.25f;

    public override float WaterFlowTransferRatio => 0.25f;

    /// <summary>
    /// Surface electricity flow is multiplied by 3 when either cell holds water above WaterSafe.
    /// When either cell holds diluted fuel, the multiplier is 0.35 instead, and that check takes
    /// precedence.
    /// </summary>
    public override float WetElectricityFlowMultiplier => 3f;

    public override float DilutedFuelElectricityFlowMultiplier => 0.35f;

    /// <summary>
    /// Water above WaterSafe that carries electricity above ElectricitySafe heats an adjacent
    /// ignitable fuel cell by 2. In the same step it burns 0.4 of that cell's fuel, whatever the
    /// bands are.
    /// </summary>
    public override float ElectricWaterIgnitionHeat => 2f;

    public override float ElectricWaterIgnitionFuelConsumption => 0.4f;

    public override float WarmCautionAmount => 0.5f;

    public override float WarmCriticalAmount => 1f;

    public override float DiluteCautionAmount => 0.5f;

    public override float DiluteCriticalAmount => 1f;

    public override float QuenchCautionAmount => 0.6f;

    public override float QuenchCriticalAmount => 1.2f;

    public override float ConductCautionHeat => 0.2f;

    public override float ConductCautionDischarge => 0.4f;

    public override float ConductCriticalHeat => 0.5f;

    public override float ConductCriticalDischarge => 0.8f;

    public override float IgniteCautionHeat => 1.2f;

    public override float IgniteCautionFuelConsumption => 0.4f;

    public override float IgniteCriticalHeat => 2.4f;

    public override float IgniteCriticalFuelConsumption => 0.8f;

    public override int RemedyBlockTurns => 2;

    public override int HeatShieldSteps => 3;

    public override int InventoryCapacityPerRemedy => 3;

    /// <summary>
    /// Each label counts the split in quarters, and every preset's fractions sum to 1. For example,
    /// "1/3" sends 0.25 to the first outflow and 0.75 to the second.
    /// </summary>
    public override IReadOnlyList<JunctionRatioPreset> TwoOutflowJunctionRatios { get; } =
    [
        new("0/4", [0f, 1f]),
        new("1/3", [0.25f, 0.75f]),
        new("2/2", [0.5f, 0.5f]),
        new("3/1", [0.75f, 0.25f]),
        new("4/0", [1f, 0f])
    ];

    /// <summary>
    /// These labels count the split in sixths. For example, "3/0/3" sends half to each of the first
    /// and third outflows and nothing to the second. "2/2/2" splits evenly in thirds.
    /// </summary>
    public override IReadOnlyList<JunctionRatioPreset> ThreeOutflowJunctionRatios { get; } =
    [
        new("0/3/3", [0f, 0.5f, 0.5f]),
        new("3/0/3", [0.5f, 0f, 0.5f]),
        new("3/3/0", [0.5f, 0.5f, 0f]),
        new("2/2/2", [1f / 3f, 1f / 3f, 1f / 3f])
    ];
}
