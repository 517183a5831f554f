// Stand-in for the host (the game): the content catalogs that the plug-in reads. The host fills
// them with its content; each lookup works over what was filled.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// This stub has only the flag; RoR2's ResourceAvailability also runs the callbacks queued with
    /// CallWhenAvailable once the resource becomes available.
    /// </summary>
    public sealed class ResourceAvailability
    {
        public bool available { get; internal set; }
    }

    public enum ItemIndex
    {
        None = -1,
    }

    /// <summary>
    /// RoR2's ItemDef also carries an itemIndex that its catalog assigns; in this stub an item's
    /// index is only its position in the array given to SetItemDefs.
    /// </summary>
    public class ItemDef : ScriptableObject
    {
        public string nameToken;
    }

    public static class ItemCatalog
    {
        private static ItemDef[] _defs = Array.Empty<ItemDef>();

        public static int itemCount => _defs.Length;

        public static void SetItemDefs(ItemDef[] defs)
        {
            _defs = defs;
        }

        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < _defs.Length ? _defs[(int)index] : null;

        public static ItemIndex FindItemIndex(string name)
        {
            for (int i = 0; i < _defs.Length; i++)
            {
                if (_defs[i].name == name) return (ItemIndex)i;
            }
            return ItemIndex.None;
        }
    }

    public enum EquipmentIndex
    {
        None = -1,
    }

    public class EquipmentDef : ScriptableObject
    {
    }

    public static class EquipmentCatalog
    {
        private static EquipmentDef[] _defs = Array.Empty<EquipmentDef>();

        public static void SetEquipmentDefs(EquipmentDef[] defs)
        {
            _defs = defs;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < _defs.Length ? _defs[(int)index] : null;

        public static EquipmentIndex FindEquipmentIndex(string name)
        {
            for (int i = 0; i < _defs.Length; i++)
            {
                if (_defs[i].name == name) return (EquipmentIndex)i;
            }
            return EquipmentIndex.None;
        }
    }

    public enum BodyIndex
    {
        None = -1,
    }

    public static class BodyCatalog
    {
        private static GameObject[] _prefabs = Array.Empty<GameObject>();

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        /// <summary>Body prefabs, each with a CharacterBody; a body is known by its prefab's name.</summary>
        public static void SetBodyPrefabs(GameObject[] prefabs)
        {
            _prefabs = prefabs;
            availability.available = true;
        }

        public static BodyIndex FindBodyIndex(string bodyName) => Find(bodyName, StringComparison.Ordinal);
        public static BodyIndex FindBodyIndexCaseInsensitive(string bodyName) => Find(bodyName, StringComparison.OrdinalIgnoreCase);

        private static BodyIndex Find(string bodyName, StringComparison comparison)
        {
            for (int i = 0; i < _prefabs.Length; i++)
            {
                if (_prefabs[i] != null && string.Equals(_prefabs[i].name, bodyName, comparison)) return (BodyIndex)i;
            }
            return BodyIndex.None;
        }

        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < _prefabs.Length ? _prefabs[(int)index] : null;

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
    }

    public enum SurvivorIndex
    {
        None = -1,
    }

    public class SurvivorDef : ScriptableObject
    {
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
        public GameObject bodyPrefab;
        public string displayNameToken;
        public string cachedName;
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] _defs = Array.Empty<SurvivorDef>();

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static IEnumerable<SurvivorDef> allSurvivorDefs => _defs;

        public static void SetSurvivorDefs(SurvivorDef[] defs)
        {
            _defs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].survivorIndex = (SurvivorIndex)i;
            availability.available = true;
        }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex index) => index >= 0 && (int)index < _defs.Length ? _defs[(int)index] : null;

        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab)
        {
            foreach (SurvivorDef def in _defs)
            {
                if (def.bodyPrefab != null && def.bodyPrefab == bodyPrefab) return def;
            }
            return null;
        }

        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex bodyIndex)
        {
            SurvivorDef def = FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(bodyIndex));
            return def != null ? def.survivorIndex : SurvivorIndex.None;
        }

        public static Texture GetSurvivorPortrait(SurvivorIndex index)
        {
            GameObject body = GetSurvivorDef(index)?.bodyPrefab;
            return body != null ? body.GetComponent<CharacterBody>()?.portraitIcon : null;
        }
    }

    public static class MasterCatalog
    {
        public struct MasterIndex : IEquatable<MasterIndex>
        {
            private readonly int _value;

            public MasterIndex(int value)
            {
                _value = value;
            }

            public static readonly MasterIndex none = new MasterIndex(-1);

            public static explicit operator int(MasterIndex index) => index._value;
            public static bool operator ==(MasterIndex a, MasterIndex b) => a._value == b._value;
            public static bool operator !=(MasterIndex a, MasterIndex b) => a._value != b._value;
            public bool Equals(MasterIndex other) => _value == other._value;
            public override bool Equals(object obj) => obj is MasterIndex m && m._value == _value;
            public override int GetHashCode() => _value;
        }

        private static GameObject[] _prefabs = Array.Empty<GameObject>();

        /// <summary>Master prefabs, each with a CharacterMaster; a master is known by its prefab's name.</summary>
        public static void SetMasterPrefabs(GameObject[] prefabs) => _prefabs = prefabs;

        public static MasterIndex FindMasterIndex(string masterName)
        {
            for (int i = 0; i < _prefabs.Length; i++)
            {
                if (_prefabs[i] != null && _prefabs[i].name == masterName) return new MasterIndex(i);
            }
            return MasterIndex.none;
        }

        /// <summary>A live master is matched to its prefab by name ("XMaster(Clone)" is XMaster).</summary>
        public static MasterIndex FindMasterIndex(GameObject masterObject) => masterObject != null ? FindMasterIndex(masterObject.name.Replace("(Clone)", "")) : MasterIndex.none;

        public static GameObject GetMasterPrefab(MasterIndex index)
        {
            int i = (int)index;
            return i >= 0 && i < _prefabs.Length ? _prefabs[i] : null;
        }

        public static GameObject FindMasterPrefab(string masterName) => GetMasterPrefab(FindMasterIndex(masterName));

        public static string GetMasterName(MasterIndex index) => GetMasterPrefab(index)?.name;
    }

    public enum SceneType
    {
        Invalid = -1,
        Menu = 0,
        Stage = 1,
        Intermission = 3,
    }

    public class SceneDef : ScriptableObject
    {
        public string baseSceneName => name;
        public string nameToken;
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder = 1;
    }

    public static class SceneCatalog
    {
        private static SceneDef[] _defs = Array.Empty<SceneDef>();

        internal static SceneDef currentSceneDef;

        public static IEnumerable<SceneDef> allSceneDefs => _defs;

        public static void SetSceneDefs(SceneDef[] defs) => _defs = defs;

        public static SceneDef FindSceneDef(string sceneName)
        {
            foreach (SceneDef def in _defs)
            {
                if (def.baseSceneName == sceneName) return def;
            }
            return null;
        }

        public static SceneDef GetSceneDefForCurrentScene() => currentSceneDef;
    }

    public enum GameModeIndex
    {
        Invalid = -1,
    }

    public static class GameModeCatalog
    {
        private static Run[] _prefabs = Array.Empty<Run>();

        /// <summary>Run prefabs (Run or InfiniteTowerRun); a game mode is known by its prefab's name.</summary>
        public static void SetGameModePrefabComponents(Run[] prefabs) => _prefabs = prefabs;

        public static Run GetGameModePrefabComponent(GameModeIndex index) => index >= 0 && (int)index < _prefabs.Length ? _prefabs[(int)index] : null;

        public static string GetGameModeName(GameModeIndex index) => GetGameModePrefabComponent(index)?.gameObject.name;

        public static GameModeIndex FindGameModeIndex(string gameModeName)
        {
            for (int i = 0; i < _prefabs.Length; i++)
            {
                if (_prefabs[i].gameObject.name == gameModeName) return (GameModeIndex)i;
            }
            return GameModeIndex.Invalid;
        }
    }

    /// <summary>
    /// RoR2's DifficultyIndex goes on past Hard with the Eclipse levels; this stub stops at Hard.
    /// </summary>
    public enum DifficultyIndex
    {
        Invalid = -1,
        Easy = 0,
        Normal = 1,
        Hard = 2,
    }

    public class DifficultyDef
    {
        public string nameToken;

        /// <summary>
        /// RoR2's DifficultyDef constructor also takes a scaling value, an icon, a description
        /// token, a color, a server tag and whether the difficulty counts as hard mode; this stub
        /// keeps only the name token.
        /// </summary>
        public DifficultyDef(string nameToken)
        {
            this.nameToken = nameToken;
        }
    }

    public static class DifficultyCatalog
    {
        private static DifficultyDef[] _defs = Array.Empty<DifficultyDef>();

        /// <summary>Indexed by DifficultyIndex: Easy, Normal, Hard, then any others.</summary>
        public static void SetDifficultyDefs(DifficultyDef[] defs) => _defs = defs;

        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) => index >= 0 && (int)index < _defs.Length ? _defs[(int)index] : null;
    }
}
