/*
 * A positional record whose value equality compares every field, Signature included.
 */
using System;

namespace ZalroLia.Core.Licensing;

public sealed record LicenseRecoveryRequest(
    int FormatVersion,
    string ProductId,
    string DeviceKeyId,           // 이 기기를 식별하는 키
    Guid LicenseId,
    long ExpectedRevision,
    string RequestNonce,
    long RecoverySequence,
    string Signature
);
