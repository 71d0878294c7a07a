/*
 * Builds the Chinese-language texts shown for a license state: a short state label, a quick status
 * line and a multi-line details block. Create fills them from one of three sources in a
 * LicenseSnapshot: an issued license, the built-in self-trial, or neither. It then adds the online
 * count, the feature rights and an action hint chosen by status. Remaining and Duration turn the
 * snapshot's observation time into "time left" text. LicenseRequestExport builds save dialogs for
 * request files whose names carry a checked device key id.
 */
using System.IO;
using System.Linq;
using ZalroLia.Core.Licensing;

namespace ZalroLia.Windows.Licensing;

/// <summary>
/// State is the status label. QuickStatus may hold a second line after "\n". Details ends without a
/// trailing newline because its last line uses Append.
/// </summary>
internal sealed record LicensePresentation(
    string State,
    string QuickStatus,
    string Details)
{
    internal static LicensePresentation Create(
        LicenseSnapshot snapshot,
        string? deviceKeyId = null,
        TimeZoneInfo? timeZone = null,
        int? onlineDeviceCount = null)
    {
        // The default arm covers Unlicensed and any status not listed here.
        var state = snapshot.Status switch
        {
            LicenseStatus.Trial => "试用中",
            LicenseStatus.Licensed => "已授权",
            LicenseStatus.NotYetValid => "待生效",
            LicenseStatus.Expired => "已到期",
            LicenseStatus.ClockSuspect => "待校时恢复",
            LicenseStatus.Invalid => "授权暂不可用",
            LicenseStatus.Revoked => "此授权已取消",
            _ => "未授权",
        };
        var details = new System.Text.StringBuilder();
        details.AppendLine($"授权状态：{state}");
        if (!string.IsNullOrWhiteSpace(snapshot.Description))
        {
            details.AppendLine($"状态说明：{snapshot.Description}");
        }
        // When there is neither a license nor a self-trial, the quick line stays as the bare state
        // label.
        var quick = state;

        var license = snapshot.License;
        if (license is not null)
        {
            var payload = license.Payload;
            // The local time zone is used only when the caller passes none, and only in the
            // branches that print dates.
            timeZone ??= TimeZoneInfo.Local;
            var type = payload.LicenseType == LicenseType.Trial ? "试用授权" : "正式授权";
            // An unlimited license does not list its members, so only the unlimited text is shown
            // instead of a count.
            var deviceCount = license.IsUnlimited ? "全组电脑数无法统计" : $"{payload.Members.Length} 台（包含离线电脑）";
            var remaining = Remaining(snapshot, payload);
            details.AppendLine($"授权类型：{type}");
            details.AppendLine($"已获授权：{deviceCount}");
            if (license.IsUnlimited)
            {
                details.AppendLine($"本机绑定证修订：{license.DeviceBinding.BindingRevision}");
            }
            var includesLocal = deviceKeyId is not null && (
                license.IsUnlimited
                    ? license.DeviceBinding.Member.DeviceKeyId == deviceKeyId
                    : payload.Members.Any(member => member.DeviceKeyId == deviceKeyId));
            details.AppendLine($"本机绑定：{(deviceKeyId is null ? "暂无法确认" : includesLocal ? "已包含本机" : "未包含本机")}");
            details.AppendLine($"生效时间：{TimeZoneInfo.ConvertTime(payload.ValidFromUtc, timeZone):yyyy-MM-dd HH:mm:ss zzz}");
            // A null ValidUntilUtc means the license is permanent, so fixed text replaces a date.
            details.AppendLine($"到期时间：{(payload.ValidUntilUtc is { } expiresUtc
                ? TimeZoneInfo.ConvertTime(expiresUtc, timeZone).ToString("yyyy-MM-dd HH:mm:ss zzz")
                : "永久，无到期时间")}");
            details.AppendLine($"期限状态：{remaining}");
            details.AppendLine($"授权编号：{payload.LicenseId}");
            details.AppendLine($"设备组编号：{payload.GroupId}");
            details.AppendLine($"证书修订：{payload.Revision}");
            // For example, Licensed with 3 members gives "已授权 · 3 台". The second line is added
            // only while paid features are allowed, and for a permanent license it is fixed text
            // instead of the remaining time.
            quick = license.IsUnlimited ? state : $"{state} · {payload.Members.Length} 台";
            if (snapshot.AllowsPaidFeatures)
            {
                quick += "\n" + (payload.ValidUntilUtc is null ? "无到期时间" : remaining);
            }
        }
        else if (snapshot.SelfTrial is { } trial)
        {
            var certificate = trial.Certificate;
            timeZone ??= TimeZoneInfo.Local;
            // The self-trial counts this machine, plus one more if a peer key is recorded.
            var deviceCount = trial.PeerKeyId is null ? 1 : 2;
            var remaining = Remaining(snapshot, certificate.StartedUtc, certificate.ExpiresUtc);
            details.AppendLine("授权类型：程序内置试用");
            details.AppendLine($"已获授权：{deviceCount} 台（包含离线电脑）");
            details.AppendLine("本机绑定：已包含本机");
            details.AppendLine($"生效时间：{TimeZoneInfo.ConvertTime(certificate.StartedUtc, timeZone):yyyy-MM-dd HH:mm:ss zzz}");
            details.AppendLine($"到期时间：{TimeZoneInfo.ConvertTime(certificate.ExpiresUtc, timeZone):yyyy-MM-dd HH:mm:ss zzz}");
            details.AppendLine($"期限状态：{remaining}");
            details.AppendLine($"试用编号：{certificate.TrialId}");
            quick = $"{state} · {deviceCount} 台";
            if (snapshot.AllowsPaidFeatures)
            {
                quick += "\n" + remaining;
            }
        }
        else
        {
            details.AppendLine("授权证书：尚无可用证书");
            details.AppendLine("绑定电脑：尚未建立授权设备组");
        }

        if (onlineDeviceCount is { } online)
        {
            // The pattern is true when License is null or unlimited. In that case the cap comes
            // from the self-trial, which is 1 or 2. With no self-trial the cap is int.MaxValue, so
            // it adds no upper limit. Only a limited license uses its member count.
            var total = snapshot.License is not { IsUnlimited: false }
                ? (snapshot.SelfTrial is null ? int.MaxValue : snapshot.SelfTrial.PeerKeyId is null ? 1 : 2)
                : snapshot.License!.Payload.Members.Length;
            // For example, 5 reported online with 3 members shows 3, and -1 shows 0. Without paid
            // features the count is always 0.
            var countedOnline = snapshot.AllowsPaidFeatures
                ? Math.Clamp(online, 0, total)
                : 0;
            details.AppendLine($"当前在线：{countedOnline} 台（已就绪的同组电脑，包含本机）");
        }
        else
        {
            details.AppendLine("当前在线：未统计");
        }
        details.AppendLine($"付费功能：{Right(snapshot.AllowsPaidFeatures, snapshot.Status)}");
        // Revoked replaces the update right with fixed text, even when AllowsUpdates is false.
        details.AppendLine($"同产品更新：{(snapshot.Status == LicenseStatus.Revoked ? "仍可检查和下载安装程序更新" : Right(snapshot.AllowsUpdates, snapshot.Status))}");
        // Arms are tried in order, so each guarded arm must stay above the unguarded arm for the
        // same status. The two discard arms cover Trial, Licensed and any other status.
        details.Append($"操作提示：{snapshot.Status switch
        {
            LicenseStatus.Unlicensed when snapshot.RequiresLicenseMigration =>
                "请导出本机授权请求，收到授权文件后导入；原设备身份和试用记录保留。",
            LicenseStatus.Unlicensed =>
                "可使用试用入口；如需导入授权，请先导出本机授权请求并交给授权签发方处理。",
            LicenseStatus.Expired when snapshot.SelfTrial is not null =>
                "试用已结束，请导入有效授权文件。",
            LicenseStatus.Expired =>
                "当前授权已到期，请导入有效授权文件。",
            LicenseStatus.NotYetValid =>
                "证书尚未到生效时间，届时自动生效，无需重复导入。",
            LicenseStatus.ClockSuspect when snapshot.SelfTrial is not null =>
                "试用时间异常，请核对系统日期并联系支持，或导入正式授权。",
            LicenseStatus.ClockSuspect when snapshot.RequiresLicenseMigration =>
                "请核对系统日期和时间，并导出本机请求、导入授权文件后申请校时恢复。",
            LicenseStatus.ClockSuspect =>
                "请核对系统日期和时间；如仍无法恢复，可向签发方申请校时恢复。",
            LicenseStatus.Invalid =>
                "请检查当前程序和授权文件；如问题持续，请联系授权签发方。",
            LicenseStatus.Revoked =>
                "此授权已由签发方取消；可导出本机授权请求，或导入新购买的有效授权。原设备身份和客户文件保留。",
            _ when snapshot.SelfTrial is not null =>
                "请确认参与共享的电脑均已开启试用或导入有效授权，再进行配对。",
            _ =>
                "请在对应电脑上导入授权文件；共享功能还需双方配对并允许相应权限。",
        }}");
        return new LicensePresentation(state, quick, details.ToString());
    }

    /// <summary>
    /// An active right always reads as valid. Otherwise the status picks the reason, and unlisted
    /// statuses share a generic unavailable text.
    /// </summary>
    private static string Right(bool active, LicenseStatus status)
    {
        return active ? "有效" : status switch
        {
            LicenseStatus.Expired => "已停止（续期后恢复）",
            LicenseStatus.NotYetValid => "待生效",
            LicenseStatus.Unlicensed => "未开通",
            LicenseStatus.Revoked => "已停止（此授权已取消）",
            _ => "暂不可用",
        };
    }

    private static string Remaining(LicenseSnapshot snapshot, LicensePayload payload)
    {
        return Remaining(snapshot, payload.ValidFromUtc, payload.ValidUntilUtc);
    }

    /// <summary>
    /// ClockSuspect and Revoked return before any time comparison, so their text does not depend on
    /// the clock.
    /// </summary>
    private static string Remaining(LicenseSnapshot snapshot, DateTimeOffset startedUtc, DateTimeOffset? expiresUtc)
    {
        if (snapshot.Status == LicenseStatus.ClockSuspect)
        {
            return "待校时恢复后确认";
        }
        if (snapshot.Status == LicenseStatus.Revoked)
        {
            return "此授权已取消，不再有效";
        }
        // An unset ObservedUtc falls back to the current clock, so the text can differ between
        // calls.
        var now = snapshot.ObservedUtc == default ? DateTimeOffset.UtcNow : snapshot.ObservedUtc;
        if (now < startedUtc)
        {
            return $"距生效 {Duration(startedUtc - now)}";
        }
        if (expiresUtc is { } expires && now < expires)
        {
            return $"剩余 {Duration(expires - now)}";
        }
        // This is reached when now is at or past the start and either no expiry exists or the
        // expiry has passed. An expiry equal to now counts as expired.
        return expiresUtc is null ? "永久有效" : "已到期";
    }

    private static string Duration(TimeSpan duration)
    {
        // Partial minutes are rounded up, and zero or negative spans become 1 minute. For example,
        // 90.5 minutes becomes 91 and renders as "1 小时 31 分钟", while exactly 1440 becomes just "1
        // 天" because zero parts are skipped.
        var minutes = Math.Max(1, (long)Math.Ceiling(duration.TotalMinutes));
        var parts = new List<string>();
        if (minutes / (24 * 60) > 0)
        {
            parts.Add($"{minutes / (24 * 60)} 天");
        }
        if (minutes % (24 * 60) / 60 > 0)
        {
            parts.Add($"{minutes % (24 * 60) / 60} 小时");
        }
        if (minutes % 60 > 0)
        {
            parts.Add($"{minutes % 60} 分钟");
        }
        return string.Join(" ", parts);
    }
}

