/*
 * Holds one run's saved state as a serializable object that VaultRepository turns into JSON with
 * JsonUtility and reads back from it. It also offers helpers that derive display text, totals and
 * compatibility checks from those fields. Run-wide values sit on this class, and each player's
 * data sits in the players list. Most helpers only read fields. GetFirstMissingSurvivorName and
 * HasModMismatch also query the live BodyCatalog and the BepInEx plugin table, so their answers
 * depend on the current game session. GetStorageBucket chooses the vault directory that a snapshot
 * is filed under.
 */
using System;
using System.Collections.Generic;
using Torrenix.CeniReload.Storage;
using RoR2;
using UnityEngine;

namespace Torrenix.CeniReload.Model
{
    /// <summary>
    /// 根快照 —— 描述一次完整 Run 的状态切片。
    /// 单机=完整 run；多人=所有玩家快照。
    /// </summary>
    [Serializable]
    public class CheckpointSnapshot
    {
        // ----------------------------------------------------------------
        // 头部元数据（供 UI 与文件管理）
        // ----------------------------------------------------------------
        public int    schemaVersion     = 1;

        /// <summary>快照槽索引: 1-5=存档槽, 0=尚未写盘</summary>
        public int    slotIndex;

        /// <summary>该槽位是否已锁定（锁定后禁止覆盖与删除）</summary>
        public bool   isLocked;

        /// <summary>是否多人游戏（与玩家数量一起用于 bucket 推断）</summary>
        public bool   isMultiplayerRun  = false;

        /// <summary>该快照所属的职业桶；老快照为空时按 survivorBodyName 推断。</summary>
        public string vaultBucket;

        /// <summary>ISO 时间字符串，用于排序/显示/覆盖判定</summary>
        public string savedUtcIso;

        /// <summary>账档档名（file name），用于区分不同登录账户; 缺失时回退为默认</summary>
        public string profileKey;

        /// <summary>生存者身体预制体名（用于回放适配）</summary>
        public string survivorBodyName;

        /// <summary>生存者显示名 token（用于 UI 展示）</summary>
        public string survivorDisplayToken;

        /// <summary>游戏模式名</summary>
        public string gameModeName;

        /// <summary>当前场景名</summary>
        public string stageSceneName;

        /// <summary>当前场景显示名 token（UI 展示）</summary>
        public string stageDisplayToken;

        /// <summary>已通过的关卡数（0-based 计数）</summary>
        public int stageClearCount;
        /// <summary>loop 完成次数</summary>
        public int loopClearCount;
        /// <summary>进入当前 loop 时的 stageClearCount 基准</summary>
        public int stageClearCountAtLoopStart;

        /// <summary>Run.fixedTime —— 整本局时计</summary>
        public float runFixedTime;

        /// <summary>难度名（保留供 UI 展示）</summary>
        public string difficultyName;
        public string difficultyDisplayToken;

        /// <summary>Run 种子（UInt64）</summary>
        public ulong seed;

        /// <summary>Run.shopPortalCount</summary>
        public int shopPortalCount;

        /// <summary>
        /// 游戏规则簿。
        /// 用 Base64 编码保存在 JSON。
        /// </summary>
        public string ruleBookBase64;

        // ================================================================
        // 模拟物 Simulacrum 状态
        // ================================================================
        public List<ItemEntry> simulacrumEnemyItems = new List<ItemEntry>();
        /// <summary>
        /// IsSimulacrum treats any wave index above zero as a Simulacrum run, even when
        /// gameModeName is empty.
        /// </summary>
        public int simulacrumWaveIndex;
        public int simulacrumEnemyItemPatternIndex;

        // ================================================================
        // 进化神器 Evolution 状态
        // ================================================================
        public List<ItemEntry> evolutionMonsterItems = new List<ItemEntry>();
        public ulong teamExperience;
        public int evolutionItemIterator;

        /// <summary>事件标志</summary>
        public List<string> eventFlags = new List<string>();

        /// <summary>本次快照发生时装载于本地的插件清单；用于检测插件是否一致。</summary>
        public List<PluginStamp> loadedPlugins = new List<PluginStamp>();

        /// <summary>每名玩家的私有快照（单机长度=1）</summary>
        public List<PlayerSnapshot> players = new List<PlayerSnapshot>();

        // ================================================================
        // 便捷格式化
        // ================================================================
        public string FormatRunTime()
        {
            // Negative times are clamped to zero. TotalHours is used instead of Hours, so runs
            // longer than a day keep counting: 3725.4 s gives "01:02:05", 125 s gives "02:05", and
            // 90000 s gives "25:00:00".
            var span = TimeSpan.FromSeconds(Math.Max(0f, runFixedTime));
            return span.TotalHours >= 1
                ? $"{(int)span.TotalHours:D2}:{span.Minutes:D2}:{span.Seconds:D2}"
                : $"{span.Minutes:D2}:{span.Seconds:D2}";
        }

