/*
 * Turns one transport status update into the title, details and icon state shown to the user. It
 * can also add license guidance and another connection's failure. The failure kind takes priority
 * over the plain status when choosing the title. License guidance is added only when the link is
 * connected, a license is known and paid features are not ready.
 */
using ZalroLia.Core.Licensing;
using ZalroLia.Core.Transport;

namespace ZalroLia.Windows.Diagnostics;

/// <summary>Immutable view-model value used by both tray menu and settings status.</summary>
internal sealed record ConnectionStatusPresentation(
    TransportStatus VisualStatus, string Title, string Details)
{
    /// <summary>Create a UI projection without changing the underlying transport state machine.</summary>
    internal static ConnectionStatusPresentation Create(
        PeerStatusUpdate update, LicenseSnapshot? license, bool paidReady,
        PeerStatusUpdate? relatedFailure = null)
    {
        // Any failure kind other than the three listed falls through to the status-based title, so
        // a None failure on a Connected update yields the connected title.
        string title = update.FailureKind switch
        {
            TransportFailureKind.IncompatibleProtocol => "版本不兼容",
            TransportFailureKind.AuthenticationRejected => "身份校验失败",
            TransportFailureKind.ConnectionFailed => "连接失败",
            _ => update.Status switch
            {
                TransportStatus.Connected => "已连接",
                TransportStatus.Listening => "监听中",
                TransportStatus.Connecting => "连接中",
                TransportStatus.Reconnecting => "重连中",
                TransportStatus.Failed => "连接失败",
                _ => "已停止"
            }
        };
        string details = update.Description;
        if (update.Status == TransportStatus.Connected && license is not null && !paidReady)
        {
            string reason = license.Status switch
            {
                ZalroLia.Core.Licensing.LicenseStatus.Unlicensed => "本机未授权，请导入厂商授权证书",
                ZalroLia.Core.Licensing.LicenseStatus.Expired => "本机授权已到期，请续期并导入新证书",
                ZalroLia.Core.Licensing.LicenseStatus.NotYetValid => "本机授权尚未生效，请等待约定生效时间",
                ZalroLia.Core.Licensing.LicenseStatus.ClockSuspect => "本机授权需要时钟校验，请查看授权详情",
                ZalroLia.Core.Licensing.LicenseStatus.Invalid => "本机授权不可用，请查看授权详情",
                ZalroLia.Core.Licensing.LicenseStatus.Revoked => "此授权已取消，请导入新购买的有效授权",
                _ => "设备组授权尚未就绪，请确认双方证书有效且属于同一设备组"
            };
            details += "\n" + reason + "；键鼠、剪贴板及文件共享未启用，设备管理连接仍可使用。";
        }
        // Any failure kind other than None is shown as Failed, even when the reported status is,
        // for example, Connecting.
        var visual = update.FailureKind == TransportFailureKind.None
            ? update.Status : TransportStatus.Failed;
        // The related failure replaces the title and forces the Reconnecting visual, even when
        // this update itself carries a failure kind.
        if (update.Status == TransportStatus.Connected && relatedFailure is not null)
        {
            // Keep another connection's failure visible while this one is connected.
            title = "部分连接异常";
            visual = TransportStatus.Reconnecting;
            details += "\n" + relatedFailure.Value.Description;
        }
        return new(visual, title, details);
    }
}
