using System.Text.Json;

namespace ZalroLia.Core.Licensing;

/// <summary>
/// Signs the requests a device hands to the vendor with its own device key, as SelfTrialProof
/// signs a trial. The format tag and the fixed property set define the signed bytes; Signature is
/// left out of them and filled in after signing.
/// </summary>
internal static class LicenseRequestProof
{
    public static DeviceLicenseRequest Sign(DeviceLicenseRequest unsigned, IDeviceLicenseKey key)
        => unsigned with
        {
            Signature = Convert.ToBase64String(key.Sign(JsonSerializer.SerializeToUtf8Bytes(new
            {
                format = "ZalroLia/offline/license-request/v1",
                unsigned.FormatVersion,
                unsigned.ProductId,
                unsigned.RequestId,
                unsigned.Member,
                unsigned.CreatedAtUtc,
            }, LicenseJson.Options))),
        };

    public static LicenseRecoveryRequest Sign(LicenseRecoveryRequest unsigned, IDeviceLicenseKey key)
        => unsigned with
        {
            Signature = Convert.ToBase64String(key.Sign(JsonSerializer.SerializeToUtf8Bytes(new
            {
                format = "ZalroLia/offline/recovery-request/v1",
                unsigned.FormatVersion,
                unsigned.ProductId,
                unsigned.DeviceKeyId,
                unsigned.LicenseId,
                unsigned.ExpectedRevision,
                unsigned.RequestNonce,
                unsigned.RecoverySequence,
            }, LicenseJson.Options))),
        };
}
