/*
 * Groups horizontal element positions into at most three slots, each holding a center coordinate
 * and the time it was last matched. GetSlot snaps a position to the nearest slot, or adds a slot
 * while fewer than three exist, and returns -1 otherwise. Preload feeds rectangles through
 * GetSlot, Cleanup drops stale slots and Reset empties the list. Slots stay sorted by center, so
 * indices run left to right and can shift after an addition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Ixnetix.Tools
{
    internal class SlotDetector
    {
        private class Slot
        {
            public double Center;
            public DateTime LastSeen;
        }

        // ===== НАСТРОЙКИ =====
        private const double MatchFactor = 0.4; // 40% ширины
        private const double UpdateFactor = 0.5; // 50% ширины
        private const double ScreenFactor = 0.45; // 45% ширины

        public string GetCentersString()
        {
            return string.Join(", ",
                _slots.Select((s, i) => $"[{i}]={Math.Round(s.Center, 1)}"));
        }

        public int GetSlot(double left, double width)
        {
            double center = left + width / 2;

            DateTime now = DateTime.UtcNow;

            // The element's own width is the only scale here. Width 100 with left -10 gives center
            // 40, which is below 45, so the element is rejected; any left edge of at least -5% of
            // the width passes.
            if (center < width * ScreenFactor)
            {
                return -1; // игнорируем кнопку
            }

            int best = -1;
            double bestDist = double.MaxValue;

            for (int i = 0; i < _slots.Count; i++)
            {
                double dist = Math.Abs(_slots[i].Center - center);

                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }

            // A match needs a distance under 40% of the width. The update limit of 50% is wider,
            // so every matched slot also has its center averaged with the new one; for example,
            // 200 and 220 become 210.
            if (best != -1 && bestDist < width * MatchFactor)
            {
                Slot s = _slots[best];

                s.LastSeen = now;

                if (bestDist < width * UpdateFactor)
                {
                    s.Center = (s.Center + center) / 2;
                }

                return best;
            }

            // Example: slots sit at 100 and 300 and the width is 100. A new center of 200 is 100
            // away from both, so it becomes a third slot. Sorting gives [100, 200, 300], and index
            // 1 is returned.
            if (_slots.Count < 3)
            {
                _slots.Add(new Slot { Center = center, LastSeen = now });
                SortSlots();

                return GetSlotIndex(center);
            }

            return -1;
        }

        public void Preload(IEnumerable<Rect> cells)
        {
            foreach (Rect c in cells)
            {
                GetSlot(c.Left, c.Width);
            }
        }

        public void Cleanup(TimeSpan maxAge)
        {
            DateTime now = DateTime.UtcNow;
            _slots.RemoveAll(s => now - s.LastSeen > maxAge);
        }

        public void Reset()
        {
            _slots.Clear();
        }

        public int SlotCount => _slots.Count;

        private void SortSlots()
        {
            _slots.Sort((a, b) => a.Center.CompareTo(b.Center));
        }

        private int GetSlotIndex(double center)
        {
            double closest = _slots
                .OrderBy(s => Math.Abs(s.Center - center))
                .First().Center;

            return _slots.FindIndex(s => s.Center == closest);
        }

        private readonly List<Slot> _slots = [];
    }
}
