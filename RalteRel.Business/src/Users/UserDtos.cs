namespace RalteRel.Business.Users;

/// <summary>خلاصه کاربر برای نمایش در لیست (صفحه مدیریت کاربران).</summary>
public sealed record UserListItem(
    Guid Id,
    string FullName,
    string Username,
    string RoleNameAr,
    string RoleNameEn,
    DateTime? LastLoginAt,
    bool IsActive,
    bool IsCurrentUser);

/// <summary>ورودی ایجاد کاربر جدید.</summary>
public sealed record CreateUserRequest(
    string FullName,
    string Username,
    Guid RoleId,
    string Password);

/// <summary>ورودی ویرایش اطلاعات کاربر (بدون رمز عبور — تغییر رمز جداگانه).</summary>
public sealed record UpdateUserRequest(
    Guid UserId,
    string FullName,
    string Username,
    Guid RoleId);
