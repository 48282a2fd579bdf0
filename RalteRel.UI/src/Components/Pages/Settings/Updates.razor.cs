/*
 * Settings page that shows the app's version and update status, lets the user check for an update,
 * and lets them download and install it. The markup is built by hand in a render tree. Checking
 * and downloading both go through the injected IUpdateService and write to four shared fields that
 * BuildPage reads on each render. A check runs once when the page opens and again on each click of
 * the check button. Installing has to run in order: download the installer, show a status message,
 * launch the installer, then shut down the application.
 */
using System.Globalization;
using RalteRel.Business.Updates;
using RalteRel.UI.Components.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace RalteRel.UI.Components.Pages.Settings;

/// <summary>
/// The component is routed directly at this path, and the render tree is built in code instead of
/// from markup.
/// </summary>
[Route("/settings/updates")]
public class Updates : ComponentBase
{
    [Inject] IUpdateService UpdateSvc { get; set; } = default!;
    [Inject] ILogger<Updates> Logger { get; set; } = default!;

    /// <summary>
    /// Null until the first check succeeds; while it is null, the card shows only the checking
    /// placeholder.
    /// </summary>
    UpdateInfo? _info;
    /// <summary>
    /// Non-null only during or after a download; CheckAsync clears it so the progress bar
    /// disappears.
    /// </summary>
    DownloadProgress? _downloadProgress;
    string? _status;
    /// <summary>
    /// True while a check or download runs; it disables both buttons and switches their labels.
    /// </summary>
    bool _busy;

    /// <summary>
    /// The page title is always rendered; everything else is passed to RequirePermission as a child
    /// fragment with the code Settings.Edit.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "التحديثات — مدير إكس")));
        builder.CloseComponent();

