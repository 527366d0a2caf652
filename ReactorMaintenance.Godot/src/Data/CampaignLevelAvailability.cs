/*
 * Marks campaign level indices 11 through 17 inclusive as coming soon, and every other index,
 * including negative ones, as available.
 */
namespace ReactorMaintenance.Godot.Data;

public static class CampaignLevelAvailability
{
    private const int c_ComingSoonStartIndex = 11;
    private const int c_ComingSoonEndIndex = 17;

    public static bool IsComingSoon(int index) =>
        index >= c_ComingSoonStartIndex && index <= c_ComingSoonEndIndex;
}
