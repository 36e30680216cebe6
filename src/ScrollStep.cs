/*
 * Makes registered scroll lists move by whole rows for each mouse-wheel notch, instead of using
 * ScrollRect's own smooth scrolling. A static map holds each registered rect's row height. A
 * Harmony prefix on ScrollRect.OnScroll asks TryStep to handle every scroll event, and it skips
 * the original handler only when TryStep returns true.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace StorageTerminal
{
    /// Rekisteröidyt listat vierivät hiiren rullalla rivi kerrallaan.
    internal static class ScrollStep
    {
        /// <summary>
        /// Shared by all callers, so an entry stays until Unregister removes it.
        /// </summary>
        private static readonly Dictionary<ScrollRect, float> rowHeights
            = new Dictionary<ScrollRect, float>();

        public static void Register(ScrollRect rect, float rowHeight)
        {
            // A null or destroyed rect is ignored, and registering the same rect again overwrites
            // its height.
            if (rect) rowHeights[rect] = rowHeight;
        }

        public static void Unregister(ScrollRect rect)
        {
            // A destroyed rect compares equal to null, yet its entry must still go.
            if ((object)rect != null) rowHeights.Remove(rect);
        }

        public static bool IsRegistered(ScrollRect rect)
            => rect != null && rowHeights.ContainsKey(rect);

        /// false: listaa ei ole rekisteröity, ScrollRect vierittää itse.
        public static bool TryStep(ScrollRect rect, PointerEventData data)
        {
            if (rect == null || !rowHeights.TryGetValue(rect, out float rowHeight))
                return false;
            var content = rect.content;
            var viewport = rect.viewport ? rect.viewport : (RectTransform)rect.transform;
            // Returning true still suppresses the default scroll, so a registered list with no
            // content or no positive row height stays still.
            if (!content || rowHeight <= 0f) return true;

            // This is the scrollable distance. For example, content of 1000 and a viewport of 400
            // give 600, so one 40-unit row moves the normalized position by 40/600 ≈ 0.067.
            float range = content.rect.height - viewport.rect.height;
            if (range <= 0f) return true;

            float delta = data.scrollDelta.y;
            if (Mathf.Approximately(delta, 0f)) return true;

            // Wheel notches are rounded, with a minimum of one, so a tiny delta still moves a row.
            // A positive delta raises the normalized position, which moves toward the top.
            int ticks = Math.Max(1, Mathf.RoundToInt(Mathf.Abs(delta) / DeltaPerTick()));
            rect.verticalNormalizedPosition = Mathf.Clamp01(
                rect.verticalNormalizedPosition + Math.Sign(delta) * ticks * rowHeight / range);
            return true;
        }

        /// Yhden rullan naksauksen scrollDelta syötemoduulilta (oletus 1).
        static float DeltaPerTick()
        {
            var ui = EventSystem.current
                ? EventSystem.current.currentInputModule as InputSystemUIInputModule
                : null;
            // Falls back to 1 when there is no current InputSystemUIInputModule or it reports a
            // non-positive value, which keeps the division in TryStep finite.
            float v = ui ? ui.scrollDeltaPerTick : 1f;
            return v > 0f ? v : 1f;
        }
    }

    /// Prefix OnScroll:lle: koskee vain rekisteröityjä ScrollRect:ejä.
    [HarmonyPatch(typeof(ScrollRect), "OnScroll")]
    static class ScrollRectOnScrollPatch
    {
        static bool Prefix(ScrollRect __instance, PointerEventData data)
        {
            try
            {
                // Harmony skips the original OnScroll when this returns false, which happens only
                // when TryStep handled the event.
                return !ScrollStep.TryStep(__instance, data);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Scroll step failed: {e}");
                // On an exception, the original handler runs so scrolling still works.
                return true;
            }
        }
    }
}