        builder.OpenComponent<RequirePermission>(3);
        builder.AddComponentParameter(4, "Code", "Settings.Edit");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildPage);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers restart at 0 because this fragment is diffed separately from
    /// BuildRenderTree. Each branch keeps its own fixed numbers so the diff can match elements
    /// between renders.
    /// </summary>
    void BuildPage(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0,
            "<div class=\"mx-page-header\"><div><h1 class=\"mx-page-title\">التحديثات</h1>" +
            "<p style=\"color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;\">" +
            "مدير إكس يفحص الخادم تلقائياً لو في إصدار أحدث. تقدر تنزّل التحديث وقت ما تحب." +
            "</p></div></div>");

        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "mx-card");
        b.AddAttribute(3, "style", "max-width: 720px;");

        if (_info is null)
        {
            b.AddMarkupContent(4, "<div class=\"mx-empty\">جاري الفحص…</div>");
        }
        else
        {
            // Current version and last check time
            b.OpenElement(5, "div");
            b.AddAttribute(6, "style", "display:grid; grid-template-columns: 1fr 1fr; gap: 16px;");

            b.OpenElement(7, "div");
            b.AddMarkupContent(8, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">الإصدار الحالي</div>");
            b.OpenElement(9, "div");
            b.AddAttribute(10, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700;");
            b.AddContent(11, _info.CurrentVersion);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(12, "div");
            b.AddMarkupContent(13, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">آخر فحص</div>");
            b.OpenElement(14, "div");
            // CheckedAt is converted to local time and given a fixed invariant format, e.g.
            // 2024-03-05 14:07, so the output does not depend on the culture.
            b.AddContent(15, _info.CheckedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();

            // Update availability banner
            string background = _info.IsUpdateAvailable ? "rgba(212,175,55,0.1)" : "rgba(45,122,74,0.1)";
            string color = _info.IsUpdateAvailable ? "var(--mx-gold-500)" : "#B8E6C8";
            b.OpenElement(16, "div");
            b.AddAttribute(17, "style",
                $"margin-top: 16px; padding: 12px; border-radius: var(--mx-radius-md); background: {background}; color: {color};");
            if (_info.IsUpdateAvailable)
            {
                b.OpenElement(18, "strong");
                b.AddMarkupContent(19, "تحديث متاح: ");
                b.AddContent(20, _info.AvailableVersion);
                b.CloseElement();
                if (_info.Mandatory)
                {
                    b.AddMarkupContent(21, "<span style=\"color: #FF6B6B; margin-inline-start: 8px;\">(إجباري)</span>");
                }
            }
            else
            {
                b.AddMarkupContent(22, "<span>أنت على آخر إصدار.</span>");
            }
            b.CloseElement();

            // Release notes
            if (_info.IsUpdateAvailable && !string.IsNullOrWhiteSpace(_info.ReleaseNotes))
            {
                b.OpenElement(23, "div");
                b.AddAttribute(24, "style", "margin-top: 12px;");
                b.AddMarkupContent(25, "<div style=\"color: var(--mx-steel-400); font-size: 12px; margin-bottom: 6px;\">ملاحظات الإصدار</div>");
                b.OpenElement(26, "div");
                b.AddAttribute(27, "style", "background: var(--mx-paper-50); padding: 12px; border-radius: 8px; white-space: pre-wrap; font-size: 13px;");
                b.AddContent(28, _info.ReleaseNotes);
                b.CloseElement();
                b.CloseElement();
            }

            // Download progress
            if (_downloadProgress is not null)
            {
                b.OpenElement(29, "div");
                b.AddAttribute(30, "style", "margin-top: 16px;");

                b.OpenElement(31, "div");
                b.AddAttribute(32, "style", "font-size: 12px; color: var(--mx-steel-400); margin-bottom: 4px;");
                // When PercentComplete has a value, the label shows the percent and received/total
                // sizes; otherwise it shows only the byte count received so far.
                if (_downloadProgress.PercentComplete is double percent)
                {
                    b.OpenElement(33, "span");
                    b.AddContent(34, $"{percent:F0}% — {Format(_downloadProgress.BytesReceived)} / {Format(_downloadProgress.TotalBytes)}");
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(35, "span");
                    b.AddContent(36, Format(_downloadProgress.BytesReceived));
                    b.AddContent(37, " downloaded");
                    b.CloseElement();
                }
                b.CloseElement();

                b.OpenElement(38, "div");
                b.AddAttribute(39, "style", "height: 8px; background: var(--mx-paper-100); border-radius: 999px; overflow: hidden;");
                b.OpenElement(40, "div");
                // Unknown progress defaults to 0, so the bar is empty. The invariant culture keeps
                // a dot separator, e.g. 42.5 gives "42.5%", because a comma would be invalid CSS.
                string width = _downloadProgress.PercentComplete.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
                b.AddAttribute(41, "style", "height: 100%; background: var(--mx-gold-500); width: " + width + "%;");
                b.CloseElement();
                b.CloseElement();

                b.CloseElement();
            }

            if (_status is not null)
            {
                b.OpenElement(42, "div");
                b.AddAttribute(43, "class", "mx-auth-alert");
                b.AddAttribute(44, "style", "margin-top: 12px;");
                b.AddContent(45, _status);
                b.CloseElement();
            }

            // Actions
            b.OpenElement(46, "div");
            b.AddAttribute(47, "class", "mx-form-actions");

            b.OpenElement(48, "button");
            b.AddAttribute(49, "type", "button");
            b.AddAttribute(50, "class", "mx-button-secondary");
            b.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
            // Both buttons share _busy, so neither can start while a check or download is running.
            b.AddAttribute(52, "disabled", _busy);
            b.AddContent(53, _busy ? "جاري الفحص…" : "فحص الآن");
            b.CloseElement();

            if (_info.IsUpdateAvailable)
            {
                b.OpenElement(54, "button");
                b.AddAttribute(55, "type", "button");
                b.AddAttribute(56, "class", "mx-button-primary");
                b.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAndInstallAsync));
                b.AddAttribute(58, "disabled", _busy);
                b.AddContent(59, _busy ? "جاري التنزيل…" : "تنزيل وتثبيت");
                b.CloseElement();
            }

            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Blazor renders once while this task is pending, showing the placeholder, and again after it
    /// completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => await CheckAsync();

    /// <summary>
    /// Clears the old status and progress before fetching. If the call throws, _info keeps its
    /// previous value and the warning text goes into _status.
    /// </summary>
    async Task CheckAsync()
    {
        _busy = true;
        _status = null;
        _downloadProgress = null;
        try
        {
            _info = await UpdateSvc.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Update check failed in UI.");
            _status = "تعذّر التواصل مع خادم التحديثات. حاول لاحقاً.";
        }
        finally
        {
            _busy = false;
        }
    }

    async Task DownloadAndInstallAsync()
    {
        // Guards against running without update info, even though the install button is only
        // rendered when an update is available.
        if (_info is null || !_info.IsUpdateAvailable) return;

        _busy = true;
        _status = null;
        // A non-null progress value is set up front so the progress section appears as soon as the
        // handler first renders.
        _downloadProgress = new DownloadProgress(0, null);

        try
        {
            // Each report replaces _downloadProgress and asks for a render through InvokeAsync, so
            // StateHasChanged runs on the renderer's dispatcher whatever thread reports.
            var progress = new Progress<DownloadProgress>(p =>
            {
                _downloadProgress = p;
                InvokeAsync(StateHasChanged);
            });

            string path = await UpdateSvc.DownloadInstallerAsync(_info, progress);
            _status = "بدأ التثبيت — البرنامج هيقفل وتفتح نافذة التثبيت تلقائياً.";
            // The handler renders only when it ends, so the message is drawn here, before the wait.
            StateHasChanged();

            await Task.Delay(800); // let the user read the message
            await UpdateSvc.LaunchInstallerAsync(path);

            // The delay gives the launched installer time to start before the WPF application is
            // shut down.
            await Task.Delay(1500);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Download/install failed.");
            _status = "فشل التحديث: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Null gives a dash. At 1 MB or more the value is shown in MB with one decimal, e.g. 1,572,864
    /// bytes gives "1.5 MB". Below that, integer division gives whole KB, e.g. 512,000 bytes gives
    /// "500 KB".
    /// </summary>
    static string Format(long? bytes)
    {
        if (bytes is null) return "—";
        double mb = bytes.Value / 1024d / 1024d;
        return mb >= 1 ? $"{mb:F1} MB" : $"{(bytes.Value / 1024)} KB";
    }
}