        public string FormatSavedDate()
        {
            // SaveSnapshotWithStatus writes this field with the round-trip "O" format in UTC.
            // RoundtripKind keeps it marked as UTC, so ToLocalTime converts it correctly. An
            // unparsable value is shown as it is, and a null value is shown as "-".
            if (DateTime.TryParse(savedUtcIso, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                return dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            return savedUtcIso ?? "-";
        }

        /// <summary>
        /// Adds up stack counts across every player and skips null players, null lists and null
        /// entries. The lifted comparison also drops zero and negative counts, so counts 3, 0, -1
        /// and 2 give 5.
        /// </summary>
        public int GetTotalItemCount()
        {
            var total = 0;
            if (players == null) return 0;
            foreach (var pl in players)
            {
                if (pl?.items == null) continue;
                foreach (var it in pl.items)
                    if (it?.count > 0) total += it.count;
            }
            return total;
        }

        /// <summary>
        /// Each finite, positive raw value is rounded up before it is added, so 0.2 and 2.5 give 1
        /// + 3 = 4. NaN, infinities and values of zero or below are ignored.
        /// </summary>
        public int GetTotalTempItemCount()
        {
            var total = 0;
            if (players == null) return 0;
            foreach (var pl in players)
            {
                if (pl?.tempItems == null) continue;
                foreach (var t in pl.tempItems)
                    if (t != null && !float.IsNaN(t.rawValue) && !float.IsInfinity(t.rawValue) && t.rawValue > 0f)
                        total += Mathf.CeilToInt(t.rawValue);
            }
            return total;
        }

        /// <summary>
        /// Counts minion entries, not the items they hold. Players whose minion list is null add
        /// nothing.
        /// </summary>
        public int GetTotalMinionCount()
        {
            var total = 0;
            if (players == null) return 0;
            foreach (var pl in players)
            {
                if (pl?.minions != null) total += pl.minions.Count;
            }
            return total;
        }

        /// <summary>
        /// A run counts as multiplayer when the saved flag is set or when more than one player
        /// entry exists, even if the flag is false.
        /// </summary>
        public bool IsMultiplayer()
        {
            return isMultiplayerRun || (players != null && players.Count > 1);
        }

        /// <summary>
        /// 推荐的磁盘桶名: 优先使用保存时写入的 bucket; 老快照兼容返回 survivorBodyName。
        /// </summary>
        public string GetStorageBucket()
        {
            // A bucket stored at save time always wins, so a snapshot stays in the directory it
            // was filed under. Otherwise a solo run falls back to its survivor body name, which
            // may be empty; SaveSnapshotWithStatus then substitutes survivorBodyName itself.
            if (!string.IsNullOrEmpty(vaultBucket))
                return vaultBucket;

            if (!IsMultiplayer())
                return survivorBodyName;

            return VaultRepository.MultiplayerBucket;
        }

        /// <summary>
        /// Also matches by game mode name, using a case-insensitive substring search for
        /// "InfiniteTower".
        /// </summary>
        public bool IsSimulacrum()
        {
            if (simulacrumWaveIndex > 0)
                return true;
            if (!string.IsNullOrEmpty(gameModeName) &&
                gameModeName.IndexOf("InfiniteTower", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// True when monster items were recorded for Evolution, or when any player has at least one
        /// devotion item.
        /// </summary>
        public bool HasEvolutionOrDevotion()
        {
            if (evolutionMonsterItems != null && evolutionMonsterItems.Count > 0)
                return true;
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    if (players[i]?.devotionItems != null && players[i].devotionItems.Count > 0)
                        return true;
                }
            }
            return false;
        }

        public bool IsSpecialModeOrArtifact()
        {
            return IsSimulacrum() || HasEvolutionOrDevotion();
        }

        public bool HasMissingSurvivors()
        {
            return !string.IsNullOrEmpty(GetFirstMissingSurvivorName());
        }

        /// <summary>
        /// Returns empty while BodyCatalog is not yet available, so "not loaded" reads as "nothing
        /// missing". The root survivor is checked first, then each player in list order. The first
        /// body name that FindBodyPrefab cannot resolve is returned, and null or blank names are
        /// skipped.
        /// </summary>
        public string GetFirstMissingSurvivorName()
        {
            if (!BodyCatalog.availability.available)
                return string.Empty;

            if (!string.IsNullOrEmpty(survivorBodyName))
            {
                if (BodyCatalog.FindBodyPrefab(survivorBodyName) == null)
                    return survivorBodyName;
            }

            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    var player = players[i];
                    if (player == null || string.IsNullOrEmpty(player.bodyName))
                        continue;
                    if (BodyCatalog.FindBodyPrefab(player.bodyName) == null)
                        return player.bodyName;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns false when nothing was recorded or no live table exists, because there is
        /// nothing to compare. A different plugin count, a stamp without a GUID, a GUID that is not
        /// loaded now, or a version string that is not an exact ordinal match all count as a
        /// mismatch.
        /// </summary>
        public bool HasModMismatch()
        {
            if (loadedPlugins == null || loadedPlugins.Count == 0) return false;
            var currentPlugins = BepInEx.Bootstrap.Chainloader.PluginInfos;
            if (currentPlugins == null) return false;
            if (currentPlugins.Count != loadedPlugins.Count) return true;
            
            foreach (var stamp in loadedPlugins)
            {
                if (stamp == null || string.IsNullOrEmpty(stamp.guid))
                    return true;

                if (!currentPlugins.TryGetValue(stamp.guid, out var local))
                    return true; 

                // A missing metadata or version object turns into an empty string, so the
                // comparison below always compares two strings.
                var localVersion = local?.Metadata?.Version?.ToString() ?? "";
                if (!string.Equals(localVersion, stamp.version, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }
}
