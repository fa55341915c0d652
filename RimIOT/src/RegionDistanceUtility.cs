// ==========================================================
// Region 距离估算工具
// ==========================================================

using System.Collections.Generic;
using Verse;
using Verse.AI;
using UnityEngine;
using RimWorld;

namespace RimIOT
{
    /// <summary>
    /// 轻量级区域路径估算 — 用直线距离粗估 + Region 间 BFS 搜索
    /// </summary>
    public static class RegionDistanceUtility
    {
        // 缓存：避免 Tick 内重复计算
        private static readonly Dictionary<long, float> distCache = new Dictionary<long, float>();
        /// <summary>
        /// Game tick of the last cache clear; -1 makes the first call clear the cache.
        /// </summary>
        private static int lastCacheTick = -1;
        /// <summary>
        /// Map of the cached entries; a call for another map clears the cache.
        /// </summary>
        private static Map lastCacheMap;

        /// <summary>
        /// Each region hop found by the BFS adds this amount. For example, a depth of 3 gives 36.
        /// </summary>
        private const float RegionTraversalCost = 12f;
        /// <summary>
        /// Regions at this depth are still compared with the target but not expanded, so targets
        /// more than 30 hops away report unreachable.
        /// </summary>
        private const int MaxRegionsToScan = 30;

        // ---- 公开 API ----

        /// <summary>
        /// 估算两点间行走距离（Region 近似）
        /// 同 Region 返回直线距离平方，不同 Region 返回（估算代价 × 0.8 + 直线 × 0.2）的平方
        /// </summary>
        public static float EstimateWalkDistanceSq(IntVec3 from, IntVec3 to, Map map)
        {
            // 缓存命中
            int tick = GenTicks.TicksGame;
            // Entries live for one game tick and one map only; the first call in a new tick or on
            // another map empties the cache.
            if (tick != lastCacheTick || map != lastCacheMap)
            {
                distCache.Clear();
                lastCacheTick = tick;
                lastCacheMap = map;
            }

            // The key holds only the two cells' x and z, with no map.
            long key = PackKey(from, to);
            if (distCache.TryGetValue(key, out float cached))
                return cached;

            float result = EstimateInternal(from, to, map);
            distCache[key] = result;
            return result;
        }

        /// <summary>
        /// 无缓存版本（用于需要高精度的场景）
        /// </summary>
        public static float EstimateWalkDistanceSqNoCache(IntVec3 from, IntVec3 to, Map map)
        {
            return EstimateInternal(from, to, map);
        }

        /// <summary>
        /// 估算行走距离（线性值，非平方）
        /// </summary>
        public static float EstimateWalkDistanceLinear(IntVec3 from, IntVec3 to, Map map)
        {
            // Failures return 9999 here, whereas the squared version returns float.MaxValue.
            if (!from.InBounds(map) || !to.InBounds(map))
                return 9999f;

            Region regFrom = map.regionGrid.GetValidRegionAt(from);
            Region regTo = map.regionGrid.GetValidRegionAt(to);
            if (regFrom == null || regTo == null) return 9999f;
            // Same region gives the Manhattan distance, e.g. (0,0) to (3,4) is 7.
            if (regFrom == regTo) return (from - to).LengthManhattan;

            int depth = RegionBFSDepth(regFrom, regTo);
            if (depth < 0) return 9999f;

            float costEst = depth * RegionTraversalCost;
            float lineEst = (from - to).LengthManhattan;
            // Example: depth 2 gives cost 24, and a Manhattan distance of 10 gives 24*0.8 + 10*0.2
            // = 21.2.
            return costEst * 0.8f + lineEst * 0.2f;
        }

        // ---- 内部实现 ----

