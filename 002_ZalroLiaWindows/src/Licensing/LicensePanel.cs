/*
 * Loads and checks the embedded sales and distribution settings once per process, and shows a WPF
 * panel that displays licence status and runs trial start, request export and licence import.
 * CommercialIdentity.Current reads a JSON manifest resource and checks it against the vendor trust
 * profile and the presence of an embedded consumer EULA. If anything fails, it falls back to an
 * "invalid" identity. LicensePanel builds its controls in the constructor, and Refresh then pulls
 * a snapshot from the licence service to update the text, button enablement and trial visibility.
 * A one-second dispatcher timer repeats Refresh while the control is loaded. Every button routes
 * through one click handler that refreshes after success and shows any exception in a message box.
 */
using ZalroLia.Core.Licensing;
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalroLia.Windows.Licensing;

/// <summary>
/// Record shaped like the JSON manifest; the last two parameters have defaults, so a manifest may
/// omit them.
/// </summary>
internal sealed record CommercialIdentity(
    string DistributionMode,
    string SellerLegalName,
    string SellerDisplayName,
    string ProductDisplayName,
    string SupportEmail,
    string TermsVersion,
    string ConsumerEulaFile,
    bool SalesGateAcknowledged,
    System.Collections.Immutable.ImmutableArray<string> ApprovedPublisherCertificateSha256,
    string OfflineUnknownRevocationPolicy,
    string CodeSigningPolicy = "required",
    string SellerIdentityMode = "legal")
{
    /// <summary>
    /// Evaluated once when the type initializes; because TryRead catches every exception, reading
    /// Current never throws.
    /// </summary>
    internal static CommercialIdentity Current { get; } = TryRead();

    private static CommercialIdentity TryRead()
    {
        try { return Read(); }
        catch (Exception)
        {
            // Fallback identity with mode "invalid", so ValidatePolicy would reject it, an empty
            // (not default) hash list, and the strict revocation option.
            return new("invalid", null, null, "桌跃 · ZalroLia", null, null, null, false,
                System.Collections.Immutable.ImmutableArray<string>.Empty, "strict");
        }
    }
    private static CommercialIdentity Read()
    {
        // If the resource is missing, this throws, and TryRead turns that into the fallback
        // identity.
        using var stream = typeof(CommercialIdentity).Assembly.GetManifestResourceStream("ZalroLia.CommercialIdentity.json")
                           ?? throw new InvalidDataException("发行缺少个人销售身份配置。");
        using var memory = new MemoryStream();
        // Buffers the resource into a byte array for LicenseJson.Read, which is called with 32 *
        // 1024 = 32768 as its second argument, the same figure Import uses as its file size
        // ceiling.
        stream.CopyTo(memory);
        var identity = LicenseJson.Read<CommercialIdentity>(memory.ToArray(), 32 * 1024);
        // Any failure here propagates to TryRead.
        Validate(identity, VendorLicenseTrust.DistributionProfile, HasConsumerEula);
        return identity;
    }
    /// <summary>
    /// Opens the resource again on each read; true only for a present resource of 1 to 4,194,304
    /// bytes inclusive, so an empty resource counts as absent.
    /// </summary>
    internal static bool HasConsumerEula
    {
        get
        {
            using var stream = typeof(CommercialIdentity).Assembly.GetManifestResourceStream("ZalroLia.Legal.ConsumerEula");
            return stream is not null && stream.Length is > 0 and <= 4 * 1024 * 1024;
        }
    }
    /// <summary>
    /// The trust profile and EULA flag are passed in rather than read here, so an identity can be
    /// checked against any combination.
    /// </summary>
    internal static void Validate(CommercialIdentity identity, string trustProfile, bool hasConsumerEula)
    {
        ValidatePolicy(identity);
        // Exact string comparison; for example, a "development" manifest in a build whose profile
        // is "production" throws.
        if (trustProfile != identity.DistributionMode)
        {
            throw new InvalidDataException("销售身份与厂商信任环境不一致。");
        }
        // In brand mode the display name is the seller name that must pass the production checks;
        // in legal mode it is the legal name.
        var name = identity.SellerIdentityMode == "brand" ? identity.SellerDisplayName : identity.SellerLegalName;
        if (identity.DistributionMode == "production"
            && (!identity.SalesGateAcknowledged
                || new[] { name, identity.ProductDisplayName, identity.SupportEmail, identity.TermsVersion, identity.ConsumerEulaFile }
                    .Any(value => string.IsNullOrWhiteSpace(value) || System.Text.RegularExpressions.Regex.IsMatch(
                        value, "待确认|占位|placeholder|TODO", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                || !System.Text.RegularExpressions.Regex.IsMatch(
                    identity.SupportEmail, @"^[^\s@]+@[^\s@]+\.[^\s@]+$",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant)
                || !hasConsumerEula
                || identity.CodeSigningPolicy == "required" && identity.ApprovedPublisherCertificateSha256.IsEmpty))
        {
            throw new InvalidDataException("发行品牌/身份、使用许可、签名策略或生产信任未确认。");
        }
    }
    internal static void ValidatePolicy(CommercialIdentity identity)
    {
        // Rules for every mode: each enumerated string must match exactly, and brand mode requires
        // a null legal name. The hash array must be initialized before it is enumerated, and the
        // short-circuit order keeps a default array from reaching Any or Distinct. Each hash must
        // pass LicensePolicy.IsHash, no hash may repeat under ordinal comparison, and unsigned
        // builds must list no hashes.
        if (identity.DistributionMode is not ("development" or "production")
            || identity.SellerIdentityMode is not ("legal" or "brand")
            || identity.SellerIdentityMode == "brand" && identity.SellerLegalName is not null
            || identity.CodeSigningPolicy is not ("unsigned" or "required")
            || identity.OfflineUnknownRevocationPolicy is not ("signed-manifest" or "strict")
            || identity.ApprovedPublisherCertificateSha256.IsDefault
            || identity.ApprovedPublisherCertificateSha256.Any(hash => !LicensePolicy.IsHash(hash))
            || identity.ApprovedPublisherCertificateSha256.Distinct(StringComparer.Ordinal).Count() != identity.ApprovedPublisherCertificateSha256.Length
            || identity.CodeSigningPolicy == "unsigned" && !identity.ApprovedPublisherCertificateSha256.IsEmpty)
        {
            throw new InvalidDataException("发行身份配置无效。");
        }
    }
}

internal sealed class LicensePanel : System.Windows.Controls.UserControl
{
    private readonly ILicenseService service;
    /// <summary>
    /// When this is null, Refresh disables every action button, and Engine() throws with the
    /// service's own description.
    /// </summary>
    private readonly LicenseEngine? engine;
    /// <summary>
    /// Started on Loaded and stopped on Unloaded or by StopRefreshing.
    /// </summary>
    private readonly DispatcherTimer refreshTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
    private readonly TextBlock statusTitle = new()
    {
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 8)
    };
    private readonly TextBlock statusDetails = new()
    {
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 22
    };
    private readonly TextBlock actionResult = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };
    private readonly Expander recoveryPanel = new()
    {
        Header = "授权恢复",
        Margin = new Thickness(0, 12, 0, 0)
    };
    internal const string AuthorizationImportedMessage = "授权文件已导入，请查看下方授权状态和有效期。";
    /// <summary>
    /// Each button created by AddButton, paired with whether it needs an existing licence; Refresh
    /// sets their enablement from this.
    /// </summary>
    private readonly List<(Button Button, bool RequiresLicense)> actions = [];
    /// <summary>
    /// Last status seen, so the recovery expander opens only when the status changes, not on every
    /// tick, and the user can still collapse it.
    /// </summary>
    private LicenseStatus? previousStatus;
    private readonly Button? trialButton;
    private readonly TextBlock? trialHint;
    private readonly Func<int>? onlineDeviceCount;
    internal LicensePanel(ILicenseService service, LicenseEngine? engine, Func<int>? onlineDeviceCount = null)
    {
        this.service = service;
        this.engine = engine;
        this.onlineDeviceCount = onlineDeviceCount;
        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(statusTitle);
        content.Children.Add(new Border
        {
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            BorderBrush = Brushes.LightGray,
            Child = statusDetails
        });
        // The trial button and hint exist only when the service supports self-started trials.
        if (service is ISelfTrialLicenseService trial)
        {
            trialButton = AddButton(content, "开启 3 天试用", () =>
            {
                // Eligibility is checked again at click time because it may have changed since the
                // last tick.
                if (!trial.CanStartTrial) return;
                trial.StartTrial();
                actionResult.Text = "试用已开启，请查看下方授权状态和到期时间。";
            }, primary: true);
            trialHint = new TextBlock
            {
                Text = "开启后立即开始计时，请确认后操作。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 4)
            };
            content.Children.Add(trialHint);
        }
        AddButton(content, "导入授权文件", () => Import(false));
        AddButton(content, "导出本机授权请求", () =>
        {
            // When there is no engine, Engine() throws, and the shared click handler shows the
            // message.
            var request = Engine().CreateRequest();
            Export(request, LicenseRequestExport.CreateDialog(request));
        });
        content.Children.Add(actionResult);
        var recoveryContent = new StackPanel();
        AddButton(recoveryContent, "导出校时恢复请求", () =>
        {
            var request = Engine().CreateRecoveryRequest();
            Export(request, LicenseRequestExport.CreateDialog(request));
        }, requiresLicense: true);
        AddButton(recoveryContent, "导入校时恢复文件", () => Import(true), requiresLicense: true);
        recoveryPanel.Content = recoveryContent;
        content.Children.Add(recoveryPanel);
        content.Children.Add(new TextBlock
        {
            Text = "导出本机授权请求并交给授权签发方处理，收到授权文件后，在对应电脑上导入。\n" +
                   "本页展示当前授权状态、已授权电脑数、在线数和有效期。导入授权文件无需联网。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0)
        });
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        refreshTimer.Tick += RefreshTimer_Tick;
        // Refresh runs again on every load because the timer was stopped while unloaded; the
        // constructor's own Refresh fills the text before the first load.
        Loaded += (_, _) => { Refresh(); refreshTimer.Start(); };
        Unloaded += (_, _) => StopRefreshing();
        Refresh();
    }
    internal void StopRefreshing() => refreshTimer.Stop();
    /// <summary>
    /// Dialogs and message boxes are owned by the hosting window, so this throws while the panel is
    /// not in one.
    /// </summary>
    private Window DialogOwner => Window.GetWindow(this) ?? throw new InvalidOperationException("请在关于窗口中执行授权操作。");
    private LicenseEngine Engine() => engine ?? throw new InvalidOperationException(service.GetSnapshot().Description);
    private void RefreshTimer_Tick(object? sender, EventArgs e) => Refresh();
    private Button AddButton(Panel panel, string label, Action action, bool primary = false, bool requiresLicense = false)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(8) };
        if (primary && TryFindResource("PrimaryButtonStyle") is Style style) button.Style = style;
        button.Click += (_, _) =>
        {
            // Ignores clicks that arrive while the button is disabled or hidden.
            if (!button.IsEnabled || button.Visibility != Visibility.Visible) return;
            // Refresh runs only after the action succeeds; any exception is shown to the user
            // instead.
            try { action(); Refresh(); }
            catch (Exception exception) { MessageBox.Show(DialogOwner, exception.Message, "授权操作未完成", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        actions.Add((button, requiresLicense));
        panel.Children.Add(button);
        return button;
    }
    internal void Refresh()
    {
        var snapshot = service.GetSnapshot();
        string? deviceKeyId = null;
        if (snapshot.License is not null)
        {
            // If the device key is unavailable, the id stays null and the presentation is built
            // without it.
            try { deviceKeyId = service.DeviceKey.Member.DeviceKeyId; }
            catch (InvalidOperationException) { }
        }
        var presentation = LicensePresentation.Create(snapshot, deviceKeyId, onlineDeviceCount: onlineDeviceCount?.Invoke());
        // Text is assigned only when it changes, so the one-second tick does not rewrite unchanged
        // text.
        if (statusTitle.Text != presentation.State) statusTitle.Text = presentation.State;
        if (statusDetails.Text != presentation.Details) statusDetails.Text = presentation.Details;
        foreach (var action in actions)
        {
            // For example, with an engine but no licence, import and request export are enabled,
            // while both recovery buttons are disabled.
            action.Button.IsEnabled = engine is not null && (!action.RequiresLicense || snapshot.License is not null);
        }
        if (trialButton is not null)
        {
            // Overrides the value the loop set for the trial button; once a trial cannot start,
            // the button and its hint collapse together.
            var available = engine is not null
                && service is ISelfTrialLicenseService trial && trial.CanStartTrial;
            trialButton.IsEnabled = available;
            trialButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            if (trialHint is not null) trialHint.Visibility = trialButton.Visibility;
        }
        if (previousStatus != snapshot.Status)
        {
            // The recovery section opens only when the status turns ClockSuspect while a licence
            // is present.
            if (snapshot.Status == LicenseStatus.ClockSuspect && snapshot.License is not null)
            {
                recoveryPanel.IsExpanded = true;
            }
            previousStatus = snapshot.Status;
        }
    }
    private void Export<T>(T value, SaveFileDialog dialog)
    {
        // A cancelled dialog returns false, so nothing is written and the result text stays as it
        // was.
        if (dialog.ShowDialog(DialogOwner) == true)
        {
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(value, LicenseJson.Options), new System.Text.UTF8Encoding(false));
            actionResult.Text = "请求已导出，请交给授权签发方。";
        }
    }
    private void Import(bool recovery)
    {
        var dialog = new OpenFileDialog
        {
            Title = recovery ? "导入校时恢复文件" : "导入授权文件",
            Filter = "授权签名文件|*.license;*.json|所有文件|*.*"
        };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        using var stream = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Accepts 1 to 32768 bytes; an empty or larger file is rejected before reading.
        if (stream.Length is < 1 or > 32 * 1024) throw new InvalidDataException("授权文件大小无效。");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        // The strict decoder throws on invalid UTF-8, and the click handler reports that failure.
        var json = new System.Text.UTF8Encoding(false, true).GetString(bytes);
        if (recovery) Engine().ImportRecovery(json);
        else Engine().Import(json);
        // Reached only after the engine accepted the file, because a failed import throws before
        // this line.
        actionResult.Text = recovery ? "校时恢复文件已导入，请查看当前授权状态。" : AuthorizationImportedMessage;
    }
}
