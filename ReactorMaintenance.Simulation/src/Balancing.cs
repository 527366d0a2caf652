/*
 * Defines the simulation's tuning values as abstract properties and derives rules from them.
 * Current is set once to NormalBalancing, and the simulation and the board read through it. Beyond
 * raw numbers, it clamps values, picks junction ratio presets by branch count, maps carriers to
 * structural pressure thresholds, and builds surface interaction effects from bands.
 * SimulationBands sorts a value into safe, caution or critical against the current thresholds.
 */
using ReactorMaintenance.Simulation.Difficulties;

namespace ReactorMaintenance.Simulation;

/// <summary>The tuning values of a difficulty, and the interaction tables built from them.</summary>
public abstract class Balancing
{
    /// <summary>
    /// Initialised once with no setter, so the active difficulty cannot change while the program
    /// runs.
    /// </summary>
    public static Balancing Current { get; } = new NormalBalancing();

    public abstract int DefaultLevelWidth { get; }

    public abstract int DefaultLevelHeight { get; }

    public abstract int MinimumLevelSize { get; }

    public abstract int ForecastHorizon { get; }

    public abstract int StepsPerPulse { get; }

    /// <summary>
    /// These two bound every value passed through ClampValue and cap the surface overlay samples.
    /// </summary>
    public abstract float MinValue { get; }

    public abstract float MaxValue { get; }

    public abstract float FuelSafe { get; }

    public abstract float FuelCaution { get; }

    public abstract float FuelCritical { get; }

    public abstract float WaterSafe { get; }

    public abstract float WaterCaution { get; }

    public abstract float WaterCritical { get; }

    public abstract float ElectricitySafe { get; }

    public abstract float ElectricityCaution { get; }

    public abstract float ElectricityCritical { get; }

    public abstract float HeatSafe { get; }

    public abstract float HeatCaution { get; }

    public abstract float HeatCritical { get; }

    public abstract float TerminalHeat { get; }

    public abstract float RobotFuelSafetyThreshold { get; }

    public abstract float RobotWaterSafetyThreshold { get; }

    public abstract float RobotElectricitySafetyThreshold { get; }

    public abstract float RobotHeatSafetyThreshold { get; }

    public abstract float SourceAmount { get; }

    public abstract float SourceIntensity { get; }

    public abstract float FuelDistanceAmountFalloff { get; }

    public abstract float FuelDistanceIntensityFalloff { get; }

    public abstract float WaterDistanceAmountFalloff { get; }

    public abstract float WaterDistanceIntensityFalloff { get; }

    public abstract float ElectricityDistanceAmountFalloff { get; }

    public abstract float ElectricityDistanceIntensityFalloff { get; }

    public abstract float ConsumerRequiredAmount { get; }

    public abstract float ConsumerRequiredIntensity { get; }

    public abstract float ReactorRequiredAmount { get; }

    public abstract float ReactorRequiredIntensity { get; }

    public abstract int MaxStructuralIntegrity { get; }

    public abstract int StructuralIntegrityLeakThreshold { get; }

    public abstract float StructuralIntegrityDamageScale { get; }

    public abstract float LeakBaseAmount { get; }

    public abstract float LeakAmountScale { get; }

    public abstract float LeakIntensityScale { get; }

    public abstract float LeakPressureDebtFactor { get; }

    public abstract float SprinklerWaterPerStep { get; }

    public abstract float SprinklerPressureDebtFactor { get; }

    public abstract float AmbientEvaporationPerStep { get; }

    public abstract float HeatEvaporationScale { get; }

    public abstract float EvaporationCoolingScale { get; }

    public abstract float FlowTransferRatio { get; }

    public abstract float FuelFlowTransferRatio { get; }

    public abstract float WaterFlowTransferRatio { get; }

    public abstract float WetElectricityFlowMultiplier { get; }

    public abstract float DilutedFuelElectricityFlowMultiplier { get; }

    public abstract float ElectricWaterIgnitionHeat { get; }

    public abstract float ElectricWaterIgnitionFuelConsumption { get; }

    public abstract float WarmCautionAmount { get; }

    public abstract float WarmCriticalAmount { get; }

    public abstract float DiluteCautionAmount { get; }

    public abstract float DiluteCriticalAmount { get; }

    public abstract float QuenchCautionAmount { get; }

    public abstract float QuenchCriticalAmount { get; }

    public abstract float ConductCautionHeat { get; }

    public abstract float ConductCautionDischarge { get; }

    public abstract float ConductCriticalHeat { get; }

    public abstract float ConductCriticalDischarge { get; }

    public abstract float IgniteCautionHeat { get; }

    public abstract float IgniteCautionFuelConsumption { get; }

    public abstract float IgniteCriticalHeat { get; }

    public abstract float IgniteCriticalFuelConsumption { get; }

    public abstract int RemedyBlockTurns { get; }

    public abstract int HeatShieldSteps { get; }

    public abstract int InventoryCapacityPerRemedy { get; }

    /// <summary>
    /// Presets for junctions with two and three outgoing branches. Each preset's weights line up
    /// with the branches by index.
    /// </summary>
    public abstract IReadOnlyList<JunctionRatioPreset> TwoOutflowJunctionRatios { get; }

    public abstract IReadOnlyList<JunctionRatioPreset> ThreeOutflowJunctionRatios { get; }

    /// <summary>
    /// For a range of 0 to 100, 120 becomes 100 and -3 becomes 0.
    /// </summary>
    public float ClampValue(float value) => Math.Clamp(value, MinValue, MaxValue);

    /// <summary>
    /// Any branch count other than 2 or 3 gets an empty preset list.
    /// </summary>
    public IReadOnlyList<JunctionRatioPreset> JunctionRatios(int branchCount) => branchCount switch
    {
        2 => TwoOutflowJunctionRatios,
        3 => ThreeOutflowJunctionRatios,
        _ => []
    };

