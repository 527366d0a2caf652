/*
 * Returns changed copies of a surface state, built with with-expressions and keyed by carrier
 * type. Adding raises one carrier's amount, while removing zeroes it and restarts that carrier's
 * block counter.
 */
namespace ReactorMaintenance.Simulation;

internal static class SurfaceCarrierMath
{
    /// <summary>
    /// The amount is added without clamping, so a negative amount lowers the field: for example,
    /// Water 2 plus 3 gives 5.
    /// </summary>
    public static SurfaceState AddCarrier(this SurfaceState surface, ECarrierType carrier, float amount) =>
        carrier switch
        {
            ECarrierType.Fuel => surface with { Fuel = surface.Fuel + amount },
            ECarrierType.Water => surface with { Water = surface.Water + amount },
            ECarrierType.Electricity => surface with { Electricity = surface.Electricity + amount },
            _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
        };

    /// <summary>
    /// The block counter is overwritten with the remedy value read from Balancing.Current at call
    /// time, replacing any turns left; other carriers throw.
    /// </summary>
    public static SurfaceState RemoveCarrier(SurfaceState surface, ECarrierType carrier) =>
        carrier switch
        {
            ECarrierType.Fuel => surface with
            {
                Fuel = 0f,
                FuelBlockTurns = Balancing.Current.RemedyBlockTurns
            },
            ECarrierType.Water => surface with
            {
                Water = 0f,
                WaterBlockTurns = Balancing.Current.RemedyBlockTurns
            },
            ECarrierType.Electricity => surface with
            {
                Electricity = 0f,
                ElectricityBlockTurns = Balancing.Current.RemedyBlockTurns
            },
            _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
        };
}
