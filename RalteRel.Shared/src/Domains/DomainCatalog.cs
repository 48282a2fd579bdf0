/*
 * Holds a fixed, in-memory table of per-shop-type profiles. Each profile pairs a ShopType with an
 * icon, an Arabic display name, a starter list of category names, and the extra item attributes
 * that type tracks. Each attribute has a key, a label, a DomainFieldKind and an optional Important
 * flag. Find scans the table in order and returns the first profile whose Type matches.
 */
using System.Collections.Generic;
using System.Linq;
using RalteRel.Shared.Enums;

namespace RalteRel.Shared.Domains
{
    /// <summary>
    /// The kind of value an extra item attribute holds.
    /// </summary>
    public enum DomainFieldKind { Text, Number, Date, YesNo }

    /// <summary>
    /// Profiles exist only for Pharmacy through ToysKids (values 1 to 12), each listed once and in
    /// enum order. Find(ShopType.General), Find(ShopType.Sports) and the other values from 100 up
    /// return null, so callers must handle a missing profile. Keys shared across profiles keep the
    /// same kind everywhere: expiry_date is always Date, weight_g and warranty_months are always
    /// Number, and brand, color, size and material are always Text. Importance varies by profile;
    /// for example, expiry_date is Important for Pharmacy, Grocery and BakerySweets but not for
    /// Cosmetics. Find(ShopType.Clothing) returns a profile with both size and color marked
    /// Important.
    /// </summary>
    public static class DomainCatalog
    {
        /// <summary>The domains displayed in settings, first-run, and item forms.</summary>
        public static readonly IReadOnlyList<DomainProfile> All = new[]
        {
            new DomainProfile(ShopType.Pharmacy, "💊", "الصيدليات والمستلزمات الطبية",
                new[] { "أدوية", "مكملات غذائية", "فيتامينات", "مستحضرات تجميل", "مستلزمات طبية", "رضّاعات وأطفال" },
                new[]
                {
                    new DomainField("expiry_date",           "تاريخ الصلاحية",   DomainFieldKind.Date,   Important: true),
                    new DomainField("batch_number",          "رقم التشغيلة",     DomainFieldKind.Text),
                    new DomainField("manufacturer",          "الشركة المصنّعة",  DomainFieldKind.Text),
                    new DomainField("requires_prescription", "يحتاج روشتة",      DomainFieldKind.YesNo),
                }),

            new DomainProfile(ShopType.Grocery, "🛒", "السوبر ماركت والبقالة",
                new[] { "مأكولات", "مشروبات", "منظفات", "خضار وفاكهة", "ألبان وأجبان", "حلويات وشوكولاتة" },
                new[]
                {
                    new DomainField("expiry_date", "تاريخ الصلاحية", DomainFieldKind.Date, Important: true),
                    new DomainField("brand",       "العلامة التجارية", DomainFieldKind.Text),
                    new DomainField("weight_g",    "الوزن (جم)",       DomainFieldKind.Number),
                }),

            new DomainProfile(ShopType.MobileElectronics, "📱", "الموبايلات والإلكترونيات",
                new[] { "موبايلات", "شاشات", "إكسسوارات", "شواحن وكابلات", "سماعات", "أجهزة منزلية" },
                new[]
                {
                    new DomainField("brand",           "العلامة التجارية", DomainFieldKind.Text, Important: true),
                    new DomainField("model",           "الموديل",           DomainFieldKind.Text),
                    new DomainField("imei",            "IMEI / Serial",     DomainFieldKind.Text),
                    new DomainField("warranty_months", "الضمان (شهر)",      DomainFieldKind.Number),
                    new DomainField("color",           "اللون",             DomainFieldKind.Text),
                }),

            new DomainProfile(ShopType.Clothing, "👕", "الملابس والأقمشة",
                new[] { "رجالي", "حريمي", "أطفال", "ملابس داخلية", "أقمشة", "إكسسوارات" },
                new[]
                {
                    new DomainField("size",     "المقاس",  DomainFieldKind.Text, Important: true),
                    new DomainField("color",    "اللون",   DomainFieldKind.Text, Important: true),
                    new DomainField("season",   "الموسم",  DomainFieldKind.Text),
                    new DomainField("material", "الخامة",  DomainFieldKind.Text),
                }),

            new DomainProfile(ShopType.ShoesAccessories, "👟", "الأحذية والإكسسوارات",
                new[] { "رجالي", "حريمي", "أطفال", "شنط", "إكسسوارات" },
                new[]
                {
                    new DomainField("size",     "المقاس",  DomainFieldKind.Text, Important: true),
                    new DomainField("color",    "اللون",   DomainFieldKind.Text, Important: true),
                    new DomainField("material", "الخامة",  DomainFieldKind.Text),
                    new DomainField("brand",    "العلامة التجارية", DomainFieldKind.Text),
                }),

            new DomainProfile(ShopType.Cosmetics, "💄", "العطور والكوزماتيك",
                new[] { "عطور", "مكياج", "عناية بالشعر", "عناية بالبشرة", "أدوات تجميل" },
                new[]
                {
                    new DomainField("brand",      "العلامة التجارية", DomainFieldKind.Text, Important: true),
                    new DomainField("volume_ml",  "الحجم (مل)",       DomainFieldKind.Number),
                    new DomainField("expiry_date","تاريخ الصلاحية",  DomainFieldKind.Date),
                    new DomainField("origin",     "بلد المنشأ",        DomainFieldKind.Text),
                }),

            new DomainProfile(ShopType.JewelryGold, "💎", "الذهب والمجوهرات",
                new[] { "ذهب عيار ٢١", "ذهب عيار ١٨", "فضة", "ألماظ", "إكسسوارات" },
                new[]
                {
                    new DomainField("karat",       "العيار",       DomainFieldKind.Text,   Important: true),
                    new DomainField("weight_g",    "الوزن (جم)",   DomainFieldKind.Number, Important: true),
                    new DomainField("workmanship", "المصنعية",     DomainFieldKind.Number),
                    new DomainField("stone",       "الحجر / الفص",  DomainFieldKind.Text),
                }),

            new DomainProfile(ShopType.BakerySweets, "🥐", "المخابز والحلواني",
                new[] { "مخبوزات", "حلويات شرقية", "حلويات غربية", "تورتات", "شوكولاتة" },
                new[]
                {
                    new DomainField("expiry_date",  "تاريخ الصلاحية", DomainFieldKind.Date, Important: true),
                    new DomainField("weight_g",     "الوزن (جم)",      DomainFieldKind.Number),
                    new DomainField("contains_nuts","يحتوي مكسرات",    DomainFieldKind.YesNo),
                }),

            new DomainProfile(ShopType.HouseholdTools, "🏠", "الأدوات المنزلية",
                new[] { "أواني", "أدوات مطبخ", "تنظيف", "ديكور", "كهربائيات صغيرة" },
                new[]
                {
                    new DomainField("brand",           "العلامة التجارية", DomainFieldKind.Text),
                    new DomainField("material",        "الخامة",           DomainFieldKind.Text),
                    new DomainField("warranty_months", "الضمان (شهر)",     DomainFieldKind.Number),
                }),

            new DomainProfile(ShopType.AutoParts, "🔧", "قطع الغيار",
                new[] { "قطع محرك", "قطع كهرباء", "فلاتر", "زيوت", "إطارات وعجلات" },
                new[]
                {
                    new DomainField("part_number",       "رقم القطعة",     DomainFieldKind.Text, Important: true),
                    new DomainField("compatible_models", "موديلات متوافقة", DomainFieldKind.Text, Important: true),
                    new DomainField("brand",             "العلامة التجارية", DomainFieldKind.Text),
                }),

            new DomainProfile(ShopType.Library, "📚", "المكتبات والقرطاسية",
                new[] { "كتب مدرسية", "روايات وقصص", "أدوات مكتبية", "أدوات رسم", "ألعاب تعليمية" },
                new[]
                {
                    new DomainField("author",    "المؤلف",  DomainFieldKind.Text),
                    new DomainField("publisher", "الناشر",  DomainFieldKind.Text),
                    new DomainField("isbn",      "ISBN",    DomainFieldKind.Text),
                }),

            new DomainProfile(ShopType.ToysKids, "🧸", "الألعاب وأدوات الأطفال",
                new[] { "ألعاب", "رضّاعات", "عربيات", "ملابس أطفال", "حفّاضات" },
                new[]
                {
                    new DomainField("age_range", "الفئة العمرية", DomainFieldKind.Text, Important: true),
                    new DomainField("brand",     "العلامة التجارية", DomainFieldKind.Text),
                    new DomainField("material",  "الخامة",           DomainFieldKind.Text),
                }),

        };

        /// <summary>Returns the profile for a given <see cref="ShopType"/>, or null if not yet profiled.</summary>
        public static DomainProfile? Find(ShopType type)
            => All.FirstOrDefault(p => p.Type == type);
    }
}
