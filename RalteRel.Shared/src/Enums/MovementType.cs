namespace RalteRel.Shared.Enums
{
    /// <summary>
    /// Records why stock moved.
    /// </summary>
    public enum MovementType
    {
        /// <summary>
        /// Return covers goods coming back, and Adjustment covers manual count corrections.
        /// </summary>
        Sale,
        Purchase,
        Return,
        Transfer,
        Adjustment
    }
}
