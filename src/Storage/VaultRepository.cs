/*
 * Stores CheckpointSnapshot objects as indented JSON, one file per slot, laid out as
 * root/profile/bucket/slot_N. The files live either in the game's cloud storage file system or in
 * a local folder under the BepInEx config path. IsUsingCloudStorage is re-evaluated on every call,
 * so each private read, write, exists and delete helper chooses its backend on its own, and
 * switching the setting points later calls at the other tree. Saving resolves the profile and
 * bucket, picks a slot (a manual choice or PickAutoSaveSlot), stamps the slot number, the lock
 * flag and the UTC time, then writes the file. Locks live inside each file and block overwrite and
 * delete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Torrenix.CeniReload.Model;
using RoR2;
using UnityEngine;
using Zio;
using Zio.FileSystems;

namespace Torrenix.CeniReload.Storage
{
    /// <summary>
    /// 存档仓库：默认写入外部本地目录；开启 UseCloudStorage 且游戏云存储可用时改为写入云存储。
    /// </summary>
    public static class VaultRepository
    {
        /// <summary>
        /// Slot numbers run from 1 to this value. Arrays from GetSurvivorSlots use indexes 0 to 4
        /// for slots 1 to 5.
        /// </summary>
        public const int MaxSlotsPerSurvivor = 5;
        /// <summary>
        /// PickAutoSaveSlot returns this only when every slot holds a snapshot and all of them are
        /// locked.
        /// </summary>
        public const int NoAvailableSlot = -1;

        /// <summary>
        /// The shared bucket for multiplayer snapshots. It is also used as the directory name, and
        /// SanitizePathSegment leaves it unchanged.
        /// </summary>
        public const string MultiplayerBucket = "Multiplayer";
        /// <summary>
        /// File names are slot_N followed by this suffix, and GetAllProfileSnapshots enumerates
        /// with "*" plus this suffix.
        /// </summary>
        private const string FileExtension = ".cenireload.json";

        // ================================================================
        // 存储后端抽象
        // ================================================================

        private static string LocalVaultRoot =>
            Path.Combine(BepInEx.Paths.ConfigPath, "Torrenix.CENI_RELOAD", "Vault");

        /// <summary>
        /// Static and never reset, so the fallback warning is logged at most once per process.
        /// </summary>
        private static bool _loggedCloudFallback;

        /// <summary>
        /// Cloud storage is used only when the config entry exists and is true, and the game
        /// exposes a cloud file system. Any other case uses local files.
        /// </summary>
        public static bool IsUsingCloudStorage()
        {
            if (CeniReloadPlugin.UseCloudStorage == null || !CeniReloadPlugin.UseCloudStorage.Value)
                return false;

            if (RoR2.RoR2Application.cloudStorage != null)
                return true;

            if (!_loggedCloudFallback)
            {
                _loggedCloudFallback = true;
                CeniReloadPlugin.Log?.LogWarning(
                    "UseCloudStorage is enabled, but RoR2Application.cloudStorage is unavailable. Falling back to local storage.");
            }

            return false;
        }

        /// <summary>云存储根目录: /{SubDir}/Vault（子目录取自配置，缺省为 CENI_RELOAD）</summary>
        private static UPath GetCloudVaultRoot()
        {
            // A configured name is sanitized. Without a config entry, PluginName is used as it is.
            // A sanitized result of "unknown", which is also what a blank value becomes, is
            // replaced by PluginName. For example, "My.Mod" becomes "/My_Mod/Vault".
            string modDir = CeniReloadPlugin.CloudStorageSubDirectory != null
                ? SanitizePathSegment(CeniReloadPlugin.CloudStorageSubDirectory.Value)
                : CeniReloadPlugin.PluginName;
            if (string.IsNullOrWhiteSpace(modDir) || modDir == "unknown")
                modDir = CeniReloadPlugin.PluginName;
            return new UPath("/" + modDir + "/Vault");
        }

        /// <summary>角色级子目录: {Root}/{ProfileKey}/{BodyName}/</summary>
        private static UPath GetCloudBucketDir(string profileKey, string bucketKey)
        {
            // Both segments are sanitized, so a profile key "a/b" becomes the single directory
            // "a_b".
            return GetCloudVaultRoot() / SanitizePathSegment(profileKey) / SanitizePathSegment(bucketKey);
        }

        /// <summary>单槽文件路径: {Root}/{ProfileKey}/{BodyName}/slot_N.cenireload.json</summary>
        private static UPath GetCloudSlotPath(string profileKey, string bucketKey, int slotIndex)
        {
            return GetCloudBucketDir(profileKey, bucketKey) / $"slot_{slotIndex}{FileExtension}";
        }

        // ================================================================
        // 本地回退后端
        // ================================================================

        /// <summary>当前本地玩家档名（LocalUserManager.GetFirstLocalUser().userProfile.fileName）</summary>
        public static string GetCurrentProfileKey()
        {
            // Uses the first local user. With no user or a blank profile file name, "default" is
            // used, then sanitized like any other segment.
            var user = LocalUserManager.GetFirstLocalUser();
            var fileName = user?.userProfile?.fileName;
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "default";
            return SanitizePathSegment(fileName);
        }

        /// <summary>
        /// Blank input becomes "unknown". Otherwise the input is trimmed, and invalid file-name
        /// characters plus '.', '/' and '\' become '_'. For example, " my.profile " becomes
        /// "my_profile" and ".." becomes "__".
        /// </summary>
        public static string SanitizePathSegment(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "unknown";

            var invalid = Path.GetInvalidFileNameChars();
            var safe = new string(input.Trim()
                .Select(c => invalid.Contains(c) || c == '.' || c == '/' || c == '\\' ? '_' : c)
                .ToArray());
            return !string.IsNullOrWhiteSpace(safe) ? safe : "unknown";
        }

        private static string GetLocalBucketDirectory(string profileKey, string bucketKey)
        {
            return Path.Combine(LocalVaultRoot, SanitizePathSegment(profileKey), SanitizePathSegment(bucketKey));
        }

        private static string GetLocalSlotFilePath(string profileKey, string bucketKey, int slotIndex)
        {
            return Path.Combine(GetLocalBucketDirectory(profileKey, bucketKey),
                $"slot_{slotIndex}{FileExtension}");
        }

        // ================================================================
        // 统一存储 API（云端优先，Local 回退）
        // ================================================================

        /// <summary>写入单槽 JSON（云端或本地）</summary>
        private static bool WriteSlotJson(string profileKey, string bucketKey, int slotIndex, string json)
        {
            // The cloud branch creates the bucket directory if it is absent and writes the text
            // directly to the slot path.
            if (IsUsingCloudStorage())
            {
                var fs = RoR2.RoR2Application.cloudStorage;
                var dir = GetCloudBucketDir(profileKey, bucketKey);
                var path = GetCloudSlotPath(profileKey, bucketKey, slotIndex);

                if (!fs.DirectoryExists(dir))
                    fs.CreateDirectory(dir);

                fs.WriteAllText(path, json, Encoding.UTF8);
                return true;
            }

            // Local fallback
            Directory.CreateDirectory(GetLocalBucketDirectory(profileKey, bucketKey));
            var localPath = GetLocalSlotFilePath(profileKey, bucketKey, slotIndex);
            var tempPath = localPath + ".tmp";
            File.WriteAllText(tempPath, json, Encoding.UTF8);
            if (File.Exists(localPath))
                File.Delete(localPath);
            File.Move(tempPath, localPath);
            // Every path that does not throw returns true. Failures surface as exceptions, which
            // the public callers catch and log.
            return true;
        }

        /// <summary>读取单槽 JSON（云端或本地），文件不存在返回 null</summary>
        private static string ReadSlotJson(string profileKey, string bucketKey, int slotIndex)
        {
            // Returns null for a missing file. LoadSlot treats null or empty text as an empty
            // slot.
            if (IsUsingCloudStorage())
            {
                var fs = RoR2.RoR2Application.cloudStorage;
                var path = GetCloudSlotPath(profileKey, bucketKey, slotIndex);
                if (!fs.FileExists(path))
                    return null;
                return fs.ReadAllText(path, Encoding.UTF8);
            }

            var localPath = GetLocalSlotFilePath(profileKey, bucketKey, slotIndex);
            if (!File.Exists(localPath))
                return null;
            return File.ReadAllText(localPath, Encoding.UTF8);
        }

        /// <summary>检查单槽文件是否存在</summary>
        private static bool SlotFileExists(string profileKey, string bucketKey, int slotIndex)
        {
            // Checks only that the file exists, not that it parses. DeleteSlot relies on this to
            // tell "no file" apart from "unreadable file".
            if (IsUsingCloudStorage())
                return RoR2.RoR2Application.cloudStorage
                    .FileExists(GetCloudSlotPath(profileKey, bucketKey, slotIndex));
            return File.Exists(GetLocalSlotFilePath(profileKey, bucketKey, slotIndex));
        }

        /// <summary>删除单槽文件</summary>
        private static void DeleteSlotFile(string profileKey, string bucketKey, int slotIndex)
        {
            // Deleting a slot whose file is absent does nothing in either backend.
            if (IsUsingCloudStorage())
            {
                var path = GetCloudSlotPath(profileKey, bucketKey, slotIndex);
                if (RoR2.RoR2Application.cloudStorage.FileExists(path))
                    RoR2.RoR2Application.cloudStorage.DeleteFile(path);
                return;
            }

            var localPath = GetLocalSlotFilePath(profileKey, bucketKey, slotIndex);
            if (File.Exists(localPath))
                File.Delete(localPath);
        }

        // ================================================================
        // 多槽选槽逻辑
        // ================================================================

        /// <summary>
        /// 选择本次自动快照的精确槽位。
        /// 规则：
        /// 1. 扫描到第一个空槽：直接返回 [空槽索引 + 1]（从 1 开始计数）
        /// 2. 满了：剔除 isLocked == true 的槽，剩余中找 savedUtcIso 最早者。
        /// 3. 全锁：返回 -1。
        /// </summary>
        /// <returns>目标槽索引 [1..5]；或 -1 表示无可用槽位</returns>
        public static int PickAutoSaveSlot(string profileKey, string bucketKey)
        {
            // An unreadable or invalid slot loads as null, so it is treated as empty and can be
            // chosen for overwrite below.
            var slots = GetSurvivorSlots(profileKey, bucketKey);

            // 优先找空槽 [0..4] 对应槽号 [1..5]
            for (int i = 0; i < MaxSlotsPerSurvivor; i++)
            {
                // The first empty slot wins, so if slots 1 and 2 are filled and slot 3 is empty,
                // the result is 3.
                if (slots[i] == null)
                    return i + 1;
            }

            // 全满——找最老的非锁槽
            int oldestIdx = -1;
            // Among unlocked slots, the earliest parsable time wins. A slot with an unparsable
            // time is taken only as a placeholder: oldestTime stays at MaxValue, so any later
            // unlocked slot with a valid time replaces it. For example, with slot 1 locked, slot 2
            // at 10:00, slot 3 at 09:00, slot 4 unparsable and slot 5 locked, the result is 3.
            var oldestTime = DateTime.MaxValue;

            for (int i = 0; i < MaxSlotsPerSurvivor; i++)
            {
                var s = slots[i];
                if (s == null || s.isLocked)
                    continue;

                if (DateTime.TryParse(s.savedUtcIso, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal, out var dt))
                {
                    if (dt < oldestTime)
                    {
                        oldestTime = dt;
                        oldestIdx = i;
                    }
                }
                else if (oldestIdx == -1)
                {
                    oldestIdx = i; // 时间无效时作为兜底
                }
            }

            // Converts the 0-based index back to a 1-based slot number.
            return oldestIdx == -1 ? NoAvailableSlot : oldestIdx + 1;
        }

        /// <summary>
        /// 判断某职业的所有槽位是否已经全被锁定（必须 5 个槽皆有存档且皆为锁定状态）。
        /// </summary>
        public static bool AreAllSlotsLocked(string profileKey, string bucketKey)
        {
            // An empty bucket, any empty slot or any unlocked slot makes this false. All five
            // slots must load and be locked.
            if (string.IsNullOrEmpty(bucketKey)) return false;
            var slots = GetSurvivorSlots(profileKey, bucketKey);
            for (int i = 0; i < MaxSlotsPerSurvivor; i++)
            {
                if (slots[i] == null || !slots[i].isLocked)
                    return false;
            }
            return true;
        }

        /// <summary>判断当前玩家档名下，是否已经拥有任意多人快照。</summary>
        public static bool HasAnyMultiplayerSnapshots(string profileKey)
        {
            // Any readable snapshot in the shared multiplayer bucket counts. Unreadable files are
            // ignored.
            var slots = GetSurvivorSlots(profileKey, MultiplayerBucket);
            for (int i = 0; i < MaxSlotsPerSurvivor; i++)
            {
                if (slots[i] != null)
                    return true;
            }
            return false;
        }

        /// <summary>切换某一具体槽位的锁定状态（读取后写回）</summary>
        /// <param name="profileKey">账户档名标识</param>
        /// <param name="bucketKey">职业或多人共享桶标识</param>
        /// <param name="slotIndex">槽号 [1..5]</param>
        /// <param name="newLockedState">输出切换后的状态</param>
        /// <returns>是否操作成功</returns>
        public static bool ToggleSlotLock(string profileKey, string bucketKey, int slotIndex, out bool newLockedState)
        {
            newLockedState = false;
            // Rewrites the whole file with only the flag flipped. savedUtcIso is left unchanged,
            // so locking or unlocking does not change which slot counts as oldest.
            var snap = LoadSlot(profileKey, bucketKey, slotIndex);
            if (snap == null) return false;

            snap.isLocked = !snap.isLocked;
            newLockedState = snap.isLocked;

            try
            {
                var json = UnityEngine.JsonUtility.ToJson(snap, true);
                WriteSlotJson(profileKey, bucketKey, slotIndex, json);
                CeniReloadPlugin.Log?.LogInfo(
                    $"{(newLockedState ? "Locked" : "Unlocked")} checkpoint: {bucketKey} Slot {slotIndex}");
                return true;
            }
            catch (Exception ex)
            {
                CeniReloadPlugin.Log?.LogError($"Failed to toggle lock on {bucketKey} Slot {slotIndex}: {ex}");
                return false;
            }
        }

        // ================================================================
        // 存盘
        // ================================================================

        /// <summary>
        /// 将快照写入磁盘。targetSlot=-1 自动选槽（无空位则覆盖最老非锁槽）。
        /// targetSlot 取 [1..5]=手动覆盖（若该槽未锁），其他值=自动选槽。
        /// </summary>
        public static SaveSlotResult SaveSnapshotWithStatus(CheckpointSnapshot snapshot, int targetSlot = -1)
        {
            // survivorBodyName is required even for multiplayer snapshots, because it is the last
            // fallback for the bucket.
            if (snapshot == null || string.IsNullOrEmpty(snapshot.survivorBodyName))
                return SaveSlotResult.Failed;

            try
            {
                // The resolved profile key is written back into the snapshot, so the saved JSON
                // records which profile it belongs to.
                var profileKey = string.IsNullOrEmpty(snapshot.profileKey)
                    ? GetCurrentProfileKey()
                    : snapshot.profileKey;
                snapshot.profileKey = profileKey;

                // The chosen bucket is stored in vaultBucket, so GetStorageBucket and later loads
                // return this same directory.
                var bucket = snapshot.GetStorageBucket();
                if (string.IsNullOrEmpty(bucket))
                    bucket = snapshot.survivorBodyName;
                snapshot.vaultBucket = bucket;

                int finalSlot;
                // A manual slot from 1 to 5 is refused only if it holds a readable, locked
                // snapshot. An unreadable file there counts as unlocked and is overwritten. Any
                // other targetSlot value, such as -1, 0 or 6, goes to automatic selection.
                if (targetSlot >= 1 && targetSlot <= MaxSlotsPerSurvivor)
                {
                    var existing = LoadSlot(profileKey, bucket, targetSlot);
                    if (existing != null && existing.isLocked)
                    {
                        CeniReloadPlugin.Log?.LogWarning(
                            $"Refused to overwrite locked checkpoint: {bucket} Slot {targetSlot}.");
                        // A single locked target slot reports AllSlotsLocked, the same result as a
                        // fully locked bucket.
                        return SaveSlotResult.AllSlotsLocked; // 记为由于封锁而无法覆盖
                    }
                    finalSlot = targetSlot;
                }
                else
                {
                    // 自动选槽: 5槽满时覆盖最老非锁槽
                    finalSlot = PickAutoSaveSlot(profileKey, bucket);
                    if (finalSlot == NoAvailableSlot)
                    {
                        CeniReloadPlugin.Log?.LogWarning(
                            $"Auto-save skipped: all {MaxSlotsPerSurvivor} slots for {bucket} are locked.");
                        return SaveSlotResult.AllSlotsLocked;
                    }
                }

                // Every new save is unlocked. The time uses the "O" round-trip format in UTC,
                // whose fixed layout lets GetAllProfileSnapshots sort these strings ordinally in
                // time order.
                snapshot.slotIndex = finalSlot;
                snapshot.isLocked = false;
                snapshot.savedUtcIso = DateTime.UtcNow.ToString("O");
                var json = UnityEngine.JsonUtility.ToJson(snapshot, true);
                WriteSlotJson(profileKey, bucket, finalSlot, json);

                // The backend is checked again after the write; this is used only for the log
                // message.
                var backend = IsUsingCloudStorage() ? "Cloud" : "Local";
                CeniReloadPlugin.Log?.LogInfo(
                    $"Saved checkpoint [{backend}]: {bucket} Slot {finalSlot} " +
                    $"(Stage {snapshot.stageClearCount + 1}: {snapshot.stageSceneName})");
                return SaveSlotResult.Saved;
            }
            catch (Exception ex)
            {
                CeniReloadPlugin.Log?.LogError($"Failed to save checkpoint: {ex}");
                return SaveSlotResult.Failed;
            }
        }

        public static bool SaveSnapshot(CheckpointSnapshot snapshot, int targetSlot = -1)
        {
            // Collapses the detailed result, so both Failed and AllSlotsLocked become false.
            return SaveSnapshotWithStatus(snapshot, targetSlot) == SaveSlotResult.Saved;
        }

        // ================================================================
        // 查询 — 读取单个槽文件
        // ================================================================

        /// <summary>
        /// 读取指定职业指定槽位的存档。文件不存在或损坏时返回 null。
        /// </summary>
        public static CheckpointSnapshot LoadSlot(string profileKey, string bucketKey, int slotIndex)
        {
            // An out-of-range slot or an empty bucket returns null without touching storage.
            if (slotIndex < 1 || slotIndex > MaxSlotsPerSurvivor || string.IsNullOrEmpty(bucketKey))
                return null;

            try
            {
                var json = ReadSlotJson(profileKey, bucketKey, slotIndex);
                if (string.IsNullOrEmpty(json))
                    return null;

                var snapshot = UnityEngine.JsonUtility.FromJson<CheckpointSnapshot>(json);
                // Parsed data without a stage scene name is treated as an empty slot.
                if (snapshot == null || string.IsNullOrEmpty(snapshot.stageSceneName))
                    return null;

                // The slot number comes from the file's position rather than the stored value. An
                // empty bucket is filled in from the directory it was read from.
                snapshot.slotIndex = slotIndex;
                if (string.IsNullOrEmpty(snapshot.vaultBucket))
                    snapshot.vaultBucket = bucketKey;
                return snapshot;
            }
            catch (Exception ex)
            {
                // Any exception, from I/O or from parsing, is logged as a corrupted slot and
                // yields null.
                CeniReloadPlugin.Log?.LogWarning(
                    $"Corrupted checkpoint at '{bucketKey}/slot_{slotIndex}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 加载指定职业的所有槽位，返回长度 5 的数组。
        /// 空槽位/读取失败的槽在对应下标位置返回 null。
        /// </summary>
        /// <returns>长度 5 的数组, [0]=Slot1 ... [4]=Slot5</returns>
        public static CheckpointSnapshot[] GetSurvivorSlots(string profileKey, string bucketKey)
        {
            // Always has length 5. An empty bucket returns five nulls.
            var result = new CheckpointSnapshot[MaxSlotsPerSurvivor];

            if (string.IsNullOrEmpty(bucketKey))
                return result;

            for (int i = 1; i <= MaxSlotsPerSurvivor; i++)
                result[i - 1] = LoadSlot(profileKey, bucketKey, i);

            return result;
        }

        /// <summary>
        /// 枚举当前账档根目录下的所有角色子目录，
        /// 按 savedUtcIso 降序返回所有存档的扁平列表。
        /// </summary>
        public static List<CheckpointSnapshot> GetAllProfileSnapshots(string profileKey)
        {
            var list = new List<CheckpointSnapshot>();

            try
            {
                // Each bucket subdirectory's name fills vaultBucket for snapshots that lack one.
                // Unlike LoadSlot, slotIndex keeps whatever value was stored in the JSON.
                if (IsUsingCloudStorage())
                {
                    var fs = RoR2.RoR2Application.cloudStorage;
                    var profileDir = GetCloudVaultRoot() / SanitizePathSegment(profileKey);
                    if (fs.DirectoryExists(profileDir))
                    {
                        foreach (var bucketPath in fs.EnumerateDirectories(profileDir))
                        {
                            var requestedBucket = bucketPath.GetName();
                            foreach (var filePath in fs.EnumerateFiles(bucketPath, "*" + FileExtension))
                            {
                                var json = fs.ReadAllText(filePath, Encoding.UTF8);
                                TryAddSnapshotFromJson(json, requestedBucket, list);
                            }
                        }
                    }
                }
                else
                {
                    var localProfileDir = Path.Combine(LocalVaultRoot, SanitizePathSegment(profileKey));
                    if (Directory.Exists(localProfileDir))
                    {
                        foreach (var bucketDir in Directory.GetDirectories(localProfileDir))
                        {
                            var requestedBucket = Path.GetFileName(bucketDir);
                            foreach (var file in Directory.GetFiles(bucketDir, "*" + FileExtension))
                            {
                                var json = File.ReadAllText(file, Encoding.UTF8);
                                TryAddSnapshotFromJson(json, requestedBucket, list);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A single try block wraps the whole enumeration, so the first read failure stops
                // the scan. The snapshots collected before it are still sorted and returned.
                CeniReloadPlugin.Log?.LogWarning("Failed to enumerate checkpoints: " + ex.Message);
            }

            // Sorts newest first by ordinal comparison of the "O" timestamps. A null savedUtcIso
            // sorts last.
            list.Sort((a, b) => string.Compare(b.savedUtcIso, a.savedUtcIso, StringComparison.Ordinal));
            return list;
        }

        /// <summary>尝试将一个 JSON 字符串解析为快照并追加到列表</summary>
        private static void TryAddSnapshotFromJson(string json, string bucketName, List<CheckpointSnapshot> list)
        {
            // Empty text, unparsable JSON or a missing stage scene name are skipped without
            // logging, unlike LoadSlot.
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                var snapshot = UnityEngine.JsonUtility.FromJson<CheckpointSnapshot>(json);
                if (snapshot != null && !string.IsNullOrEmpty(snapshot.stageSceneName))
                {
                    if (string.IsNullOrEmpty(snapshot.vaultBucket))
                        snapshot.vaultBucket = bucketName;
                    list.Add(snapshot);
                }
            }
            catch { /* 损坏的文件静默跳过 */ }
        }

        // ================================================================
        // 删除 — 指定槽位
        // ================================================================

        /// <summary>删除指定职业指定槽位的存档。成功返回 true。</summary>
        public static bool DeleteSlot(string profileKey, string bucketKey, int slotIndex)
        {
            if (slotIndex < 1 || slotIndex > MaxSlotsPerSurvivor || string.IsNullOrEmpty(bucketKey))
                return false;

            // A slot with no file returns false before anything is loaded.
            if (!SlotFileExists(profileKey, bucketKey, slotIndex))
                return false;

            // 加载并检查：禁止删除锁定存档
            var existing = LoadSlot(profileKey, bucketKey, slotIndex);
            // A locked snapshot is never deleted. A file that fails to load gives null here and so
            // can still be deleted.
            if (existing != null && existing.isLocked)
            {
                CeniReloadPlugin.Log?.LogWarning(
                    $"Refused to delete locked checkpoint: {bucketKey} Slot {slotIndex}");
                return false;
            }

            try
            {
                // Exceptions from the backend are caught and logged, and the method returns false.
                DeleteSlotFile(profileKey, bucketKey, slotIndex);
                CeniReloadPlugin.Log?.LogInfo($"Deleted checkpoint: {bucketKey} Slot {slotIndex}");
                return true;
            }
            catch (Exception ex)
            {
                CeniReloadPlugin.Log?.LogError(
                    $"Failed to delete checkpoint '{bucketKey}/slot_{slotIndex}': {ex}");
                return false;
            }
        }
    }
}
