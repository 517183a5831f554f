// Stand-in for the host (the game): the run, its stages, players, masters, inventories, loadouts,
// rule book, users, language, chat and cloud storage, as plain working parts. The methods that the
// plug-in hooks with Harmony are marked NoInlining so that the patches are reached.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Zio;

namespace RoR2
{
    public static class RoR2Application
    {
        /// <summary>The game's cloud file system; null when the platform has none. The host sets it.</summary>
        public static IFileSystem cloudStorage { get; set; }
    }

    public static class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Strings = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The player's language; the host may switch it at any time.</summary>
        public static string currentLanguageName { get; set; } = "en";

        public static void SetString(string languageName, string token, string value)
        {
            if (!Strings.TryGetValue(languageName, out Dictionary<string, string> table))
            {
                table = new Dictionary<string, string>();
                Strings[languageName] = table;
            }
            table[token] = value;
        }

        /// <summary>The token's text in the current language, else in English, else the token itself.</summary>
        public static string GetString(string token)
        {
            if (Strings.TryGetValue(currentLanguageName ?? "en", out Dictionary<string, string> table) && table.TryGetValue(token, out string text))
            {
                return text;
            }
            if (Strings.TryGetValue("en", out table) && table.TryGetValue(token, out text))
            {
                return text;
            }
            return token;
        }
    }

    public static class Chat
    {
        private static readonly List<string> Log = new List<string>();

        public static ReadOnlyCollection<string> readOnlyLog => Log.AsReadOnly();

        public static void AddMessage(string message) => Log.Add(message);

        public static void Clear() => Log.Clear();
    }

    public class UserProfile
    {
        public string fileName;
        public string name;
        public Loadout loadout = new Loadout();
        private SurvivorDef _survivorPreference;

        public SurvivorDef GetSurvivorPreference() => _survivorPreference;

        public void SetSurvivorPreference(SurvivorDef survivorDef) => _survivorPreference = survivorDef;
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public ulong platformUserId;
        public NetworkUser currentNetworkUser;
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> Users = new List<LocalUser>();

        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList => Users.AsReadOnly();

        /// <summary>The host signs a profile in on this machine.</summary>
        public static LocalUser AddUser(UserProfile profile, ulong platformUserId = 0)
        {
            LocalUser user = new LocalUser { userProfile = profile, platformUserId = platformUserId };
            Users.Add(user);
            return user;
        }

        public static void ClearUsers() => Users.Clear();

        public static LocalUser GetFirstLocalUser() => Users.Count > 0 ? Users[0] : null;
    }

    [Serializable]
    public struct NetworkUserId
    {
        public ulong value;
        public string strValue;
        public byte subId;

        public NetworkUserId(ulong value, byte subId)
        {
            this.value = value;
            strValue = null;
            this.subId = subId;
        }

        public NetworkUserId(string strValue, byte subId)
        {
            value = 0UL;
            this.strValue = strValue;
            this.subId = subId;
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        private static readonly List<NetworkUser> Instances = new List<NetworkUser>();

        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList => Instances.AsReadOnly();

        public NetworkUserId id;
        public string userName;
        public bool isLocalPlayer;
        public LocalUser localUser;
        public CharacterMaster master;
        /// <summary>A remote player's pick; a local player's comes from its profile.</summary>
        public SurvivorDef survivorPreference;

        public SurvivorDef GetSurvivorPreference() => localUser?.userProfile?.GetSurvivorPreference() ?? survivorPreference;

        private void Awake() => Instances.Add(this);

        private void OnDestroy()
        {
            Instances.Remove(this);
            if (localUser != null && localUser.currentNetworkUser == this) localUser.currentNetworkUser = null;
        }
    }

    /// <summary>The lobby's rules: the difficulty and the enabled artifacts, serialized for the network.</summary>
    public class RuleBook
    {
        private DifficultyIndex _difficulty = DifficultyIndex.Normal;
        private readonly SortedSet<string> _artifacts = new SortedSet<string>(StringComparer.Ordinal);

        public DifficultyIndex FindDifficulty() => _difficulty;

        public void SetDifficulty(DifficultyIndex difficulty) => _difficulty = difficulty;

        public bool IsArtifactEnabled(string artifactName) => _artifacts.Contains(artifactName);

        public void SetArtifactEnabled(string artifactName, bool enabled)
        {
            if (enabled) _artifacts.Add(artifactName); else _artifacts.Remove(artifactName);
        }

        public void CopyFrom(RuleBook other)
        {
            _difficulty = other._difficulty;
            _artifacts.Clear();
            _artifacts.UnionWith(other._artifacts);
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write((int)_difficulty);
            writer.Write(_artifacts.Count);
            foreach (string artifact in _artifacts) writer.Write(artifact);
        }

        public void Deserialize(NetworkReader reader)
        {
            _difficulty = (DifficultyIndex)reader.ReadInt32();
            _artifacts.Clear();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) _artifacts.Add(reader.ReadString());
        }
    }

    /// <summary>A player's chosen skill variant per body and skill slot.</summary>
    public class Loadout
    {
        private readonly SortedDictionary<int, uint[]> _variants = new SortedDictionary<int, uint[]>();

        public uint GetSkillVariant(BodyIndex body, int skillSlot)
        {
            return _variants.TryGetValue((int)body, out uint[] slots) && skillSlot < slots.Length ? slots[skillSlot] : 0u;
        }

        public void SetSkillVariant(BodyIndex body, int skillSlot, uint variant)
        {
            _variants.TryGetValue((int)body, out uint[] slots);
            if (slots == null || slots.Length <= skillSlot) Array.Resize(ref slots, skillSlot + 1);
            slots[skillSlot] = variant;
            _variants[(int)body] = slots;
        }

        public void CopyFrom(Loadout other)
        {
            _variants.Clear();
            foreach (KeyValuePair<int, uint[]> pair in other._variants) _variants[pair.Key] = (uint[])pair.Value.Clone();
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(_variants.Count);
            foreach (KeyValuePair<int, uint[]> pair in _variants)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value.Length);
                foreach (uint v in pair.Value) writer.Write(v);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            _variants.Clear();
            int bodies = reader.ReadInt32();
            for (int i = 0; i < bodies; i++)
            {
                int body = reader.ReadInt32();
                uint[] slots = new uint[reader.ReadInt32()];
                for (int s = 0; s < slots.Length; s++) slots[s] = reader.ReadUInt32();
                _variants[body] = slots;
            }
        }
    }

    public struct EquipmentState
    {
        public EquipmentIndex equipmentIndex;
        public Run.FixedTimeStamp chargeFinishTime;
        public byte charges;

        public EquipmentState(EquipmentIndex equipmentIndex, Run.FixedTimeStamp chargeFinishTime, byte charges)
        {
            this.equipmentIndex = equipmentIndex;
            this.chargeFinishTime = chargeFinishTime;
            this.charges = charges;
        }

        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None, Run.FixedTimeStamp.negativeInfinity, 0);
    }

    /// <summary>
    /// Permanent item stacks with their acquisition order, temporary items as raw values, and
    /// equipment by slot and set.
    /// </summary>
    public class Inventory : MonoBehaviour
    {
        private int[] _itemStacks = Array.Empty<int>();
        private float[] _tempItems = Array.Empty<float>();
        private readonly List<EquipmentState[]> _equipment = new List<EquipmentState[]>();
        private readonly List<uint> _activeSetBySlot = new List<uint>();

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public uint infusionBonus { get; private set; }
        public byte activeEquipmentSlot { get; private set; }

        private static void Fit<T>(ref T[] array)
        {
            if (array.Length < ItemCatalog.itemCount) Array.Resize(ref array, ItemCatalog.itemCount);
        }

        public void GiveItem(ItemIndex index, int count = 1)
        {
            if (index == ItemIndex.None || count <= 0) return;
            Fit(ref _itemStacks);
            if (_itemStacks[(int)index] == 0) itemAcquisitionOrder.Add(index);
            _itemStacks[(int)index] += count;
        }

        public void RemoveItem(ItemIndex index, int count = 1)
        {
            int held = GetItemCountPermanent(index);
            if (held <= 0 || count <= 0) return;
            _itemStacks[(int)index] = Math.Max(0, held - count);
            if (_itemStacks[(int)index] == 0) itemAcquisitionOrder.Remove(index);
        }

        public int GetItemCountPermanent(ItemIndex index) => index >= 0 && (int)index < _itemStacks.Length ? _itemStacks[(int)index] : 0;

        public void GiveTempItem(ItemIndex index, float rawValue)
        {
            if (index == ItemIndex.None) return;
            Fit(ref _tempItems);
            _tempItems[(int)index] += rawValue;
        }

        public float GetTempItemRawValue(ItemIndex index) => index >= 0 && (int)index < _tempItems.Length ? _tempItems[(int)index] : 0f;

        public void AddInfusionBonus(uint value) => infusionBonus += value;

        public int GetEquipmentSlotCount() => _equipment.Count;

        public int GetEquipmentSetCount() => _equipment.Count == 0 ? 0 : _equipment.Max(sets => sets.Length);

        public EquipmentState GetEquipment(uint slot, uint set)
        {
            return slot < _equipment.Count && set < _equipment[(int)slot].Length ? _equipment[(int)slot][set] : EquipmentState.empty;
        }

        public void SetEquipment(EquipmentState equipmentState, uint slot, uint set)
        {
            while (_equipment.Count <= slot)
            {
                _equipment.Add(Array.Empty<EquipmentState>());
                _activeSetBySlot.Add(0u);
            }
            EquipmentState[] sets = _equipment[(int)slot];
            if (sets.Length <= set)
            {
                int old = sets.Length;
                Array.Resize(ref sets, (int)set + 1);
                for (int i = old; i < sets.Length; i++) sets[i] = EquipmentState.empty;
                _equipment[(int)slot] = sets;
            }
            sets[set] = equipmentState;
        }

        public uint GetActiveEquipmentSetInSlot(uint slot) => slot < _activeSetBySlot.Count ? _activeSetBySlot[(int)slot] : 0u;

        public void SetActiveEquipmentSetInSlot(uint slot, uint set)
        {
            if (slot < _activeSetBySlot.Count) _activeSetBySlot[(int)slot] = set;
        }

        public void SetActiveEquipmentSlot(byte slot) => activeEquipmentSlot = slot;
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken;
        public Texture portraitIcon;
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster owner) => ownerMaster = owner;
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> Instances = new List<CharacterMaster>();

        public static ReadOnlyCollection<CharacterMaster> readOnlyInstancesList => Instances.AsReadOnly();

        public GameObject bodyPrefab;
        public uint money;
        public uint voidCoins;
        public float luck;
        public Loadout loadout = new Loadout();
        private CharacterBody _body;
        private bool _deadAndOutOfLives;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        private void Awake() => Instances.Add(this);

        private void OnDestroy() => Instances.Remove(this);

        public CharacterBody GetBody() => _body;

        public bool IsDeadAndOutOfLivesServer() => _deadAndOutOfLives;

        /// <summary>The master's body stands in the current stage (a scene object, gone at the next stage).</summary>
        public CharacterBody SpawnBody()
        {
            if (bodyPrefab == null || _deadAndOutOfLives) return null;
            if (_body != null) Destroy(_body.gameObject);
            _body = Instantiate(bodyPrefab).GetComponent<CharacterBody>();
            return _body;
        }

        /// <summary>The master dies for good and its body goes.</summary>
        public void TrueKill()
        {
            _deadAndOutOfLives = true;
            if (_body != null) Destroy(_body.gameObject);
            _body = null;
        }

        /// <summary>A minion of this master, made from a master prefab; it follows the run from stage to stage.</summary>
        public CharacterMaster SpawnMinion(GameObject masterPrefab)
        {
            GameObject minionObject = Instantiate(masterPrefab);
            NetworkManagerSystem.KeepForSession(minionObject);
            CharacterMaster minion = minionObject.GetComponent<CharacterMaster>();
            minion.minionOwnership.SetOwner(this);
            if (Stage.instance != null) minion.SpawnBody();
            return minion;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> Instances = new List<PlayerCharacterMasterController>();

        public static ReadOnlyCollection<PlayerCharacterMasterController> instances => Instances.AsReadOnly();

        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void Awake() => Instances.Add(this);

        private void OnDestroy() => Instances.Remove(this);
    }

    /// <summary>
    /// This enum declares only None and Player, unlike RoR2, whose TeamIndex also has Neutral,
    /// Monster, Lunar and Void teams. Here TeamManager keeps three experience slots and gives 0 for
    /// None.
    /// </summary>
    public enum TeamIndex
    {
        None = -1,
        Player = 1,
    }

    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance { get; private set; }

        private readonly ulong[] _experience = new ulong[3];

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public ulong GetTeamExperience(TeamIndex team) => team >= 0 ? _experience[(int)team] : 0UL;

        public void SetTeamExperience(TeamIndex team, ulong experience) => _experience[(int)team] = experience;
    }

    /// <summary>
    /// The run: made from the game mode's prefab when the lobby launches, kept from stage to stage.
    /// Start picks the first stage, sets up each user's master, then loads the stage.
    /// </summary>
    public class Run : MonoBehaviour
    {
        public const int stagesPerLoop = 5;

        public struct FixedTimeStamp
        {
            public readonly float t;

            public FixedTimeStamp(float t)
            {
                this.t = t;
            }

            public static FixedTimeStamp now => new FixedTimeStamp(instance != null ? instance.fixedTime : 0f);
            public static readonly FixedTimeStamp negativeInfinity = new FixedTimeStamp(float.NegativeInfinity);

            public bool isInfinity => float.IsInfinity(t);
            public float timeUntil => t - now.t;

            public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t + b);
        }

        public static Run instance { get; private set; }

        public ulong seed;
        public int stageClearCount;
        public int loopClearCount;
        public int shopPortalCount;
        public float fixedTime;
        public RuleBook ruleBook = new RuleBook();
        public GameModeIndex gameModeIndex = GameModeIndex.Invalid;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public SceneDef nextStageScene;

        private int _stageClearCountAtLoopStart;
        private float _runStopwatch;
        private HashSet<string> eventFlags = new HashSet<string>();
        private System.Random _stageRng;

        public int NetworkstageClearCountAtLoopStart
        {
            get => _stageClearCountAtLoopStart;
            set => _stageClearCountAtLoopStart = value;
        }

        public float GetRunStopwatch() => _runStopwatch;

        public void SetRunStopwatch(float t) => _runStopwatch = t;

        protected virtual void Awake()
        {
            instance = this;
            seed = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
            gameModeIndex = GameModeCatalog.FindGameModeIndex(gameObject.name.Replace("(Clone)", ""));
            if (PreGameController.instance != null) ruleBook.CopyFrom(PreGameController.instance.ruleBook);
            selectedDifficulty = ruleBook.FindDifficulty();
            gameObject.AddComponent<TeamManager>();
            Artifacts.MonsterTeamGainsItemsArtifactManager.OnRunStart(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (!NetworkServer.active) return;
            _stageRng = new System.Random((int)(seed ^ (seed >> 32)));
            PickNextStageScene();
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList.ToArray())
            {
                SetupUserCharacterMaster(user);
            }
            NetworkManagerSystem.LoadStage(nextStageScene);
        }

        /// <summary>
        /// Both clocks advance by frame time in Update here, unlike RoR2, where the run advances
        /// fixedTime in FixedUpdate by the fixed time step and works out the run stopwatch from it.
        /// </summary>
        private void Update()
        {
            fixedTime += Time.deltaTime;
            _runStopwatch += Time.deltaTime;
        }

        /// <summary>Picks among the Stage scenes of the coming stage's order, else among all Stage scenes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickNextStageScene()
        {
            int order = stageClearCount % stagesPerLoop + 1;
            List<SceneDef> stages = SceneCatalog.allSceneDefs.Where(s => s.sceneType == SceneType.Stage).ToList();
            List<SceneDef> candidates = stages.Where(s => s.stageOrder == order).ToList();
            if (candidates.Count == 0) candidates = stages;
            if (candidates.Count == 0) return;
            _stageRng ??= new System.Random((int)(seed ^ (seed >> 32)));
            nextStageScene = candidates[_stageRng.Next(candidates.Count)];
        }

        /// <summary>The user's master, with its survivor's body and its profile's loadout.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupUserCharacterMaster(NetworkUser user)
        {
            if (user == null || user.master != null) return;
            GameObject masterObject = new GameObject("PlayerMaster");
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<MinionOwnership>();
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            PlayerCharacterMasterController controller = masterObject.AddComponent<PlayerCharacterMasterController>();
            controller.networkUser = user;
            SurvivorDef survivor = user.GetSurvivorPreference() ?? SurvivorCatalog.allSurvivorDefs.FirstOrDefault();
            master.bodyPrefab = survivor?.bodyPrefab;
            if (user.localUser?.userProfile != null) master.loadout.CopyFrom(user.localUser.userProfile.loadout);
            user.master = master;
            NetworkManagerSystem.KeepForSession(masterObject);
        }

        /// <summary>The host clears the stage: it is counted, loops are counted, and the next stage loads.</summary>
        public void AdvanceStage(SceneDef sceneOverride = null)
        {
            stageClearCount++;
            if (stageClearCount - _stageClearCountAtLoopStart >= stagesPerLoop)
            {
                loopClearCount++;
                _stageClearCountAtLoopStart = stageClearCount;
            }
            if (sceneOverride != null)
            {
                nextStageScene = sceneOverride;
            }
            else
            {
                PickNextStageScene();
            }
            NetworkManagerSystem.LoadStage(nextStageScene);
        }

        /// <summary>The run is lost: clients hear of it, and the game returns to the main menu.</summary>
        public void BeginGameOver()
        {
            OnClientGameOver();
            NetworkManagerSystem.ShowMainMenu();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnClientGameOver()
        {
            Chat.AddMessage(Language.GetString("GAME_OVER"));
        }

        protected virtual void OnDestroy()
        {
            if (instance == this) instance = null;
            Artifacts.MonsterTeamGainsItemsArtifactManager.OnRunEnd();
        }
    }

    /// <summary>Simulacrum: waves, and an enemy inventory that grows along an item pattern.</summary>
    public class InfiniteTowerRun : Run
    {
        public int waveIndex;
        private int enemyItemPatternIndex;
        private Inventory enemyInventory;

        protected override void Awake()
        {
            base.Awake();
            enemyInventory = gameObject.AddComponent<Inventory>();
        }

        /// <summary>The host finishes a wave: the next begins and the enemies gain the pattern's next item.</summary>
        public void AdvanceWave()
        {
            waveIndex++;
            if (ItemCatalog.itemCount == 0) return;
            // The enemies gain the next catalog index in turn, wrapping around the item count.
            // RoR2 instead draws random items of the tiers its wave pattern calls for.
            enemyInventory.GiveItem((ItemIndex)(enemyItemPatternIndex % ItemCatalog.itemCount));
            enemyItemPatternIndex++;
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        public SceneDef sceneDef;

        private void Awake() => instance = this;

        /// <summary>The players' and minions' bodies enter the stage; Evolution arms the monsters.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList.ToArray())
            {
                master.SpawnBody();
            }
            if (Run.instance != null && Run.instance.stageClearCount > 0)
            {
                Artifacts.MonsterTeamGainsItemsArtifactManager.GrantMonsterTeamItem();
            }
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    /// <summary>Devoted minions share one inventory per summoner.</summary>
    public class DevotionInventoryController : MonoBehaviour
    {
        private static List<DevotionInventoryController> InstanceList = new List<DevotionInventoryController>();

        private Inventory _devotionMinionInventory;

        public CharacterMaster SummonerMaster { get; private set; }

        /// <summary>The summoner's controller, made when it has none yet.</summary>
        public static DevotionInventoryController GetOrCreate(CharacterMaster summoner)
        {
            foreach (DevotionInventoryController existing in InstanceList)
            {
                if (existing.SummonerMaster == summoner) return existing;
            }
            GameObject go = new GameObject("DevotionInventoryController");
            NetworkManagerSystem.KeepForSession(go);
            DevotionInventoryController controller = go.AddComponent<DevotionInventoryController>();
            controller.SummonerMaster = summoner;
            return controller;
        }

        public void GiveItem(ItemIndex index, int count = 1) => _devotionMinionInventory.GiveItem(index, count);

        private void Awake()
        {
            _devotionMinionInventory = gameObject.AddComponent<Inventory>();
            InstanceList.Add(this);
        }

        private void OnDestroy() => InstanceList.Remove(this);
    }
}

namespace RoR2.Artifacts
{
    /// <summary>Evolution: while the artifact is on, the monster team gains an item each stage.</summary>
    public static class MonsterTeamGainsItemsArtifactManager
    {
        public const string ArtifactName = "MonsterTeamGainsItems";

        private static Inventory monsterTeamInventory;
        private static int currentItemIterator;

        internal static void OnRunStart(Run run)
        {
            if (!run.ruleBook.IsArtifactEnabled(ArtifactName)) return;
            GameObject go = new GameObject("MonsterTeamGainsItemsArtifactManager");
            NetworkManagerSystem.KeepForSession(go);
            monsterTeamInventory = go.AddComponent<Inventory>();
            currentItemIterator = 0;
        }

        /// <summary>
        /// Each call grants exactly one item, the next catalog index in turn. RoR2 instead picks
        /// random items of set tiers from the items available to the run. For example, with 3 items
        /// in the catalog, successive stages give indices 0, 1, 2, 0 and so on.
        /// </summary>
        internal static void GrantMonsterTeamItem()
        {
            if (monsterTeamInventory == null || ItemCatalog.itemCount == 0) return;
            monsterTeamInventory.GiveItem((ItemIndex)(currentItemIterator % ItemCatalog.itemCount));
            currentItemIterator++;
        }

        internal static void OnRunEnd()
        {
            if (monsterTeamInventory != null) UnityEngine.Object.Destroy(monsterTeamInventory.gameObject);
            monsterTeamInventory = null;
        }
    }
}
