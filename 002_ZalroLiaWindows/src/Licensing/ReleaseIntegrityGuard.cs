/*
 * Checks that the running executable is a genuine vendor release and keeps the latest result
 * available to other threads. The constructor starts a background task that re-verifies the
 * process image immediately and then every 60 seconds until disposal, and stores each result as a
 * whole new verdict. VerifyImage prefers a seal embedded in the executable. For an unsealed
 * ZalroLia.exe it falls back to VerifyDirectory, which compares the signed directory manifest
 * against the runtime files on disk and hashes each listed file. Both paths check architecture,
 * version, sales mode and the Authenticode signature. RunReadOnlyCheck runs the same check once
 * from a console and turns the result into an exit code.
 */
using ZalroLia.Core.Licensing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ZalroLia.Windows.SystemIntegration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroLia.Windows.Licensing;
internal sealed class ReleaseIntegrityGuard : IDisposable {
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task? worker;
    /// <summary>
    /// Until the first background pass finishes, readers see a rejected verdict, so nothing is
    /// accepted before verification has run.
    /// </summary>
    private ReleaseIntegrityVerdict verdict = new(false, "正在校验厂商发行载荷清单。");
    /// <summary>
    /// Pairs with the Volatile.Write calls in the worker, so readers on any thread get the most
    /// recently published verdict reference.
    /// </summary>
    internal ReleaseIntegrityVerdict Verdict => Volatile.Read(ref verdict);
    /// <summary>
    /// The do-while runs one check before the first wait. WaitForNextTickAsync throws
    /// OperationCanceledException once lifetime is cancelled, and that ends the loop.
    /// </summary>
    internal ReleaseIntegrityGuard(LicenseVerifier verifier) => worker = Task.Run(async () => {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(60));
        do {
            // Only this background path passes true for allowPortableUpgrade. Any exception is
            // turned into a rejected verdict, so the loop keeps running.
            try { Volatile.Write(ref verdict, VerifyImage(Environment.ProcessPath ?? throw new InvalidDataException("无法取得当前程序路径。"), verifier, CommercialIdentity.Current, true)); }
            catch (Exception ex) { Volatile.Write(ref verdict, new ReleaseIntegrityVerdict(false, "发行载荷校验失败：" + ex.Message)); }
        } while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false));
    }, lifetime.Token);
    internal static ReleaseIntegrityVerdict VerifyImage(string image, LicenseVerifier verifier, CommercialIdentity identity, bool allowPortableUpgrade = false) {
        CommercialIdentity.Validate(identity, VendorLicenseTrust.DistributionProfile, CommercialIdentity.HasConsumerEula);
        // The path is made absolute before the reparse-point check, so a relative path is checked
        // against the directory it actually resolves to.
        image = Path.GetFullPath(image); StorageSecurity.RejectReparseAncestors(image);
        PortableReleaseManifest? manifest = null;
        // The stream is closed before the signature check and the upgrade migration reopen the
        // same file.
        using (FileStream file = new(image, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (PortableReleaseSeal.HasSeal(file)) manifest = PortableReleaseSeal.Verify(file, verifier);
        }
        // Without a seal, only a file named ZalroLia.exe may fall back to the directory manifest.
        // Any other name is rejected.
        if (manifest is null)
            return Path.GetFileName(image) == "ZalroLia.exe"
                ? VerifyDirectory(Path.GetDirectoryName(image)!, verifier, identity)
                : throw new InvalidDataException("缺少当前程序的内嵌清单，不能验证其它程序代替。");
        VerifyIdentity(manifest.Runtime, manifest.ProductVersion, manifest.DistributionMode, identity);
        // The executable's own extension must also count as a runtime file under the manifest's
        // rules.
        if (!ReleaseManifest.IsRuntimeFile(Path.GetFileName(image))) throw new InvalidDataException("绿色程序文件扩展名无效。");
        OfflineCodeSignature signature = OfflineAuthenticode.Verify(image, identity);
        // A rejected signature is returned as a verdict rather than thrown, so the description
        // reaches the caller.
        if (!signature.Accepted) return new ReleaseIntegrityVerdict(false, signature.Description);
        // Reconcile runs only when upgrades are allowed. The read-only check never archives
        // anything.
        PortableUpgradeResult? migrated = allowPortableUpgrade ? PortableUpgradeMigration.Reconcile(image, manifest, verifier, VendorLicenseTrust.CreateRetiredMigrationVerifier()) : null;
        // After any archiving, the sealed program's directory must contain no other runtime files.
        // Otherwise the whole check throws.
        string[] extra = PortableUpgradeMigration.RuntimeExtras(Path.GetDirectoryName(image)!, image);
        if (extra.Length != 0) throw new InvalidDataException("绿色单程序目录有额外可执行/安全加载组件：" + string.Join("、", extra.Select(Path.GetFileName)) + "。请放入独立目录；正常启动仅归档可验证的原厂旧绿色 EXE，不删除 Data。");
        // For example, ArchivedCount 2 adds a prefix that names the count and the archive
        // directory. A null result or a count of 0 adds nothing.
        string migration = migrated is { ArchivedCount: > 0 }
            ? $"已安全归档 {migrated.ArchivedCount} 个旧绿色程序至 {migrated.ArchiveDirectory}；" : "";
        return new ReleaseIntegrityVerdict(true, migration + "内嵌厂商清单及 PE/运行载荷通过；" + signature.Description);
    }

    /// <summary>
    /// Writes UTF-8 output without a byte-order mark. Returns 0 only for an accepted verdict, and
    /// 10 for a rejection or any exception.
    /// </summary>
    internal static int RunReadOnlyCheck() {
        try {
            Console.OutputEncoding = new UTF8Encoding(false);
            ReleaseIntegrityVerdict verdict = VerifyImage(Environment.ProcessPath
                ?? throw new InvalidDataException("无法取得当前程序路径。"), VendorLicenseTrust.CreateVerifier(), CommercialIdentity.Current);
            Console.WriteLine(verdict.Description);
            return verdict.Accepted ? 0 : 10;
        } catch (Exception exception) { Console.Error.WriteLine("发行校验拒绝：" + exception.Message); return 10; }
    }
    internal static ReleaseIntegrityVerdict VerifyDirectory(string directory, LicenseVerifier verifier, CommercialIdentity identity) {
        CommercialIdentity.Validate(identity, VendorLicenseTrust.DistributionProfile, CommercialIdentity.HasConsumerEula);
        directory = Path.GetFullPath(directory); string manifestPath = Path.Combine(directory, "ZalroLia.release.json");
        StorageSecurity.RejectReparseAncestors(manifestPath);
        using FileStream manifestFile = new(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The manifest must be 1 to 32768 bytes, which also makes the int cast below safe.
        if (manifestFile.Length < 1 || manifestFile.Length > 32768) throw new InvalidDataException("发行清单大小无效。");
        byte[] bytes = new byte[(int)manifestFile.Length]; manifestFile.ReadExactly(bytes);
        // The decoder is created with throwOnInvalidBytes, so malformed UTF-8 throws instead of
        // being silently replaced.
        ReleaseManifest manifest = ReleaseManifest.Verify(new UTF8Encoding(false, true).GetString(bytes), verifier);
        VerifyIdentity(manifest.Runtime, manifest.ProductVersion, manifest.DistributionMode, identity);
        // Only top-level files whose names pass IsRuntimeFile take part in the comparison, so Data
        // and other non-runtime files are ignored.
        string[] actual = Directory.EnumerateFiles(directory).Select(Path.GetFileName).Cast<string>()
            .Where(p => p is not null && ReleaseManifest.IsRuntimeFile(p)).ToArray();
        string[] declared = manifest.Files.Select(f => f.Path).ToArray();
        // These are case-insensitive set differences. If the manifest lists a.dll and b.dll but
        // the disk has A.DLL and c.dll, then missing is b.dll and unexpected is c.dll.
        string[] missing = declared.Except(actual, StringComparer.OrdinalIgnoreCase).ToArray();
        string[] unexpected = actual.Except(declared, StringComparer.OrdinalIgnoreCase).ToArray();
        if (missing.Length != 0 || unexpected.Length != 0)
            throw new InvalidDataException("发行目录有缺失或额外可执行/安全加载组件。" + (missing.Length == 0 ? "" : "缺失：" + string.Join("、", missing.Take(8)) + "。")
                + (unexpected.Length == 0 ? "" : "额外：" + string.Join("、", unexpected.Take(8)) + "。") + "请使用新版安装程序修复，不要删除 Data 或授权文件。");
        foreach (ReleaseFile item in manifest.Files) {
            string file = Path.Combine(directory, item.Path); StorageSecurity.RejectReparseAncestors(file);
            using FileStream? stream = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length check comes first and short-circuits, so a size mismatch skips hashing.
            // The hash is compared as lowercase hex, so the manifest values must be lowercase.
            if (stream.Length != item.Bytes || Convert.ToHexStringLower(SHA256.HashData(stream)) != item.Sha256)
                throw new CryptographicException("发行文件被替换：" + item.Path);
        }
        OfflineCodeSignature signature = OfflineAuthenticode.Verify(Path.Combine(directory, "ZalroLia.exe"), identity);
        return new ReleaseIntegrityVerdict(signature.Accepted, signature.Description);
    }
    private static void VerifyIdentity(string runtime, string version, string mode, CommercialIdentity identity) {
        string expected = RuntimeInformation.ProcessArchitecture switch {
            Architecture.X64 => "win-x64", Architecture.Arm64 => "win-arm64",
            _ => throw new PlatformNotSupportedException("不支持的发行进程架构。") };
        if (runtime != expected || mode != identity.DistributionMode || version != typeof(Program).Assembly.GetName().Version!.ToString(3))
            throw new InvalidDataException("发行清单架构、版本或销售环境不匹配。");
    }
    /// <summary>
    /// Cancelling stops the timer wait. The token source is disposed only after the worker has
    /// finished, and reading t.Exception marks any fault as observed.
    /// </summary>
    public void Dispose() {
        lifetime.Cancel();
        if (worker is null) lifetime.Dispose();
        else _ = worker.ContinueWith(t => { _ = t.Exception; lifetime.Dispose(); }, TaskScheduler.Default);
    }
}
