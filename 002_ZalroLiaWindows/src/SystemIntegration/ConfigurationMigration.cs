/*
 * Moves per-user configuration from earlier program directories and the legacy ProgramData and
 * LocalAppData folders into Data\Users\<sid> of the current program directory. It works as plan,
 * publish, then commit, and a failed publish can be rolled back. Plan records a SHA-256 manifest
 * for each source in a ProfileTransfer. Publish copies that source into a token-named staging
 * folder and renames the folder onto the target. Commit deletes the source files only while they
 * still match both the manifest and the copy. A .storage-transfer file holding the transfer's
 * token marks the directories that a transfer created itself.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalroLia.Windows.SystemIntegration;

internal sealed class ConfigurationMigration(string legacyUsers, string legacyLocal, string currentSid, bool onlyCurrentUser = false) : IConfigurationData
{
    private readonly string legacyUsers = legacyUsers, legacyLocal = legacyLocal, currentSid = currentSid;
    private readonly bool onlyCurrentUser = onlyCurrentUser;
    internal ConfigurationMigration() : this(ApplicationDataPaths.LegacyUsers, ApplicationDataPaths.LegacyLocal, ApplicationDataPaths.CurrentSid) { }
    public List<ProfileTransfer> Plan(string directory, IReadOnlyList<string> previousDirectories)
    {
        StorageSecurity.RequirePersistentAcl(directory);
        // The current SID is always planned, so the current user gets a target even when no old
        // folders exist.
        var sids = new HashSet<string> { currentSid };
        if (!onlyCurrentUser) foreach (var root in previousDirectories.Select(ApplicationDataPaths.Users).Append(legacyUsers))
        {
            StorageSecurity.RejectReparseAncestors(root);
            if (!Directory.Exists(root)) continue;
            foreach (var path in Directory.EnumerateDirectories(root))
            {
                var sid = Path.GetFileName(path);
                // Folder names that are not canonical SIDs are skipped silently.
                try { sids.Add(ApplicationDataPaths.ValidateSid(sid)); } catch (ArgumentException) { }
            }
        }
        var transfers = new List<ProfileTransfer>();
        // Ordinal order makes the plan the same on every run.
        foreach (var sid in sids.OrderBy(static value => value, StringComparer.Ordinal))
        {
            var target = ApplicationDataPaths.User(directory, sid);
            if (Directory.Exists(target)) StorageSecurity.ValidateTreeAccess(target, sid);
            // Missing sources are dropped, and duplicates are removed by case-insensitive full
            // path, for example when the legacy ProgramData root is also listed as a previous
            // installation.
            var sources = Sources(directory, previousDirectories, sid).Where(static entry => Directory.Exists(entry.Path)).DistinctBy(entry => Path.GetFullPath(entry.Path), StringComparer.OrdinalIgnoreCase).ToList();
            // The first existing source goes straight to a missing target, and the rest go to
            // Legacy\<name>. Example: with no target and sources PreviousInstallation-X and
            // ProgramData, the first lands in Users\<sid> and the second in
            // Users\<sid>\Legacy\ProgramData. With no sources at all, one empty transfer creates
            // the target.
            var anchored = !Directory.Exists(target);
            if (anchored && sources.Count == 0) transfers.Add(ProfileTransfer.Plan(null, target, sid));
            foreach (var (name, sourcePath) in sources)
            {
                if (name != "LocalAppData") StorageSecurity.ValidateTreeAccess(sourcePath, sid);
                var anchoredTarget = anchored ? target : Path.Combine(target, "Legacy", name);
                transfers.Add(ProfileTransfer.Plan(sourcePath, anchoredTarget, sid));
                anchored = false;
            }
        }
        // Plan checks its own output with Validate, so every list it returns meets the same
        // boundary rules.
        Validate(directory, previousDirectories, transfers);
        return transfers;
    }

    private IEnumerable<(string Name, string Path)> Sources(string directory, IReadOnlyList<string> previousDirectories, string sid)
    {
        foreach (var previous in previousDirectories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The Legacy name uses the first 12 hex digits of the SHA-256 of the upper-cased full
            // path, so it is the same for one installation path in any letter case. Yield order
            // decides which source is anchored: previous installations first, then ProgramData,
            // then LocalAppData.
            if (!Same(previous, directory)) yield return ("PreviousInstallation-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(previous).ToUpperInvariant()))).Substring(0, 12), ApplicationDataPaths.User(previous, sid));
        }
        yield return ("ProgramData", Path.Combine(Path.GetFullPath(legacyUsers), ApplicationDataPaths.ValidateSid(sid)));
        if (sid == currentSid) yield return ("LocalAppData", Path.GetFullPath(legacyLocal));
    }
    public void Validate(string directory, IReadOnlyList<string> previousDirectories, IReadOnlyList<ProfileTransfer> transfers)
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var transfer in transfers)
        {
            var user = ApplicationDataPaths.User(directory, transfer.Sid);
            var sources = Sources(directory, previousDirectories, transfer.Sid).ToList();
            // && binds tighter than ||, so the checks are as follows. The target must be the user
            // folder or Legacy\<a known source name>. Targets must be unique. The token must be a
            // 32-digit "N" GUID. A non-null source must be one of that SID's known sources.
            if (!Same(transfer.Target, user) && !sources.Any(entry => Same(transfer.Target, Path.Combine(user, "Legacy", entry.Name))) || !targets.Add(Path.GetFullPath(transfer.Target)) || !Guid.TryParseExact(transfer.Token, "N", out _) || transfer.Source is not null && !sources.Any(entry => Same(transfer.Source, entry.Path))) throw new InvalidDataException("配置迁移记录越过已知程序/用户目录边界。");
            foreach (var (relative, hash) in transfer.Files)
            {
                // Each entry must be a relative path with no empty, "." or ".." segment (this also
                // rules out doubled or trailing separators) and no colon. Its hash must be exactly
                // 64 hex digits.
                if (!Path.IsPathRooted(relative) && !relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(part => part is "" or "." or "..") && !relative.Contains(':') && hash.Length == 64 && !hash.Any(value => !Uri.IsHexDigit(value))) continue;
                throw new InvalidDataException("配置迁移文件清单无效。");
            }
        }
    }

    public void Publish(string directory, IReadOnlyList<ProfileTransfer> transfers)
    {
        // User containers are prepared before any transfer publishes.
        StorageSecurity.EnsureUserContainers(directory);
        foreach (var transfer in transfers) transfer.Publish();
    }

    public void Rollback(IReadOnlyList<ProfileTransfer> transfers)
    {
        // Legacy targets sit inside the earlier anchored target, so undoing in reverse removes
        // them before their parent.
        foreach (var transfer in transfers.Reverse()) transfer.Rollback();
    }

    public void Commit(IReadOnlyList<ProfileTransfer> transfers)
    {
        foreach (var transfer in transfers) transfer.Commit();
    }

    public void Delete(string directory) => StorageSecurity.DeleteData(directory);

    internal static string InitializeUser(string programDirectory, string sid, string legacyUsers, string legacyLocal)
    {
        var target = ApplicationDataPaths.User(programDirectory, sid);
        // The mutex name hashes the upper-cased target, so every process working on the same
        // profile path shares one lock whatever the letter case, across sessions.
        using var migrationLock = new Mutex(false, "Global\\LanMouse.Profile." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(target.ToUpperInvariant()))));
        bool owned;
        try
        {
            owned = migrationLock.WaitOne(TimeSpan.FromSeconds(15));
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still passes ownership to this thread, so the work goes ahead.
            owned = true;
        }
        if (!owned) throw new InvalidOperationException("用户配置正在迁移，请稍后重试。");
        try
        {
            var migration = new ConfigurationMigration(legacyUsers, legacyLocal, sid, true);
            // With no previous directories and onlyCurrentUser set, the only candidate sources are
            // ProgramData and, for the current SID, LocalAppData.
            var transfers = migration.Plan(programDirectory, []);
            try { migration.Publish(programDirectory, transfers); }
            catch { migration.Rollback(transfers); throw; }
            migration.Commit(transfers);
            StorageSecurity.ValidateTreeAccess(target, sid);
            return target;
        }
        finally { migrationLock.ReleaseMutex(); }
    }

    /// <summary>
    /// Compares paths ignoring case and a trailing separator, so "C:\A\" equals "c:\a".
    /// </summary>
    private static bool Same(string left, string right) => string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}

internal sealed record ProfileTransfer(string? Source, string Target, string Sid, string Token, bool ExistingTarget, Dictionary<string, string> Files)
{
    private const string Marker = ".storage-transfer";
    /// <summary>
    /// The staging folder is a sibling of the target, for example
    /// Legacy\ProgramData.migration-&lt;token&gt;.
    /// </summary>
    private string Stage => Target + ".migration-" + Token;

    internal static ProfileTransfer Plan(string? source, string target, string sid)
    {
        // A source that vanished after planning becomes null, and that transfer then only writes a
        // storage-version file.
        source = source is not null && Directory.Exists(source) ? Path.GetFullPath(source) : null;
        target = Path.GetFullPath(target);
        StorageSecurity.RejectReparseTree(target);
        var fileSet = source is null ? new Dictionary<string, string>() : Describe(source);
        var existing = Directory.Exists(target);
        if (existing)
        {
            StorageSecurity.ValidateTreeAccess(target, sid);
            // An existing target is accepted only when its files exactly match the source. Publish
            // then copies nothing, and Commit just removes the source.
            if (source is not null && !SameFiles(fileSet, Describe(target))) throw new IOException("旧配置与已有归档不同，未覆盖任何文件：" + target);
        }
        return new(source, target, ApplicationDataPaths.ValidateSid(sid), Guid.NewGuid().ToString("N"), existing, fileSet);
    }

    internal void Publish()
    {
        if (ExistingTarget) { StorageSecurity.ValidateTreeAccess(Target, Sid); return; }
        StorageSecurity.RejectReparseAncestors(Target);
        // A target that appeared after planning is accepted only if it carries this transfer's
        // token, as after an earlier publish of this same transfer.
        if (Directory.Exists(Target)) { if (Owns(Target)) return; throw new IOException("迁移目标已被另一配置代次占用，未覆盖原配置。"); }
        StorageSecurity.RejectReparseAncestors(Stage);
        Directory.CreateDirectory(Path.GetDirectoryName(Stage)!);
        // A leftover stage with this token is cleared, and a stage with any other token is
        // refused.
        if (Directory.Exists(Stage)) { StorageSecurity.RejectReparseTree(Stage); if (!Owns(Stage)) throw new IOException("迁移临时目录归属不符。"); Directory.Delete(Stage, true); }
        StorageSecurity.CreatePrivateDirectory(Stage, Sid);
        // The marker is written before any copying, so Rollback can recognise this stage even if
        // copying fails midway.
        File.WriteAllText(Path.Combine(Stage, Marker), Token);
        if (Source is not null)
        {
            // The source is rehashed before and after copying, so a change since planning or
            // during the copy aborts while the source is still untouched.
            if (!SameFiles(Files, Describe(Source))) throw new IOException("旧配置在迁移前发生变化，请关闭旧程序后重试。");
            foreach (var (relative, expected) in Files)
            {
                var sourcePath = Path.Combine(Source, relative);
                var destination = Path.Combine(Stage, relative);
                StorageSecurity.RejectReparseAncestors(sourcePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(sourcePath, destination, false);
                if (Hash(destination) != expected) throw new IOException("配置复制校验失败，原配置未删除。");
            }
            if (!SameFiles(Files, Describe(Source))) throw new IOException("旧程序仍在写入配置，原配置未删除。");
        }
        else File.WriteAllText(Path.Combine(Stage, "storage-version.txt"), "2");
        StorageSecurity.ValidateTreeAccess(Stage, Sid);
        // Until this rename the target does not exist, so the copy appears at the target in one
        // step.
        Directory.Move(Stage, Target);
    }

    internal void Rollback()
    {
        // A target that existed before planning is never deleted.
        if (ExistingTarget) return;
        foreach (var path in new[] { Stage, Target })
            if (Directory.Exists(path))
            {
                StorageSecurity.RejectReparseTree(path);
                if (!Owns(path)) throw new IOException("迁移目录归属变化，拒绝删除其配置。");
                StorageSecurity.ValidateTreeAccess(path, Sid);
                Directory.Delete(path, true);
            }
    }

    internal void Commit()
    {
        StorageSecurity.ValidateTreeAccess(Target, Sid);
        // A new target without this token belongs either to another transfer or to one already
        // committed, whose marker was removed. It is accepted only when the source is already
        // gone.
        if (!ExistingTarget && !Owns(Target))
        {
            if (Source is not null && Directory.Exists(Source)) throw new IOException("迁移目标归属变化，旧配置未删除。");
            return;
        }
        if (Source is not null && Directory.Exists(Source))
        {
            var current = Describe(Source);
            if (!SameFiles(Files, current) || Files.Any(entry => !File.Exists(Path.Combine(Target, entry.Key)) || Hash(Path.Combine(Target, entry.Key)) != entry.Value))
                throw new IOException("配置在提交前变化，旧文件保留，不能安全完成迁移。");
            foreach (var (relative, expected) in Files)
            {
                var path = Path.Combine(Source, relative);
                StorageSecurity.RejectReparseAncestors(path);
                // Sharing only Delete keeps other processes from opening the file between the
                // rehash and the deletion.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete);
                if (Convert.ToHexString(SHA256.HashData(stream)) != expected) throw new IOException("旧配置仍在变化，未删除该文件。");
                File.Delete(path);
            }
            // Removes folders that are now empty, including Source itself if nothing is left.
            DeleteEmptyDirectories(Source);
        }
        // The marker is removed last, so a committed target no longer counts as owned by this
        // transfer.
        if (!ExistingTarget) File.Delete(Path.Combine(Target, Marker));
    }

    private bool Owns(string directory)
        => File.Exists(Path.Combine(directory, Marker)) && File.ReadAllText(Path.Combine(directory, Marker)) == Token;

    internal static Dictionary<string, string> Describe(string directory)
    {
        StorageSecurity.RejectReparseTree(directory);
        // Maps each relative path, case-insensitively, to an uppercase hex SHA-256, leaving out
        // the marker file.
        return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Where(path => Path.GetFileName(path) != Marker)
            .ToDictionary(path => Path.GetRelativePath(directory, path), Hash, StringComparer.OrdinalIgnoreCase);
    }

    private static string Hash(string path)
    {
        StorageSecurity.RejectReparseAncestors(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static bool SameFiles(Dictionary<string, string> left, Dictionary<string, string> right)
        => left.Count == right.Count && left.All(entry => right.TryGetValue(entry.Key, out var hash) && hash == entry.Value);

    private static void DeleteEmptyDirectories(string path)
    {
        StorageSecurity.RejectReparseTree(path);
        foreach (var child in Directory.EnumerateDirectories(path)) DeleteEmptyDirectories(child);
        // Children are handled first, so a folder is deleted only once it is empty after its
        // subfolders were pruned.
        if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path, false);
    }
}