/// <summary>
/// Both public overloads reduce to the private builder with a title, a file-name prefix and the
/// request's device key id.
/// </summary>
internal static class LicenseRequestExport
{
    internal static Microsoft.Win32.SaveFileDialog CreateDialog(DeviceLicenseRequest request)
        => CreateDialog("授权请求", "request", request.Member.DeviceKeyId);

    internal static Microsoft.Win32.SaveFileDialog CreateDialog(LicenseRecoveryRequest request)
        => CreateDialog("恢复请求", "recovery-request", request.DeviceKeyId);

    private static Microsoft.Win32.SaveFileDialog CreateDialog(string title, string prefix, string deviceKeyId)
    {
        // The id becomes part of the suggested file name, so anything LicensePolicy.IsHash rejects
        // throws InvalidDataException before a dialog is created.
        if (!LicensePolicy.IsHash(deviceKeyId))
        {
            throw new InvalidDataException("请求的设备唯一标识无效。");
        }
        // AddExtension appends .json when the user omits it, and OverwritePrompt asks before
        // replacing an existing file.
        return new()
        {
            Title = title,
            FileName = $"{prefix}-{deviceKeyId}.json",
            Filter = "JSON请求|*.json",
            DefaultExt = "json",
            AddExtension = true,
            OverwritePrompt = true,
        };
    }
}
