/*
 * Renders the backup settings page, where a user with the "Backup.Run" permission writes a new
 * backup to a chosen folder and restores an existing one. It also lists the backups found in that
 * same folder. On initialization the folder field is filled from the backup service's default, and
 * the list is loaded from it. Creating a backup and restoring one each set a busy flag around a
 * service call and report the outcome through shared message fields. Restore is a two-step flow:
 * choosing a row opens a confirmation dialog, and only typing the exact confirmation phrase
 * enables the call that replaces the current data.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Backup;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Settings;

[Route("/settings/backup")]
public class Backup : ComponentBase
{
    /// <summary>
    /// Both services are injected by the framework before OnInitializedAsync runs, so the default!
    /// initializers are never read.
    /// </summary>
    [Inject] private ILogger<Backup> Logger { get; set; } = default!;
    [Inject] private IBackupService BackupSvc { get; set; } = default!;

    /// <summary>
    /// A single path serves two roles: CreateBackup writes to this folder, and ReloadAsync lists
    /// backups from it. Editing the field therefore also changes which folder the list shows on the
    /// next reload.
    /// </summary>
    private string _destination = string.Empty;
    private bool _includeImages = true;
    /// <summary>
    /// Set only for the duration of CreateBackup; it disables the create button and switches its
    /// label.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Status line shown in the create card. It is written by both CreateBackup and a successful
    /// DoRestore, and null hides it. _messageIsError picks between the alert style and the green
    /// card style.
    /// </summary>
    private string? _message;
    private bool _messageIsError;

    private List<BackupInfo> _backups = new();

    /// <summary>
    /// A non-null value means the restore dialog is open for this backup; setting it back to null
    /// closes the dialog.
    /// </summary>
    private BackupInfo? _restoreCandidate;
    private string _confirmText = string.Empty;
    /// <summary>
    /// True while RestoreAsync runs; it locks the cancel button, the confirm button and
    /// overlay-click cancellation.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Errors from a restore appear inside the dialog, not in _message, so a failed restore leaves
    /// the dialog open with its reason.
    /// </summary>
    private string? _restoreError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "النسخ الاحتياطي — مدير إكس")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // The whole page body is passed as ChildContent of RequirePermission, so none of it
        // renders unless that component lets its content through for the "Backup.Run" code.
        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Backup.Run");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(7, "<div class=\"mx-page-header\"><div><h1 class=\"mx-page-title\">النسخ الاحتياطي</h1>\n            <p style=\"color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;\">\n                احفظ نسخة احتياطية من قاعدة البيانات والصور.\n                ينصح بحفظها على وحدة USB خارجية.\n            </p></div></div>\n\n    ");

            // New backup card
            content.OpenElement(8, "div");
            content.AddAttribute(9, "class", "mx-card");
            content.AddAttribute(10, "style", "margin-bottom: 16px;");
            content.AddMarkupContent(11, "<div class=\"mx-card-title\">إنشاء باكاب جديد</div>\n        ");

            content.OpenElement(12, "div");
            content.AddAttribute(13, "class", "mx-form-field");
            content.AddAttribute(14, "style", "color: var(--mx-navy-950);");
            content.AddMarkupContent(15, "<label>مسار الحفظ</label>\n            ");
            content.OpenElement(16, "input");
            content.AddAttribute(17, "type", "text");
            content.AddAttribute(18, "class", "mx-auth-input");
            content.AddAttribute(19, "dir", "ltr");
            content.AddAttribute(20, "value", BindConverter.FormatValue(_destination));
            // The binder updates _destination on every keystroke. The backup list is not refreshed
            // until the reload button is pressed or a backup succeeds.
            content.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, value => { _destination = value; }, _destination));
            // Tells the renderer that this binder owns the value attribute, so the field keeps
            // showing _destination after each update.
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.AddMarkupContent(22, "\n            ");
            content.AddMarkupContent(23, "<div style=\"font-size: 11px; color: var(--mx-steel-500); margin-top: 4px;\">\n                المسار الافتراضي: المستندات / RalteRel / Backups.\n            </div>");
            content.CloseElement();
            content.AddMarkupContent(24, "\n        ");

            content.OpenElement(25, "div");
            content.AddAttribute(26, "class", "mx-form-field");
            content.OpenElement(27, "label");
            content.AddAttribute(28, "style", "display:flex; gap: 8px; align-items:center; cursor: pointer;");
            content.OpenElement(29, "input");
            content.AddAttribute(30, "type", "checkbox");
            content.AddAttribute(31, "checked", BindConverter.FormatValue(_includeImages));
            // The checkbox binder parses the change event as a bool and stores it; the value is
            // read only when CreateBackup builds its options.
            content.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { _includeImages = value; }, _includeImages));
            content.SetUpdatesAttributeName("checked");
            content.CloseElement();
            content.AddMarkupContent(33, "\n                ");
            content.AddMarkupContent(34, "<span>تضمين الصور والمرفقات</span>");
            content.CloseElement();
            content.CloseElement();

            // The error style leaves the inline style empty and relies on the alert class. Success
            // uses a card with a green tint.
            if (_message != null)
            {
                content.OpenElement(35, "div");
                content.AddAttribute(36, "class", _messageIsError ? "mx-auth-alert" : "mx-card");
                content.AddAttribute(37, "style", _messageIsError ? "" : "background: rgba(45,122,74,0.1); color: #B8E6C8; border: 1px solid rgba(45,122,74,0.3);");
                content.AddContent(38, _message);
                content.CloseElement();
            }

            content.OpenElement(39, "div");
            content.AddAttribute(40, "class", "mx-form-actions");
            content.OpenElement(41, "button");
            content.AddAttribute(42, "type", "button");
            content.AddAttribute(43, "class", "mx-button-primary");
            content.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(CreateBackup)));
            // The button is disabled while a backup is running, which prevents a second
            // CreateBackup call from starting during the first.
            content.AddAttribute(45, "disabled", _busy);
            content.AddContent(46, _busy ? "جاري الحفظ…" : "احفظ نسخة احتياطية الآن");
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(47, "\n\n    ");

            // Available backups card
            content.OpenElement(48, "div");
            content.AddAttribute(49, "class", "mx-card");
            content.OpenElement(50, "div");
            content.AddAttribute(51, "class", "mx-card-title");
            content.AddAttribute(52, "style", "display:flex; justify-content:space-between; align-items:center;");
            content.AddMarkupContent(53, "<span>النسخ الاحتياطية المتاحة</span>\n            ");
            content.OpenElement(54, "button");
            content.AddAttribute(55, "type", "button");
            content.AddAttribute(56, "class", "mx-button-secondary");
            content.AddAttribute(57, "style", "font-size: 12px; padding: 4px 10px;");
            // The reload button re-reads the folder currently typed in the path field, not
            // necessarily the one used at startup.
            content.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ReloadAsync)));
            content.AddMarkupContent(59, "↻");
            content.CloseElement();
            content.CloseElement();

            if (_backups.Count == 0)
            {
                content.AddMarkupContent(60, "<div class=\"mx-empty\">لا توجد نسخ احتياطية في هذا المجلد.</div>");
            }
            else
            {
                content.OpenElement(61, "div");
                content.AddAttribute(62, "style", "overflow:auto;");
                content.OpenElement(63, "table");
                content.AddAttribute(64, "class", "mx-table");
                content.AddMarkupContent(65, "<thead><tr><th>التاريخ</th>\n                            <th>اسم الملف</th>\n                            <th>المحل</th>\n                            <th>الحجم</th>\n                            <th>إجراءات</th></tr></thead>\n                    ");
                content.OpenElement(66, "tbody");
                // Each row's restore button is bound through a lambda capturing b. A foreach
                // variable is fresh per iteration, so every button opens the dialog for its own
                // row.
                foreach (var b in _backups)
                {
                    content.OpenElement(67, "tr");
                    content.OpenElement(68, "td");
                    // Invariant culture keeps the date digits and pattern fixed whatever the UI
                    // culture, after converting the stored time to local time.
                    content.AddContent(69, b.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                    content.CloseElement();
                    content.AddMarkupContent(70, "\n                                ");
                    content.OpenElement(71, "td");
                    content.AddAttribute(72, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
                    content.AddContent(73, b.FileName);
                    content.CloseElement();
                    content.AddMarkupContent(74, "\n                                ");
                    content.OpenElement(75, "td");
                    content.AddContent(76, b.ShopName);
                    content.CloseElement();
                    content.AddMarkupContent(77, "\n                                ");
                    content.OpenElement(78, "td");
                    content.AddContent(79, FormatSize(b.SizeBytes));
                    content.CloseElement();
                    content.AddMarkupContent(80, "\n                                ");
                    content.OpenElement(81, "td");
                    content.OpenElement(82, "button");
                    content.AddAttribute(83, "type", "button");
                    content.AddAttribute(84, "class", "mx-button-secondary");
                    content.AddAttribute(85, "style", "font-size: 12px; padding: 4px 10px;");
                    content.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmRestore(b)));
                    content.AddMarkupContent(87, "استعادة");
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();

            // Restore confirmation dialog
            if (_restoreCandidate is not null)
            {
                // The dialog is drawn only while a restore candidate is set. It closes when
                // DoRestore succeeds or when the user cancels while no restore is running.
                content.OpenElement(88, "div");
                content.AddAttribute(89, "class", "mx-overlay");
                // Clicking the dim overlay cancels the restore, like the cancel button, and like it
                // does nothing while a restore runs.
                content.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (!_restoring) _restoreCandidate = null; }));
                content.OpenElement(91, "div");
                content.AddAttribute(92, "class", "mx-dialog");
                content.AddAttribute(93, "style", "max-width: 520px;");
                // Stops clicks inside the dialog from bubbling to the overlay, which would
                // otherwise treat them as a cancel.
                content.AddEventStopPropagationAttribute(94, "onclick", true);
                content.AddMarkupContent(95, "<h2 class=\"mx-dialog-title\">تأكيد الاستعادة</h2>\n                ");
                content.AddMarkupContent(96, "<div class=\"mx-auth-alert\">\n                    تحذير: سيتم استبدال جميع البيانات الحالية بمحتوى الباكاب.\n                    هذا الإجراء لا يمكن التراجع عنه.\n                </div>\n                ");

                content.OpenElement(97, "div");
                content.AddAttribute(98, "style", "font-size: 13px; color: var(--mx-navy-950);");
                content.AddMarkupContent(99, "\n                    الباكاب: ");
                content.OpenElement(100, "b");
                content.AddContent(101, _restoreCandidate.FileName);
                content.CloseElement();
                content.AddMarkupContent(102, " · ");
                content.AddContent(103, _restoreCandidate.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                content.CloseElement();
                content.AddMarkupContent(104, "\n                ");

                content.OpenElement(105, "div");
                content.AddAttribute(106, "class", "mx-form-field");
                content.AddAttribute(107, "style", "color: var(--mx-navy-950);");
                content.AddMarkupContent(108, "<label>اكتب \"أؤكد الاستعادة\" للمتابعة</label>\n                    ");
                content.OpenElement(109, "input");
                content.AddAttribute(110, "type", "text");
                content.AddAttribute(111, "class", "mx-auth-input");
                content.AddAttribute(112, "value", BindConverter.FormatValue(_confirmText));
                // The binder refreshes _confirmText on each keystroke, and each re-render
                // recomputes whether the confirm button is enabled.
                content.AddAttribute(113, "oninput", EventCallback.Factory.CreateBinder(this, value => { _confirmText = value; }, _confirmText));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();

                if (_restoreError != null)
                {
                    content.OpenElement(114, "div");
                    content.AddAttribute(115, "class", "mx-auth-alert");
                    content.AddContent(116, _restoreError);
                    content.CloseElement();
                }

                content.OpenElement(117, "div");
                content.AddAttribute(118, "class", "mx-dialog-actions");
                content.OpenElement(119, "button");
                content.AddAttribute(120, "type", "button");
                content.AddAttribute(121, "class", "mx-button-secondary");
                // Cancel needs no _restoring check of its own, because the disabled attribute
                // below blocks it during a restore.
                content.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _restoreCandidate = null; }));
                content.AddAttribute(123, "disabled", _restoring);
                content.AddMarkupContent(124, "إلغاء");
                content.CloseElement();
                content.AddMarkupContent(125, "\n                    ");
                content.OpenElement(126, "button");
                content.AddAttribute(127, "type", "button");
                content.AddAttribute(128, "class", "mx-button-primary");
                content.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(DoRestore)));
                // Enabled only when the typed text exactly matches the phrase shown in the label.
                // An ordinal comparison is used, so extra spaces or any different character keep
                // the button disabled.
                content.AddAttribute(130, "disabled", _restoring || _confirmText != "أؤكد الاستعادة");
                content.AddContent(131, _restoring ? "جاري الاستعادة…" : "تأكيد الاستعادة");
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The default folder must be set before ReloadAsync, because the list is read from
    /// _destination.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _destination = BackupSvc.GetDefaultBackupFolder();
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        _backups = await BackupSvc.ListBackupsAsync(_destination);
        // This explicit re-render covers calls from OnInitializedAsync and CreateBackup, where the
        // list changes partway through the handler.
        StateHasChanged();
    }

    private async Task CreateBackup()
    {
        // Because the event callback re-renders when the handler first awaits, the disabled button
        // and busy label are visible while the backup runs. The old message is cleared at the same
        // time.
        _busy = true;
        _message = null;
        try
        {
            var result = await BackupSvc.CreateBackupAsync(
                new BackupOptions(_destination, _includeImages));

            // On success the service returns the created backup's details. Its name and formatted
            // size go into the message, and the list is reloaded so the new file appears.
            if (result.Success)
            {
                _message = $"تم بنجاح: {result.Value!.FileName} ({FormatSize(result.Value.SizeBytes)})";
                _messageIsError = false;
                await ReloadAsync();
            }
            else
            {
                // Failure reasons from the service are joined with " · " into one message line.
                _message = string.Join(" · ", result.Errors);
                _messageIsError = true;
            }
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged in full but shown to the user only as a generic
            // error. The finally block clears _busy on every path.
            Logger.LogError(ex, "Backup failed.");
            _message = "حدث خطأ.";
            _messageIsError = true;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Resets the typed phrase and any previous error, so each opening of the dialog starts empty
    /// even when the same backup is chosen again.
    /// </summary>
    private void ConfirmRestore(BackupInfo b)
    {
        _restoreCandidate = b;
        _confirmText = string.Empty;
        _restoreError = null;
    }

    private async Task DoRestore()
    {
        // Guard for a click arriving after the dialog was closed.
        if (_restoreCandidate is null) return;
        _restoring = true;
        _restoreError = null;
        try
        {
            var result = await BackupSvc.RestoreAsync(_restoreCandidate.FilePath);
            // On failure the early return keeps the dialog open and shows the service's errors
            // inside it. The finally block still clears _restoring.
            if (!result.Success)
            {
                _restoreError = string.Join(" · ", result.Errors);
                return;
            }
            // On success the dialog closes and the outcome moves to the page-level message, which
            // tells the user to restart the application.
            _restoreCandidate = null;
            _message = "تمت الاستعادة. أعد تشغيل التطبيق لتفعيل البيانات الجديدة.";
            _messageIsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Restore failed.");
            _restoreError = "حدث خطأ.";
        }
        finally { _restoring = false; }
    }

    /// <summary>
    /// Uses 1024-based units. For example, 512 gives "512 B", 1536 gives 1536 / 1024.0 = 1.5 shown
    /// as "1.5 KB" with one decimal, and 5242880 gives "5.00 MB" with two decimals. The N formats
    /// use the current culture's separators.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:N1} KB";
        return $"{bytes / 1024.0 / 1024.0:N2} MB";
    }
}