    /// <summary>
    /// A carrier's critical level doubles as its structural pressure threshold. Any other enum
    /// value throws.
    /// </summary>
    public float StructuralPressureThreshold(ECarrierType carrier) => carrier switch
    {
        ECarrierType.Fuel => FuelCritical,
        ECarrierType.Water => WaterCritical,
        ECarrierType.Electricity => ElectricityCritical,
        _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
    };

    /// <summary>
    /// Fuel and water have their own transfer ratios; every other quantity, heat included, uses
    /// FlowTransferRatio.
    /// </summary>
    public SurfaceInteractionEffect FlowInteraction(ESurfaceQuantity quantity) => new(
        ESurfaceInteractionVerb.Flow,
        quantity,
        quantity switch
        {
            ESurfaceQuantity.Fuel => FuelFlowTransferRatio,
            ESurfaceQuantity.Water => WaterFlowTransferRatio,
            _ => FlowTransferRatio
        });

    /// <summary>The effect of two quantities meeting on one cell; a <c>null</c> carrier stands for heat.
    /// Nothing happens while either is safe; otherwise the lesser band picks the amount.</summary>
    public SurfaceInteractionEffect SameCellInteraction(ECarrierType? rowCarrier, EBand rowBand, ECarrierType? colCarrier, EBand colBand)
    {
        // The band with the smaller enum value decides, and the critical amounts apply only when
        // that band is Critical.
        var critical = (EBand)Math.Min((int)rowBand, (int)colBand) == EBand.Critical;
        // If either band is safe there is no reaction, whatever the carriers.
        if (rowBand == EBand.Safe || colBand == EBand.Safe)
        {
            return SurfaceInteractionEffect.Hold;
        }

        // The pair is ordered: only the listed row and column combinations react, so Water against
        // Fuel holds. A null column means heat, as in water quenching heat. Conduct is the only
        // case here with a second amount, its discharge.
        return (rowCarrier, colCarrier) switch
        {
            (ECarrierType.Fuel, ECarrierType.Water) => new(ESurfaceInteractionVerb.Dilute, ESurfaceQuantity.Fuel, critical ? DiluteCriticalAmount : DiluteCautionAmount),
            (ECarrierType.Water, null) => new(ESurfaceInteractionVerb.Quench, ESurfaceQuantity.Heat, critical ? QuenchCriticalAmount : QuenchCautionAmount),
            (ECarrierType.Fuel, null) => new(ESurfaceInteractionVerb.Warm, ESurfaceQuantity.Heat, critical ? WarmCriticalAmount : WarmCautionAmount),
            (ECarrierType.Electricity, ECarrierType.Water) => new(ESurfaceInteractionVerb.Conduct, ESurfaceQuantity.Heat,
                critical ? ConductCriticalHeat : ConductCautionHeat, critical ? ConductCriticalDischarge : ConductCautionDischarge),
            _ => SurfaceInteractionEffect.Hold
        };
    }

    /// <summary>Fuel set alight by an ignition source of the given band.</summary>
    public SurfaceInteractionEffect IgnitionInteraction(EBand fuelBand, EBand ignitionBand)
    {
        // If either band is safe, the fuel does not ignite.
        if (fuelBand == EBand.Safe || ignitionBand == EBand.Safe)
        {
            return SurfaceInteractionEffect.Hold;
        }

        // Only two critical bands give the critical heat and fuel consumption. Any mix that
        // includes caution uses the caution pair.
        return fuelBand == EBand.Critical && ignitionBand == EBand.Critical
            ? new(ESurfaceInteractionVerb.Ignite, ESurfaceQuantity.Heat, IgniteCriticalHeat, IgniteCriticalFuelConsumption)
            : new(ESurfaceInteractionVerb.Ignite, ESurfaceQuantity.Heat, IgniteCautionHeat, IgniteCautionFuelConsumption);
    }
}

/// <summary>
/// A named split of a junction's flow; weight i goes to outgoing branch i.
/// </summary>
public sealed record JunctionRatioPreset(string Label, IReadOnlyList<float> Weights);

/// <summary>
/// SecondaryAmount holds the second result of a two-sided effect, such as Conduct's discharge or
/// Ignite's fuel consumption, and is 0 otherwise.
/// </summary>
public sealed record SurfaceInteractionEffect(ESurfaceInteractionVerb Verb, ESurfaceQuantity Quantity, float Amount, float SecondaryAmount = 0f)
{
    /// <summary>
    /// One shared instance with the Hold verb and a zero amount.
    /// </summary>
    public static SurfaceInteractionEffect Hold { get; } = new(ESurfaceInteractionVerb.Hold, ESurfaceQuantity.Heat, 0f);
}

/// <summary>The band of a value against a quantity's caution and critical thresholds.</summary>
public static class SimulationBands
{
    public static EBand Fuel(float value) => Band(value, Balancing.Current.FuelCaution, Balancing.Current.FuelCritical);

    public static EBand Water(float value) => Band(value, Balancing.Current.WaterCaution, Balancing.Current.WaterCritical);

    public static EBand Electricity(float value) => Band(value, Balancing.Current.ElectricityCaution, Balancing.Current.ElectricityCritical);

    public static EBand Heat(float value) => Band(value, Balancing.Current.HeatCaution, Balancing.Current.HeatCritical);

    /// <summary>
    /// Both thresholds are inclusive. For example, with caution 40 and critical 70, a value of 40
    /// is Caution, 69.9 is Caution, and 70 is Critical.
    /// </summary>
    private static EBand Band(float value, float caution, float critical) =>
        value >= critical ? EBand.Critical : value >= caution ? EBand.Caution : EBand.Safe;
}
