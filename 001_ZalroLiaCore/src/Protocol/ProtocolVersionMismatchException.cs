namespace ZalroLia.Core.Protocol;

/// <summary>The peer's Hello announced a protocol version this build does not speak.</summary>
public sealed class ProtocolVersionMismatchException(int remoteVersion)
    : Exception($"对端协议版本 {remoteVersion} 与本机不兼容，请将两台电脑更新到同一版本。");
