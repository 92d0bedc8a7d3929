namespace ShopkeeperRules;

/// <summary>One reading of all settings, kept until a setting changes.</summary>
internal sealed class ShopRules
{
    internal ShopRules(EnforcementRules enforcement, AppraisalRules appraisal)
    {
        Enforcement = enforcement;
        Appraisal = appraisal;
    }

    internal EnforcementRules Enforcement { get; }
    internal AppraisalRules Appraisal { get; }
}
