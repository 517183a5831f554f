/*
 * Declares the plain serializable records that a CheckpointSnapshot holds for each player and each
 * minion, plus the entry types for items, temporary items, equipment and plugin stamps. Items and
 * equipment are stored by name. Every list field starts out as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Torrenix.CeniReload.Model
{
    /// <summary>
    /// 单机或联机中的一名玩家
    /// </summary>
    [Serializable]
    public class PlayerSnapshot
    {
        /// <summary>玩家序号</summary>
        public int userIndex;
        /// <summary>玩家标识的字符串形式</summary>
        public string playerId;
        public string playerName;
        public string bodyName;

        public uint money;
        public uint voidCoins;
        public float luck;
        public uint infusionBonus;

        public int activeEquipmentSlot;
        public int activeEquipmentSet;

        /// <summary>Loadout 的 Base64 编码</summary>
        public string loadoutBase64;

        /// <summary>
        /// GetTotalItemCount sums the positive counts from this list across all players.
        /// </summary>
        public List<ItemEntry>        items      = new List<ItemEntry>();
        /// <summary>
        /// Temporary items keep a float value instead of a count. GetTotalTempItemCount rounds each
        /// positive finite value up.
        /// </summary>
        public List<TempItemEntry>    tempItems  = new List<TempItemEntry>();
        public List<EquipmentEntry>   equipments = new List<EquipmentEntry>();
        /// <summary>
        /// GetTotalMinionCount counts these entries, one per minion, whatever each minion carries.
        /// </summary>
        public List<MinionSnapshot>   minions    = new List<MinionSnapshot>();
        /// <summary>
        /// A non-empty devotion list on any player makes HasEvolutionOrDevotion return true.
        /// </summary>
        public List<ItemEntry>        devotionItems = new List<ItemEntry>();
    }

    /// <summary>单个物品：总数</summary>
    [Serializable]
    public class ItemEntry
    {
        public string itemName;
        public int    count;
    }

    /// <summary>临时物品：原始数值</summary>
    [Serializable]
    public class TempItemEntry
    {
        public string itemName;
        public float  rawValue;
    }

    [Serializable]
    public class EquipmentEntry
    {
        public uint  slot;
        public uint  set;
        public string equipmentName;
        public byte  charges;
        public float cooldownRemaining;
    }

    [Serializable]
    public class MinionSnapshot
    {
        public string masterName;
        public string bodyName;

        public List<ItemEntry>        items      = new List<ItemEntry>();
        public List<TempItemEntry>    tempItems  = new List<TempItemEntry>();
        public List<EquipmentEntry>   equipments = new List<EquipmentEntry>();
    }

    [Serializable]
    public class PluginStamp
    {
        /// <summary>
        /// HasModMismatch looks up each stamp by this GUID in the live BepInEx plugin table and
        /// compares version with an ordinal, case-sensitive string match.
        /// </summary>
        public string guid;
        public string version;
    }
}
