// The host's content for the stand-in game: what the game's own catalogs would hold.
using RoR2;
using UnityEngine;

namespace HostSession
{
    /// <summary>
    /// Fill must run once before anything reads a catalog or the Scout and Ranger properties, which
    /// stay null until then; Program calls it before it sets the local user's survivor preference
    /// and before it loads the plug-in.
    /// </summary>
    public static class HostContent
    {
        public static SurvivorDef Scout { get; private set; }
        public static SurvivorDef Ranger { get; private set; }

        /// <summary>Fills every catalog the plug-in reads, and the language strings of that content.</summary>
        public static void Fill()
        {
            // Catalog indices follow array order, so SpeedBoots is item 0, Medkit 1, Whetstone 2
            // and LuckyCoin 3, and Blaster is equipment 0; FindItemIndex and FindEquipmentIndex
            // return these positions by matching the def's name.
            ItemCatalog.SetItemDefs(new[] { Item("SpeedBoots"), Item("Medkit"), Item("Whetstone"), Item("LuckyCoin") });
            EquipmentCatalog.SetEquipmentDefs(new[] { Named<EquipmentDef>("Blaster"), Named<EquipmentDef>("Shield") });

            GameObject scoutBody = Body("ScoutBody", "SCOUT_BODY_NAME");
            GameObject rangerBody = Body("RangerBody", "RANGER_BODY_NAME");
            GameObject turretBody = Body("TurretBody", "TURRET_BODY_NAME");
            // BodyCatalog matches the prefab names, not the tokens, which gives ScoutBody index 0,
            // RangerBody 1 and TurretBody 2.
            BodyCatalog.SetBodyPrefabs(new[] { scoutBody, rangerBody, turretBody });

            // The survivors are made after the bodies because each one holds its body prefab.
            // SetSurvivorDefs then writes survivorIndex 0 into Scout and 1 into Ranger, which were
            // None before that call.
            Scout = Survivor("Scout", scoutBody, "SCOUT_BODY_NAME");
            Ranger = Survivor("Ranger", rangerBody, "RANGER_BODY_NAME");
            SurvivorCatalog.SetSurvivorDefs(new[] { Scout, Ranger });

            // Besides its CharacterMaster, the turret master prefab carries an Inventory and a
            // MinionOwnership. Its name, TurretMaster, is the key that FindMasterPrefab matches,
            // and its bodyPrefab is the turret body, which no survivor uses.
            GameObject turretMaster = GameObject.CreatePrefab("TurretMaster", typeof(Inventory), typeof(MinionOwnership), typeof(CharacterMaster));
            turretMaster.GetComponent<CharacterMaster>().bodyPrefab = turretBody;
            MasterCatalog.SetMasterPrefabs(new[] { turretMaster });

            // Menus and the intermission get stageOrder 0, and the three stages are numbered 1 to
            // 3. A def's name is also its baseSceneName, so FindSceneDef("dunes") returns the
            // fourth entry.
            SceneCatalog.SetSceneDefs(new[]
            {
                Scene("title", SceneType.Menu, 0, "TITLE"),
                Scene("lobby", SceneType.Menu, 0, "LOBBY"),
                Scene("meadow", SceneType.Stage, 1, "MAP_MEADOW_TITLE"),
                Scene("dunes", SceneType.Stage, 2, "MAP_DUNES_TITLE"),
                Scene("marsh", SceneType.Stage, 3, "MAP_MARSH_TITLE"),
                Scene("market", SceneType.Intermission, 0, "MAP_MARKET_TITLE"),
            });

            // The prefab names are the game mode names, so ClassicRun is game mode 0 and
            // InfiniteTowerRun is 1.
            GameModeCatalog.SetGameModePrefabComponents(new Run[]
            {
                GameObject.CreatePrefab("ClassicRun", typeof(Run)).GetComponent<Run>(),
                GameObject.CreatePrefab("InfiniteTowerRun", typeof(InfiniteTowerRun)).GetComponent<InfiniteTowerRun>(),
            });

            // GetDifficultyDef indexes this array directly by DifficultyIndex, so the order must
            // stay Easy, Normal, Hard to match the enum values 0, 1 and 2.
            DifficultyCatalog.SetDifficultyDefs(new[]
            {
                new DifficultyDef("DIFFICULTY_EASY_NAME"),
                new DifficultyDef("DIFFICULTY_NORMAL_NAME"),
                new DifficultyDef("DIFFICULTY_HARD_NAME"),
            });

            string[,] english =
            {
                { "SCOUT_BODY_NAME", "Scout" }, { "RANGER_BODY_NAME", "Ranger" }, { "TURRET_BODY_NAME", "Turret" },
                { "MAP_MEADOW_TITLE", "Windy Meadow" }, { "MAP_DUNES_TITLE", "Dry Dunes" }, { "MAP_MARSH_TITLE", "Misty Marsh" },
                { "MAP_MARKET_TITLE", "Hidden Market" }, { "DIFFICULTY_EASY_NAME", "Easy" }, { "DIFFICULTY_NORMAL_NAME", "Normal" },
                { "DIFFICULTY_HARD_NAME", "Hard" }, { "TITLE_SINGLEPLAYER", "Single Player" }, { "TITLE_MULTIPLAYER", "Multiplayer" },
                { "TITLE_SINGLEPLAYER_DESC", "Play alone." }, { "TITLE_SETTINGS", "Settings" }, { "TITLE_QUIT", "Quit" },
                { "READY", "Ready" }, { "BACK", "Back" }, { "GAME_OVER", "Game over." },
            };
            // Each row is a token and its English text. GetLength(0) counts the 18 rows, and every
            // pair is registered under "en".
            for (int i = 0; i < english.GetLength(0); i++)
            {
                Language.SetString("en", english[i, 0], english[i, 1]);
            }
        }

        /// <summary>
        /// The name is set here because every catalog lookup in this program finds a def by
        /// comparing names.
        /// </summary>
        private static T Named<T>(string name) where T : ScriptableObject, new()
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }

        private static ItemDef Item(string name)
        {
            ItemDef def = Named<ItemDef>(name);
            // For example, "SpeedBoots" gives ITEM_SPEEDBOOTS_NAME; upper-casing with the
            // invariant culture gives the same token under any culture.
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            return def;
        }

        private static GameObject Body(string name, string nameToken)
        {
            GameObject prefab = GameObject.CreatePrefab(name, typeof(CharacterBody));
            CharacterBody body = prefab.GetComponent<CharacterBody>();
            body.baseNameToken = nameToken;
            // Each body gets an 8 by 8 RGBA32 texture without mipmaps, named for example
            // ScoutBodyPortrait. SurvivorCatalog.GetSurvivorPortrait returns this texture.
            body.portraitIcon = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name + "Portrait" };
            return prefab;
        }

        private static SurvivorDef Survivor(string name, GameObject bodyPrefab, string nameToken)
        {
            SurvivorDef def = Named<SurvivorDef>(name);
            def.bodyPrefab = bodyPrefab;
            def.displayNameToken = nameToken;
            def.cachedName = name;
            return def;
        }

        private static SceneDef Scene(string name, SceneType type, int stageOrder, string nameToken)
        {
            SceneDef def = Named<SceneDef>(name);
            def.sceneType = type;
            def.stageOrder = stageOrder;
            def.nameToken = nameToken;
            return def;
        }
    }
}