        private static float EstimateInternal(IntVec3 from, IntVec3 to, Map map)
        {
            if (!from.InBounds(map) || !to.InBounds(map))
                return float.MaxValue;

            Region regFrom = map.regionGrid.GetValidRegionAt(from);
            Region regTo = map.regionGrid.GetValidRegionAt(to);
            if (regFrom == null || regTo == null)
                return float.MaxValue;
            // Same region gives the squared straight distance, e.g. dx 3 and dz 4 give 25.
            if (regFrom == regTo)
                return (from - to).LengthHorizontalSquared;

            int depth = RegionBFSDepth(regFrom, regTo);
            if (depth < 0) return float.MaxValue;

            float costEst = depth * RegionTraversalCost;
            float lineEst = (from - to).LengthHorizontal;
            float lineBlend = costEst * 0.8f + lineEst * 0.2f;
            // Example: depth 2 gives 24, and a straight distance of 5 blends to 19.2 + 1 = 20.2,
            // returned squared as 408.04.
            return lineBlend * lineBlend;
        }

        /// <summary>
        /// Region 间 BFS 搜索的复用容器
        /// </summary>
        private static readonly Queue<Region> bfsOpen = new Queue<Region>();
        /// <summary>
        /// Shared between calls to avoid allocation; both are cleared at the start of every BFS.
        /// </summary>
        private static readonly Dictionary<Region, int> bfsDepth = new Dictionary<Region, int>();

        /// <summary>
        /// Breadth-first search over region links that returns the hop count from regFrom to regTo,
        /// or -1 when it is not found within the depth limit.
        /// </summary>
        private static int RegionBFSDepth(Region regFrom, Region regTo)
        {
            bfsOpen.Clear();
            bfsDepth.Clear();
            bfsOpen.Enqueue(regFrom);
            bfsDepth[regFrom] = 0;

            while (bfsOpen.Count > 0)
            {
                Region cur = bfsOpen.Dequeue();
                int d = bfsDepth[cur];

                if (cur == regTo)
                    return d;
                if (d >= MaxRegionsToScan)
                    continue; // 不深入扩展，避免性能问题

                // 遍历所有 links 连接的相邻 regions
                for (int i = 0; i < cur.links.Count; i++)
                {
                    RegionLink link = cur.links[i];
                    for (int side = 0; side < 2; side++)
                    {
                        // Each link has two sides, and one of them is cur itself, which is already
                        // in bfsDepth and so is not queued again.
                        Region adj = link.regions[side];
                        if (adj == null) continue;
                        if (!adj.valid) continue;
                        // Only passable regions are entered, so paths through impassable regions
                        // are not counted.
                        if ((adj.type & RegionType.Set_Passable) == RegionType.None)
                            continue; // 只接受可穿越的 regions

                        if (!bfsDepth.ContainsKey(adj))
                        {
                            bfsDepth[adj] = d + 1;
                            bfsOpen.Enqueue(adj);
                        }
                    }
                }
            }

            return -1; // 不可达
        }

        private static long PackKey(IntVec3 a, IntVec3 b)
        {
            // The low 16 bits of x and z are packed into 32 bits for each cell. For example, (1,2)
            // gives 0x00020001. Cell a fills the high half of the key and cell b the low half.
            int ha = (a.x & 0xFFFF) | ((a.z & 0xFFFF) << 16);
            uint hb = (uint)((b.x & 0xFFFF) | ((b.z & 0xFFFF) << 16));
            return ((long)(uint)ha << 32) | hb;
        }

        // ---- 距离比较接口 ----

        /// <summary>
        /// 比较接口与直接路径的距离优势
        /// </summary>
        public static bool IsInterfaceCloserThanDirect(IntVec3 pawnPos, IntVec3 ifacePos, IntVec3 directTarget, Map map)
        {
            // Both estimates go through the per-tick cache; comparing squared values gives the
            // same order as comparing the distances.
            float ifaceDist = EstimateWalkDistanceSq(pawnPos, ifacePos, map);
            float directDist = EstimateWalkDistanceSq(pawnPos, directTarget, map);
            return ifaceDist < directDist;
        }
    }
}
