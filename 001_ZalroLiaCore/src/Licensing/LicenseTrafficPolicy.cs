using ZalroLia.Core.DataTransfer;

namespace ZalroLia.Core.Licensing;

/// <summary>
/// The data frames that pass without a paid session: heartbeats, and the cancels that let either
/// side wind a transfer or a file clipboard offer down after paid rights lapse.
/// </summary>
public static class LicenseTrafficPolicy
{
    public static bool IsSafetyOrManagement(DataFrame frame) =>
        frame.Kind is DataFrameKind.Heartbeat or DataFrameKind.Cancel or DataFrameKind.FileClipboardCancel;
}
