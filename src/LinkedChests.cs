/*
 * Collects containers from pieces within Plugin.Range of a point. Each must be linkable, pass the
 * game's access check for the local player, and satisfy the caller's flag predicate, such as
 * LinkFlags.CanTake. The result is a new list ordered nearest first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StorageTerminal
{
    // Scans for nearby containers that opted in to terminal access.
    internal static class LinkedChests
    {
        /// <summary>
        /// A reused buffer. It is cleared before and after each scan so it keeps no piece
        /// references between calls.
        /// </summary>
        private static readonly List<Piece> pieces = new List<Piece>();

        public static List<Container> Find(Vector3 center, Func<Container, bool> flag)
        {
            var result = new List<Container>();
            // Without a running game there is no player id, so the result is an empty list.
            if (Game.instance == null) return result;
            long me = Game.instance.GetPlayerProfile().GetPlayerID();

            pieces.Clear();
            Piece.GetAllPiecesInRadius(center, Plugin.Range.Value, pieces); // cheap, no allocation
            foreach (var piece in pieces)
            {
                var c = piece ? piece.GetComponent<Container>() : null;
                if (!IsLinkable(c)) continue;
                if (!Access.CheckAccess(c, me)) continue;
                if (flag(c)) result.Add(c);
            }
            pieces.Clear();

            // Comparing squared distances gives the same order as real distances without a square
            // root.
            result.Sort((a, b) => (a.transform.position - center).sqrMagnitude
                .CompareTo((b.transform.position - center).sqrMagnitude));
            return result;
        }

        public static bool IsLinkable(Container c)
        {
            if (!c || c.m_wagon || TerminalPiece.IsTerminal(c)) return false;      // carts and terminals are never linked
            if (c.GetComponentInParent<Ship>()) return false;      // ship cargo
            var zn = c.GetComponent<ZNetView>();
            // A container also needs a live network view and an inventory before it is linked.
            return zn && zn.IsValid() && Access.ContainerInventory(c) != null;
        }
    }
}
