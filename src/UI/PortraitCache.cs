/*
 * Turns a character body name into a portrait texture and stores the answer for each name, using
 * ordinal keys. GetPortrait first asks for the survivor portrait through the body index. If that
 * fails, it uses the body prefab's CharacterBody.portraitIcon. A result is stored only if a
 * portrait was found, or if the lookup ran while both catalogs were available. Lookups made while
 * only one catalog is online are therefore retried on a later call. Clear forgets every stored
 * answer.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Torrenix.CeniReload.UI;

/// <summary>角色头像缓存；内容/管理页共用，避免每帧查询 catalog</summary>
internal static class PortraitCache
{
    /// <summary>
    /// Keys compare ordinally, so names that differ only in case get separate entries even though
    /// the lookup itself falls back to case-insensitive matching. A stored null means the name was
    /// checked with both catalogs online and has no portrait.
    /// </summary>
    private static readonly Dictionary<string, Texture?> Cache = new(System.StringComparer.Ordinal);

    public static Texture? GetPortrait(string? bodyName)
    {
        if (string.IsNullOrEmpty(bodyName))
        {
            return null;
        }

        // 预览场景 / 冷启动时 Survivor 与 Body Catalog 可用性不同步；只要有一个可用就尝试查询。
        bool bodyReady = BodyCatalog.availability.available;
        bool survivorReady = SurvivorCatalog.availability.available;
        if (!bodyReady && !survivorReady)
        {
            // Nothing is stored on this path, so the first call after a catalog comes online does
            // a real lookup.
            return null;
        }

        if (Cache.TryGetValue(bodyName, out var cached))
        {
            if (cached != null)
            {
                return cached;
            }

            // 缓存里的 null 只有在两个 catalog 都在线时才视为最终结果；否则重新查询。
            if (bodyReady && survivorReady)
            {
                return null;
            }
        }

        Texture? portrait = null;
        try
        {
            // The index stays None while the body catalog is not ready, which also skips the
            // survivor lookup below.
            BodyIndex bodyIndex = BodyIndex.None;
            if (bodyReady)
            {
                bodyIndex = BodyCatalog.FindBodyIndex(bodyName);
                if (bodyIndex == BodyIndex.None)
                {
                    // An exact match is tried first, then a case-insensitive one, so a name that
                    // differs only in case still resolves.
                    bodyIndex = BodyCatalog.FindBodyIndexCaseInsensitive(bodyName);
                }
            }

            if (bodyIndex != BodyIndex.None && survivorReady)
            {
                SurvivorIndex survivorIndex = SurvivorCatalog.GetSurvivorIndexFromBodyIndex(bodyIndex);
                if (survivorIndex != SurvivorIndex.None)
                {
                    portrait = SurvivorCatalog.GetSurvivorPortrait(survivorIndex);
                }
            }

            // This path serves bodies with no survivor entry, and also runs when the survivor
            // catalog is offline.
            if (portrait == null && bodyReady)
            {
                // 先按名字直查预制体，失败后按 index 兜底
                GameObject? bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (bodyPrefab == null && bodyIndex != BodyIndex.None)
                {
                    bodyPrefab = BodyCatalog.GetBodyPrefab(bodyIndex);
                }

                if (bodyPrefab != null)
                {
                    CharacterBody? body = bodyPrefab.GetComponent<CharacterBody>();
                    if (body != null)
                    {
                        portrait = body.portraitIcon;
                    }
                }
            }
        }
        catch
        {
            // An exception returns null without storing anything, so the same name is looked up
            // again on its next request.
            return null;
        }

        // 只有真拿到头像，或者确实了解情况（两个 catalog 都在线）时才进缓存；否则留给下一次调用时重试。
        if (portrait != null || (bodyReady && survivorReady))
        {
            Cache[bodyName] = portrait;
        }

        return portrait;
    }

    /// <summary>
    /// Drops every entry, including confirmed nulls, so each name is looked up again on its next
    /// request.
    /// </summary>
    public static void Clear() => Cache.Clear();
}
