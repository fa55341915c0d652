/*
 * Placement rule for a connector building with two checks. It rejects the spot when a connector of
 * the same def, or a blueprint or frame of it, lies in the 3x3 square around the target cell. It
 * also rejects the spot when such a connector sits on any other cell of the storage slot group
 * that covers the target cell. When neither check finds a match, placement is accepted.
 */
using System.Collections.Generic;
using Verse;
using RimWorld;

namespace RimIOT
{
    public class PlaceWorker_InputConnectorExclusion : PlaceWorker
    {
        public override AcceptanceReport AllowsPlacing(BuildableDef checkingDef, IntVec3 loc, Rot4 rot,
            Map map, Thing thingToIgnore = null, Thing thing = null)
        {
            // 第一层：3x3 范围连接器互斥
            // 遍历相邻单元格，检查是否有另一块连接器
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    // The square includes loc itself, so an existing connector on the target cell
                    // also rejects.
                    IntVec3 checkCell = new IntVec3(loc.x + dx, loc.y, loc.z + dz);
                    if (!checkCell.InBounds(map)) continue;

                    List<Thing> thingsInCell = checkCell.GetThingList(map);
                    foreach (var t in thingsInCell)
                    {
                        // thingToIgnore is excluded so a thing being moved or reinstalled does not
                        // block itself.
                        if (IsSameConnectorDef(t.def, checkingDef) && t != thingToIgnore)
                        {
                            // Returns the translated rejection text as the failure reason.
                            return "RimIOT_TooCloseToConnector".Translate();
                        }
                    }
                }
            }

            // 第二层：存储容器连接排他（整容器锁定）
            // 检查该格子所属的存储容器是否已有连接端
            SlotGroup sg = map.haulDestinationManager.SlotGroupAt(loc);
            ISlotGroupParent container = sg?.parent;
            
            // Falls back to a storage building standing on the cell when the map has no slot group
            // registered at loc.
            if (container == null)
            {
                // 如果没有 SlotGroup，检查格子上是否有容器建筑
                foreach (var t in loc.GetThingList(map))
                {
                    if (t is Building_Storage b && b.GetSlotGroup() != null)
                    {
                        container = b;
                        sg = b.GetSlotGroup();
                        break;
                    }
                }
            }

            if (container != null && sg != null)
            {
                foreach (var cell in sg.CellsList)
                {
                    // loc is skipped because the 3x3 check has already covered it.
                    if (cell == loc) continue;
                    var thingsInContainerCell = cell.GetThingList(map);
                    foreach (var t in thingsInContainerCell)
                    {
                        if (IsSameConnectorDef(t.def, checkingDef) && t != thingToIgnore)
                        {
                            return "RimIOT_ContainerAlreadyConnected".Translate();
                        }
                    }
                }
            }

            return AcceptanceReport.WasAccepted;
        }

        /// <summary>
        /// Counts a match when the thing has exactly this def or is a blueprint or frame that will
        /// build it.
        /// </summary>
        private bool IsSameConnectorDef(ThingDef existing, BuildableDef placing)
        {
            // 直接匹配 def
            if (existing == placing) return true;
            
            // 检查是否为待建造的同一定义（蓝图或框架）
            if (existing.entityDefToBuild == placing) return true;
            
            return false;
        }
    }
}
