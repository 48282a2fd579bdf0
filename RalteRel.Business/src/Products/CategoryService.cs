/*
 * Manages a category hierarchy through the EF Core context. Reads return categories with their
 * product counts, either as a flat list or assembled into a tree in memory. Create, update, delete
 * and move validate their input first and report problems as Result failures instead of throwing.
 * Each write path ends with a single SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Data;

namespace RalteRel.Business.Products;

public sealed class CategoryService : ICategoryService
{
    private readonly RalteRelDbContext _db;
    private readonly ILogger<CategoryService> _logger;

    public CategoryService(RalteRelDbContext db, ILogger<CategoryService> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<List<CategoryTreeNode>> GetTreeAsync(CancellationToken ct = default)
    {
        // The tree is built from the flat list by adding child nodes to their parents' Children
        // lists, so one pass links every depth. For example, with A as a root, B under A with
        // order 2 and C under A with order 1, A.Children becomes [C, B] and the result is [A].
        var flat = await GetFlatAsync(ct);
        var byParent = flat.Where(n => n.ParentId.HasValue)
                           .GroupBy(n => n.ParentId!.Value)
                           .ToDictionary(g => g.Key, g => g.OrderBy(c => c.DisplayOrder).ThenBy(c => c.NameAr).ToList());

        foreach (var node in flat)
        {
            if (byParent.TryGetValue(node.Id, out var kids))
                node.Children.AddRange(kids);
        }
        // A node whose ParentId matches no loaded row is not a root and is attached to no parent,
        // so it appears nowhere in the result.
        return flat.Where(n => n.ParentId == null)
                   .OrderBy(n => n.DisplayOrder).ThenBy(n => n.NameAr)
                   .ToList();
    }

    public async Task<List<CategoryTreeNode>> GetFlatAsync(CancellationToken ct = default)
    {
        // The product count is a correlated subquery inside the projection, so names and counts
        // come back in one query. It counts only products assigned directly to the category, not
        // those in its subcategories.
        var rows = await _db.Categories.AsNoTracking()
            .Select(c => new
            {
                c.Id, c.ParentId, c.NameAr, c.Name, c.ColorHex, c.Icon, c.DisplayOrder,
                Count = _db.Products.Count(p => p.CategoryId == c.Id),
            })
            .ToListAsync(ct);

        // Every node starts with its own empty Children list, which GetTreeAsync fills later.
        return rows.Select(r => new CategoryTreeNode(
            r.Id, r.ParentId, r.NameAr, r.Name, r.ColorHex, r.Icon, r.DisplayOrder, r.Count,
            new List<CategoryTreeNode>())).ToList();
    }

    public async Task<Result<Guid>> CreateAsync(CreateCategoryRequest req, CancellationToken ct = default)
    {
        var errors = ValidateBasic(req.NameAr, req.Name);
        // The parent is checked only when a ParentId is supplied. Its error is added to the name
        // errors, so the caller gets all problems at once.
        if (req.ParentId is Guid pid && !await _db.Categories.AsNoTracking().AnyAsync(c => c.Id == pid, ct))
            errors.Add("التصنيف الأب غير موجود.");
        if (errors.Count > 0) return Result<Guid>.Fail(errors);

        var entity = new Category
        {
            NameAr       = req.NameAr.Trim(),
            Name         = req.Name.Trim(),
            ParentId     = req.ParentId,
            ColorHex     = string.IsNullOrWhiteSpace(req.ColorHex) ? null : req.ColorHex.Trim(),
            Icon         = string.IsNullOrWhiteSpace(req.Icon) ? null : req.Icon.Trim(),
            DisplayOrder = req.DisplayOrder
        };
        _db.Categories.Add(entity);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Category {Name} created.", entity.NameAr);
        // The new Id is read only after the save completes.
        return Result<Guid>.Ok(entity.Id);
    }

    public async Task<Result> UpdateAsync(UpdateCategoryRequest req, CancellationToken ct = default)
    {
        var errors = ValidateBasic(req.NameAr, req.Name);
        if (errors.Count > 0) return Result.Fail(errors);

        // The entity is loaded with tracking, so the assignments below are written by
        // SaveChangesAsync. ParentId is not changed here; only MoveAsync changes it.
        var entity = await _db.Categories.FirstOrDefaultAsync(x => x.Id == req.Id, ct);
        if (entity is null) return Result.Fail("التصنيف غير موجود.");

        entity.NameAr       = req.NameAr.Trim();
        entity.Name         = req.Name.Trim();
        entity.ColorHex     = string.IsNullOrWhiteSpace(req.ColorHex) ? null : req.ColorHex.Trim();
        entity.Icon         = string.IsNullOrWhiteSpace(req.Icon) ? null : req.Icon.Trim();
        entity.DisplayOrder = req.DisplayOrder;

        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var entity = await _db.Categories.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Result.Fail("التصنيف غير موجود.");

        // Products are checked before child categories. A category that has both reports only its
        // product count.
        var productCount = await _db.Products.AsNoTracking().CountAsync(p => p.CategoryId == id, ct);
        if (productCount > 0) return Result.Fail($"هذا التصنيف يحتوي على {productCount} منتج. انقلهم أولاً.");

        var childCount = await _db.Categories.AsNoTracking().CountAsync(x => x.ParentId == id, ct);
        if (childCount > 0) return Result.Fail($"هذا التصنيف يحتوي على {childCount} تصنيف فرعي. احذفهم أولاً.");

        _db.Categories.Remove(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    public async Task<Result> MoveAsync(Guid id, Guid? newParentId, CancellationToken ct = default)
    {
        // When newParentId is null, this comparison is false, so moving a category to the root
        // passes this check.
        if (id == newParentId) return Result.Fail("لا يمكن جعل التصنيف ابناً لنفسه.");

        var entity = await _db.Categories.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Result.Fail("التصنيف غير موجود.");

        if (newParentId is Guid pid)
        {
            var parent = await _db.Categories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == pid, ct);
            if (parent is null) return Result.Fail("التصنيف الأب غير موجود.");

            // منع الحلقات: تأكد أن pid ليس فرعاً للعنصر
            var cur = parent.ParentId;
            // The loop walks upward from the new parent's parent, one query per ancestor, and
            // stops at a root. For example, in the chain X > Y > Z, moving X under Z visits Y and
            // then X, and the move fails.
            while (cur is Guid gid)
            {
                if (gid == id) return Result.Fail("لا يمكن نقل التصنيف لداخل أحد فروعه.");
                cur = await _db.Categories.AsNoTracking()
                    .Where(x => x.Id == gid).Select(x => x.ParentId).FirstOrDefaultAsync(ct);
            }
        }

        entity.ParentId = newParentId;
        await _db.SaveChangesAsync(ct);
        return Result.Ok();
    }

    /// <summary>
    /// Each name is checked independently, so the result can hold zero, one or two errors. The
    /// 120-character limit is tested on the untrimmed input, while the stored values are trimmed.
    /// </summary>
    private static List<string> ValidateBasic(string nameAr, string name)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(nameAr)) errors.Add("الاسم بالعربية مطلوب.");
        else if (nameAr.Length > 120) errors.Add("الاسم بالعربية يجب ألا يتجاوز 120 حرفاً.");

        if (string.IsNullOrWhiteSpace(name)) errors.Add("الاسم بالإنجليزية مطلوب.");
        else if (name.Length > 120) errors.Add("الاسم بالإنجليزية يجب ألا يتجاوز 120 حرفاً.");
        return errors;
    }
}
