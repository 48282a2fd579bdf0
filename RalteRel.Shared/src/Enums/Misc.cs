namespace RalteRel.Shared.Enums
{
    /// <summary>
    /// What a discount targets. AllProducts is a blanket discount across
    /// every item in the bill.
    /// </summary>
    public enum DiscountAppliesTo
    {
        /// <summary>
        /// Item and Category narrow the target. AllProducts applies the discount to every line in
        /// the bill.
        /// </summary>
        Item,
        Category,
        AllProducts
    }

    /// <summary>
    /// How a discount is computed.
    /// </summary>
    public enum DiscountType
    {
        PercentOff,
        AmountOff,
        /// <summary>
        /// BuyXGetY carries no rate or amount of its own, so it needs extra quantities stored
        /// alongside it.
        /// </summary>
        BuyXGetY
    }

    /// <summary>
    /// The state of a fiscal period.
    /// </summary>
    public enum FiscalPeriodStatus
    {
        /// <summary>
        /// Closed and Locked are distinct states, so code checking for a finished period should not
        /// test for Closed alone.
        /// </summary>
        Open,
        Closed,
        Locked
    }

    /// <summary>
    /// Which client action produced an audit-log entry.
    /// </summary>
    public enum AuditActionType
    {
        /// <summary>
        /// Login and Logout are session events and are not tied to any entity, unlike the other
        /// actions.
        /// </summary>
        Create,
        Update,
        Delete,
        Restore,
        Login,
        Logout
    }

    /// <summary>
    /// Whether a loyalty transaction earns or redeems points.
    /// </summary>
    public enum LoyaltyTransactionType
    {
        Earn,
        Redeem
    }
}
