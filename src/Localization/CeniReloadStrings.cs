/*
 * Supplies the text for the mod's UI and chat messages by key. Get resolves a key in a fixed
 * order: first an override map loaded from disk for the game's current language, then the built-in
 * Portuguese table for language names starting with pt, then the built-in English table, and
 * finally the key itself. Format wraps Get with string.Format and falls back to the raw text on a
 * format error. LocalizeGameToken turns a game token into text, with a caller-given fallback.
 * Overrides apply only after LoadExternalOverrides has run, and each call replaces all earlier
 * overrides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using SimpleJSON;

namespace Torrenix.CeniReload.Localization
{
    public static class CeniReloadStrings
    {
        /// <summary>
        /// Built-in last resort for every language, with keys compared ignoring case. Entries with
        /// {0}, {1}, {2} are filled by Format; for example, CENIRELOAD_CHAT_SAVED takes the slot,
        /// the stage name and the stage number. The color and bold tags are rich-text markup for
        /// the chat display.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CENIRELOAD_BTN_OPEN_VAULT"] = "CENI RELOAD VAULT",
            ["CENIRELOAD_MAINMENU_LOAD"] = "Load Game",
            ["CENIRELOAD_MAINMENU_LOAD_DESC"] = "Open the CENI RELOAD Checkpoint Vault to load a saved run.",

            ["CENIRELOAD_UI_TITLE"] = "CENI RELOAD — CHECKPOINT VAULT",
            ["CENIRELOAD_UI_SUBTITLE"] = "Select a slot to inspect, load, or clear",
            ["CENIRELOAD_UI_FILTER_SURVIVOR"] = "Survivor: {0}",
            ["CENIRELOAD_UI_FILTER_MULTIPLAYER"] = "Multiplayer (5 Slots)",
            ["CENIRELOAD_UI_FILTER_ALL"] = "View: All Survivors",
            ["CENIRELOAD_UI_LABEL_PLAYERS"] = "Players",
            ["CENIRELOAD_UI_PLAYER_PRESENT"] = "In Lobby",
            ["CENIRELOAD_UI_PLAYER_ABSENT"] = "Absent",
            ["CENIRELOAD_UI_STORAGE_CLOUD"] = "Cloud Storage",
            ["CENIRELOAD_UI_CLOSE"] = "Close",

            ["CENIRELOAD_UI_SLOT_LABEL"] = "SLOT {0}",
            ["CENIRELOAD_UI_SLOT_EMPTY"] = "Empty Slot",
            ["CENIRELOAD_UI_SLOT_EMPTY_HINT"] = "Start a run to record a checkpoint here.",
            ["CENIRELOAD_UI_INSPECT_EMPTY"] = "Select a saved checkpoint card on the left to view full details.",
            ["CENIRELOAD_UI_BTN_LOAD"] = "LOAD CHECKPOINT",
            ["CENIRELOAD_UI_BTN_DELETE"] = "DELETE SLOT",
            ["CENIRELOAD_UI_BTN_LOCKED"] = "SLOT LOCKED",
            ["CENIRELOAD_UI_CONFIRM_DELETE"] = "Confirm deletion?",
            ["CENIRELOAD_UI_BTN_CONFIRM_YES"] = "YES, DELETE",
            ["CENIRELOAD_UI_BTN_CONFIRM_NO"] = "CANCEL",

            ["CENIRELOAD_UI_LABEL_SURVIVOR"] = "Survivor",
            ["CENIRELOAD_UI_LABEL_STAGE"] = "Stage",
            ["CENIRELOAD_UI_LABEL_STAGE_NUM"] = "Stage #",
            ["CENIRELOAD_UI_LABEL_WAVE"] = "Simulacrum Wave",
            ["CENIRELOAD_UI_LABEL_TIME"] = "Run Time",
            ["CENIRELOAD_UI_LABEL_DIFFICULTY"] = "Difficulty",
            ["CENIRELOAD_UI_LABEL_GOLD"] = "Gold / Void Coins",
            ["CENIRELOAD_UI_LABEL_ITEMS"] = "Items / Allies",
            ["CENIRELOAD_UI_LABEL_SAVED_AT"] = "Saved At",
            ["CENIRELOAD_UI_MOD_MISMATCH"] = "Warning: Mod list changed since this checkpoint was saved.",
            ["CENIRELOAD_UI_MOD_OK"] = "Mod profile matches.",
            ["CENIRELOAD_UI_LOCK_PROTECTED"] = "Protected: Locked against auto-save overwrite and deletion.",
            ["CENIRELOAD_UI_ALL_LOCKED_WARN"] = "NO FREE SLOTS ({0}) — All 5 slots are locked! Unlock or delete a slot before continuing.",
            ["CENIRELOAD_CHAT_SAVED"] = "<color=#4de1ff><b>[CENI RELOAD]</b></color> Checkpoint saved to Slot {0} ({1} — Stage {2}).",
            ["CENIRELOAD_CHAT_ALL_LOCKED"] = "<color=#facc15><b>[CENI RELOAD]</b></color> All 5 slots for {0} are locked! Unlock or delete a slot manually in the Vault before new checkpoints can be saved.",
            ["CENIRELOAD_CHAT_SAVE_ERROR"] = "<color=#ff5c5c><b>[CENI RELOAD]</b></color> Could not save checkpoint for Stage {0}.",
            ["CENIRELOAD_CHAT_LOADED"] = "<color=#4de1ff><b>[CENI RELOAD]</b></color> Checkpoint restored from Slot {0} ({1} — Stage {2}).",
            ["CENIRELOAD_UI_NO_SAVES"] = "No checkpoints found for this view.",
            ["CENIRELOAD_UI_MISSING_SURVIVOR_BADGE"] = "Missing Mod",
            ["CENIRELOAD_UI_MISSING_SURVIVOR_WARN"] = "Survivor '{0}' is not installed in this profile. Reinstall the mod to load this checkpoint.",
            ["CENIRELOAD_UI_LABEL_LOOP"] = "Loop",
            ["CENIRELOAD_UI_ITEMS_SHORT"] = "items",
            ["CENIRELOAD_UI_HINT_CLOSE"] = "ESC / B: Close",
            ["CENIRELOAD_UI_HINT_KBM"] = "Click: Inspect  •  Right-Click Card: Lock / Unlock  •  ESC: Close",
            ["CENIRELOAD_UI_HINT_GAMEPAD"] = "D-Pad: Navigate  •  A: Select / Load  •  {0}Lock / Unlock  •  B: Close",
        };

        /// <summary>
        /// Consulted for any language name beginning with pt. A key missing here falls through to
        /// the English table.
        /// </summary>
        private static readonly Dictionary<string, string> PortugueseBr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CENIRELOAD_BTN_OPEN_VAULT"] = "COFRE CENI RELOAD",
            ["CENIRELOAD_MAINMENU_LOAD"] = "Carregar Jogo",
            ["CENIRELOAD_MAINMENU_LOAD_DESC"] = "Abra o Cofre CENI RELOAD para carregar uma partida salva.",

            ["CENIRELOAD_UI_TITLE"] = "CENI RELOAD — COFRE DE CHECKPOINTS",
            ["CENIRELOAD_UI_SUBTITLE"] = "Escolha um slot para inspecionar, carregar ou limpar",
            ["CENIRELOAD_UI_FILTER_SURVIVOR"] = "Sobrevivente: {0}",
            ["CENIRELOAD_UI_FILTER_MULTIPLAYER"] = "Multiplayer (5 Slots)",
            ["CENIRELOAD_UI_FILTER_ALL"] = "Filtro: Todos",
            ["CENIRELOAD_UI_LABEL_PLAYERS"] = "Jogadores",
            ["CENIRELOAD_UI_PLAYER_PRESENT"] = "No Lobby",
            ["CENIRELOAD_UI_PLAYER_ABSENT"] = "Ausente",
            ["CENIRELOAD_UI_STORAGE_CLOUD"] = "Nuvem",
            ["CENIRELOAD_UI_CLOSE"] = "Fechar",

            ["CENIRELOAD_UI_SLOT_LABEL"] = "SLOT {0}",
            ["CENIRELOAD_UI_SLOT_EMPTY"] = "Slot Vazio",
            ["CENIRELOAD_UI_SLOT_EMPTY_HINT"] = "Inicie uma partida para gravar um checkpoint aqui.",
            ["CENIRELOAD_UI_INSPECT_EMPTY"] = "Selecione um card salvo à esquerda para ver os detalhes.",
            ["CENIRELOAD_UI_BTN_LOAD"] = "CARREGAR CHECKPOINT",
            ["CENIRELOAD_UI_BTN_DELETE"] = "EXCLUIR SLOT",
            ["CENIRELOAD_UI_BTN_LOCKED"] = "SLOT BLOQUEADO",
            ["CENIRELOAD_UI_CONFIRM_DELETE"] = "Confirmar exclusão?",
            ["CENIRELOAD_UI_BTN_CONFIRM_YES"] = "SIM, EXCLUIR",
            ["CENIRELOAD_UI_BTN_CONFIRM_NO"] = "CANCELAR",

            ["CENIRELOAD_UI_LABEL_SURVIVOR"] = "Sobrevivente",
            ["CENIRELOAD_UI_LABEL_STAGE"] = "Fase",
            ["CENIRELOAD_UI_LABEL_STAGE_NUM"] = "Nº da Fase",
            ["CENIRELOAD_UI_LABEL_WAVE"] = "Onda do Simulacrum",
            ["CENIRELOAD_UI_LABEL_TIME"] = "Tempo",
            ["CENIRELOAD_UI_LABEL_DIFFICULTY"] = "Dificuldade",
            ["CENIRELOAD_UI_LABEL_GOLD"] = "Ouro / Moedas do Vazio",
            ["CENIRELOAD_UI_LABEL_ITEMS"] = "Itens / Aliados",
            ["CENIRELOAD_UI_LABEL_SAVED_AT"] = "Salvo em",
            ["CENIRELOAD_UI_MOD_MISMATCH"] = "Aviso: A lista de mods mudou desde que este checkpoint foi salvo.",
            ["CENIRELOAD_UI_MOD_OK"] = "Perfil de mods compatível.",
            ["CENIRELOAD_UI_LOCK_PROTECTED"] = "Protegido: Cadeado ativo contra sobrescrita e exclusão.",
            ["CENIRELOAD_UI_ALL_LOCKED_WARN"] = "SEM ESPAÇO ({0}) — Todos os 5 slots estão bloqueados! Desbloqueie ou apague um slot antes de continuar.",
            ["CENIRELOAD_CHAT_SAVED"] = "<color=#4de1ff><b>[CENI RELOAD]</b></color> Checkpoint salvo no Slot {0} ({1} — Fase {2}).",
            ["CENIRELOAD_CHAT_ALL_LOCKED"] = "<color=#facc15><b>[CENI RELOAD]</b></color> Todos os 5 slots de {0} estão bloqueados! Desbloqueie ou apague um slot manualmente no Cofre antes de continuar gravando.",
            ["CENIRELOAD_CHAT_SAVE_ERROR"] = "<color=#ff5c5c><b>[CENI RELOAD]</b></color> Não foi possível salvar o checkpoint da Fase {0}.",
            ["CENIRELOAD_CHAT_LOADED"] = "<color=#4de1ff><b>[CENI RELOAD]</b></color> Checkpoint restaurado do Slot {0} ({1} — Fase {2}).",
            ["CENIRELOAD_UI_NO_SAVES"] = "Nenhum checkpoint encontrado neste filtro.",
            ["CENIRELOAD_UI_MISSING_SURVIVOR_BADGE"] = "Mod Ausente",
            ["CENIRELOAD_UI_MISSING_SURVIVOR_WARN"] = "O sobrevivente '{0}' não está instalado neste perfil. Reinstale o mod para carregar este checkpoint.",
            ["CENIRELOAD_UI_LABEL_LOOP"] = "Loop",
            ["CENIRELOAD_UI_ITEMS_SHORT"] = "itens",
            ["CENIRELOAD_UI_HINT_CLOSE"] = "ESC / B: Fechar",
            ["CENIRELOAD_UI_HINT_KBM"] = "Clique: Inspecionar  •  Botão Direito no Card: Trancar / Destrancar  •  ESC: Fechar",
            ["CENIRELOAD_UI_HINT_GAMEPAD"] = "Direcional: Navegar  •  A: Selecionar / Carregar  •  {0}Trancar / Destrancar  •  B: Fechar",
        };

        /// <summary>
        /// Maps a language folder name to its key-to-text overrides. Only LoadExternalOverrides
        /// fills it, and Get consults it first; both the outer and the inner lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> ExternalOverrides = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static void LoadExternalOverrides(string pluginDirectory)
        {
            // Clearing first means a reload drops languages whose files were removed or no longer
            // parse. A missing or empty directory argument leaves no overrides at all.
            ExternalOverrides.Clear();
            if (string.IsNullOrEmpty(pluginDirectory))
            {
                return;
            }

            string langRoot = Path.Combine(pluginDirectory, "Language");
            if (!Directory.Exists(langRoot))
            {
                return;
            }

            // Each subfolder name under Language becomes the language key, so it has to match
            // RoR2.Language.currentLanguageName, ignoring case; for example,
            // Language/pt-BR/ceni_reload.json.
            foreach (string dir in Directory.GetDirectories(langRoot))
            {
                string langName = Path.GetFileName(dir);
                string jsonPath = Path.Combine(dir, "ceni_reload.json");
                if (!File.Exists(jsonPath))
                {
                    continue;
                }

                try
                {
                    JSONNode root = JSON.Parse(File.ReadAllText(jsonPath));
                    if (root == null)
                    {
                        continue;
                    }

                    // When there is no strings member, the root object itself is read as the key
                    // map, so both a wrapped and a flat layout are accepted.
                    JSONNode stringsNode = root["strings"];
                    if (stringsNode == null)
                    {
                        stringsNode = root;
                    }

                    Dictionary<string, string> langMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string key in stringsNode.Keys)
                    {
                        JSONNode valNode = stringsNode[key];
                        if (!string.IsNullOrEmpty(key) && valNode != null)
                        {
                            // The map ignores case, so keys that differ only in case collapse into
                            // one entry, and the last one read wins.
                            langMap[key] = valNode.Value;
                        }
                    }

                    // A file with no usable keys is not registered, so that language keeps using
                    // the built-in tables.
                    if (langMap.Count > 0)
                    {
                        ExternalOverrides[langName] = langMap;
                    }
                }
                catch (Exception ex)
                {
                    // A read or parse failure skips only this folder; the loop goes on with the
                    // remaining languages.
                    CeniReloadPlugin.Log?.LogWarning($"Failed to load external language file '{jsonPath}': {ex.Message}");
                }
            }
        }

        public static string Get(string key)
        {
            // A null current language name is treated as en.
            string lang = RoR2.Language.currentLanguageName ?? "en";

            // An override wins even over the built-in tables. For example, with pt-BR active and
            // no override file, CENIRELOAD_UI_CLOSE resolves to Fechar.
            if (ExternalOverrides.TryGetValue(lang, out var custom) && custom.TryGetValue(key, out var customText))
            {
                return customText;
            }

            // The StartsWith test already covers pt-BR, so any pt-prefixed name, such as pt-PT,
            // also gets the Brazilian table.
            if (lang.Equals("pt-BR", StringComparison.OrdinalIgnoreCase) || lang.StartsWith("pt", StringComparison.OrdinalIgnoreCase))
            {
                if (PortugueseBr.TryGetValue(key, out var ptText))
                {
                    return ptText;
                }
            }

            if (English.TryGetValue(key, out var engText))
            {
                return engText;
            }

            // A key found in no table comes back unchanged, so missing text shows up on screen as
            // the key.
            return key;
        }

        public static string Format(string key, params object[] args)
        {
            string format = Get(key);
            // If the text names a placeholder beyond the supplied arguments, or has a malformed
            // brace, string.Format throws and the unformatted text is returned. For example,
            // Format on CENIRELOAD_UI_SLOT_LABEL with no arguments returns SLOT {0}.
            try
            {
                return string.Format(format, args);
            }
            catch
            {
                return format;
            }
        }

        public static string LocalizeGameToken(string token, string fallback)
        {
            if (string.IsNullOrEmpty(token))
            {
                return fallback;
            }

            // A result equal to the token itself, or empty, is treated as untranslated, and the
            // fallback is used instead.
            string localized = RoR2.Language.GetString(token);
            if (!string.IsNullOrEmpty(localized) && localized != token)
            {
                return localized;
            }

            return fallback;
        }
    }
}
