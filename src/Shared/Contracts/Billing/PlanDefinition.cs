/*
 * Describes a billing plan: its code, display name, price label, included device count and feature
 * flags, plus an optional numeric monthly price set through an initializer.
 */
namespace Shared.Contracts.Billing;

public sealed record PlanDefinition(
    PlanCode Code,
    string Name,
    string PriceLabel,
    int IncludedDesktopDevices,
    bool IncludesTeamDashboard,
    bool IncludesPrioritySupport,
    bool IsRecommended)
{
    /// <summary>Monthly USD price, or <c>null</c> when the plan is custom-priced (Enterprise).</summary>
    public decimal? MonthlyPriceUsd { get; init; }

    /// <summary>
    /// Returns four plans in a fixed order. Each PriceLabel is typed separately from its decimal
    /// constant, so a price change must update both. Enterprise leaves MonthlyPriceUsd null and
    /// uses int.MaxValue for devices.
    /// </summary>
    public static IReadOnlyList<PlanDefinition> CreateDefaults()
    {
        const decimal StarterPriceUsd = 9m;
        const decimal ProPriceUsd = 19m;
        const decimal TeamPriceUsd = 49m;
        return
        [
            new(PlanCode.Starter, "Starter", "$9/mo", 1, false, false, false)
            {
                MonthlyPriceUsd = StarterPriceUsd,
            },
            new(PlanCode.Pro, "Pro", "$19/mo", 3, true, true, true)
            {
                MonthlyPriceUsd = ProPriceUsd,
            },
            new(PlanCode.Team, "Team", "$49/mo", 10, true, true, false)
            {
                MonthlyPriceUsd = TeamPriceUsd,
            },
            new(PlanCode.Enterprise, "Enterprise", "Contact sales", int.MaxValue, true, true, false),
        ];
    }
}
