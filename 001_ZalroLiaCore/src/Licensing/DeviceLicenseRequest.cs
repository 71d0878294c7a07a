using System;

namespace ZalroLia.Core.Licensing;

// 기기가 생성하는 요청
public sealed record DeviceLicenseRequest(
    int FormatVersion,
    string ProductId,
    Guid RequestId,                // 요청 자체 고유 ID
    LicenseMember Member,          // 기기 스냅샷
    DateTimeOffset CreatedAtUtc,
    string Signature
);
