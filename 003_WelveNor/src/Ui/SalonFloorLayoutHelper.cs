/*
 * Places salon tables on a floor canvas, with each position given as a percentage of the canvas
 * width and height. ResolveCanvasPositions is the entry point. It filters out null and id-less
 * tables, asks IsDegenerateLayout whether the stored coordinates can be used, and, when they
 * can't, takes grid positions from ComputeAutoLayout. Any table that gets no position from either
 * source is placed at the centre (50, 50). ClampPercent keeps both the grid cells and dragged
 * positions between 4 and 96.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    internal static class SalonFloorLayoutHelper
    {
        private const double MinPercent = 4;
        private const double MaxPercent = 96;

        public static bool IsDegenerateLayout(IList<TableInfo> tables)
        {
            // Layouts with zero or one usable table are never treated as degenerate, so a lone
            // table keeps its stored coordinates.
            tables = WithId(tables);
            if (tables == null || tables.Count <= 1)
            {
                return false;
            }

            var seen = new HashSet<string>();
            double maxCoord = 0;
            var duplicate = false;
            foreach (var table in tables)
            {
                var x = table.PositionX;
                var y = table.PositionY;
                if (x > maxCoord)
                {
                    maxCoord = x;
                }

                if (y > maxCoord)
                {
                    maxCoord = y;
                }

                // Coordinates are rounded before comparison, so tables at (10.2, 30) and (9.8,
                // 30.4) share the key "10:30" and count as stacked.
                var key = Math.Round(x) + ":" + Math.Round(y);
                if (seen.Contains(key))
                {
                    duplicate = true;
                }

                seen.Add(key);
            }

            // The layout is rejected when any two tables share a rounded spot, or when every
            // coordinate is at most 12.
            return duplicate || maxCoord <= 12;
        }

        public static Dictionary<string, TableCanvasPosition> ComputeAutoLayout(IList<TableInfo> tables)
        {
            tables = WithId(tables);
            var positions = new Dictionary<string, TableCanvasPosition>();
            if (tables == null || tables.Count == 0)
            {
                return positions;
            }

            var sorted = new List<TableInfo>(tables);
            // Tables are sorted by number so the grid fills left to right, then top to bottom, in
            // table order.
            sorted.Sort((a, b) => SalonTableSort.CompareNumbers(a.Number, b.Number));

            var n = sorted.Count;
            // Traced for 5 tables: columns = ceil(sqrt 5) = 3 and rows = ceil(5/3) = 2, giving
            // stepX = 25 and stepY ≈ 33.3. The fifth table (i = 4) lands at col 1, row 1, which is
            // (50, 66.7).
            var columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n)));
            var rows = Math.Max(1, (int)Math.Ceiling(n / (double)columns));
            var stepX = 100.0 / (columns + 1);
            var stepY = 100.0 / (rows + 1);

            for (var i = 0; i < sorted.Count; i++)
            {
                var col = i % columns;
                var row = i / columns;
                positions[sorted[i].Id] = new TableCanvasPosition
                {
                    X = ClampPercent(stepX * (col + 1)),
                    Y = ClampPercent(stepY * (row + 1))
                };
            }

            return positions;
        }

        public static Dictionary<string, TableCanvasPosition> ResolveCanvasPositions(IList<TableInfo> tables)
        {
            tables = WithId(tables);
            var resolved = new Dictionary<string, TableCanvasPosition>();
            if (tables == null)
            {
                return resolved;
            }

            var degenerate = IsDegenerateLayout(tables);
            var fallback = degenerate ? ComputeAutoLayout(tables) : new Dictionary<string, TableCanvasPosition>();

            foreach (var table in tables)
            {
                TableCanvasPosition pos;
                // Outside a degenerate layout, a table whose X or Y is zero or negative gets no
                // grid cell, because fallback is empty there, so it drops to the centre.
                if (!degenerate && table.PositionX > 0 && table.PositionY > 0)
                {
                    pos = new TableCanvasPosition { X = table.PositionX, Y = table.PositionY };
                }
                else if (!fallback.TryGetValue(table.Id, out pos))
                {
                    pos = new TableCanvasPosition { X = 50, Y = 50 };
                }

                resolved[table.Id] = pos;
            }

            return resolved;
        }

        /// <summary>Null entries and tables without id get no position (the canvas skips them too).</summary>
        private static IList<TableInfo> WithId(IList<TableInfo> tables)
        {
            // Returns null for null input, so each caller checks for null after this call rather
            // than before it.
            return tables?.Where(t => t != null && !string.IsNullOrEmpty(t.Id)).ToList();
        }

        public static double ClampPercent(double value)
        {
            if (value < MinPercent)
            {
                return MinPercent;
            }

            if (value > MaxPercent)
            {
                return MaxPercent;
            }

            return value;
        }
    }
}
