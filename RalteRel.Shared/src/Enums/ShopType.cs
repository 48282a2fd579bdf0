namespace RalteRel.Shared.Enums
{
    /// <summary>
    /// Identifies the vertical business model a shop operates in.
    /// General (0) is the default.
    /// </summary>
    public enum ShopType
    {
        /// <summary>Default; plain item attributes.</summary>
        General = 0,
        /// <summary>
        /// Values 1 to 12 each have a DomainCatalog profile, and the numbers are explicit so stored
        /// values stay stable.
        /// </summary>
        Pharmacy = 1,
        Grocery = 2,
        MobileElectronics = 3,
        Clothing = 4,
        ShoesAccessories = 5,
        Cosmetics = 6,
        JewelryGold = 7,
        BakerySweets = 8,
        HouseholdTools = 9,
        AutoParts = 10,
        Library = 11,
        ToysKids = 12,

        /// <summary>
        /// Values from 100 upward are outside the profiled range and have no DomainCatalog entry,
        /// so Find returns null for them. Mobile and Electronics sit apart from MobileElectronics
        /// (3).
        /// </summary>
        Sports = 100,
        Electronics = 101,
        Mobile = 102,
        Office = 103,
        Wholesale = 104
    }
}
