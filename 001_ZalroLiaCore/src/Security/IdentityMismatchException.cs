using System.Security.Authentication;

namespace ZalroLia.Core.Security;

/// <summary>
/// The peer presented a certificate or device id other than the one pinned for it. It is an
/// authentication failure, so status reports classify it as a rejected identity.
/// </summary>
public sealed class IdentityMismatchException()
    : AuthenticationException("对端证书指纹或设备 ID 与已配对记录不一致，已拒绝连接。");
