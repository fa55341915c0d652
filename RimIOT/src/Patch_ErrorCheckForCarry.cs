/*
 * Runs before the game's carry error check for a hauling job whose third target is a network
 * interface building, and decides the outcome itself when the job touches a storage network. A
 * prefix that returns true lets the game's own check run. Returning false skips it, and __result
 * then becomes the check's answer: true means the job was ended as an error, false means carrying
 * may go on. The interface must be spawned and powered. The item's current storage, or failing
 * that the job's second target cell, must belong to the interface's network. Pickups recognised as
 * retrieves skip the game's check.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace RimIOT
{
    [HarmonyPatch(typeof(Toils_Haul), nameof(Toils_Haul.ErrorCheckForCarry))]
    public static class Patch_ErrorCheckForCarry
    {
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result, Pawn pawn, Thing haulThing)
        {
            // Without a current job there is nothing to check, so the game's own check decides.
            if (pawn?.jobs?.curJob == null) return true;

            Job job = pawn.jobs.curJob;
            if (!job.targetC.HasThing) return true;

            Building_Interface iface = job.targetC.Thing as Building_Interface;
            if (iface == null) return true;

            // An unspawned or unpowered interface cannot move items, so the job is ended and an
            // error is reported instead of running the game's check.
            if (!iface.Spawned || !iface.IsPowered)
            {
                pawn.jobs.EndCurrentJob(JobCondition.Incompletable, true, true);
                __result = true;
                return false;
            }

            // Verify destination slot group belongs to the same network
            if (pawn.Map?.GetComponent<MapComponent_NetworkManager>() is MapComponent_NetworkManager mapComp)
            {
                // Without a network manager on the map this whole block is skipped, and only the
                // retrieve test below applies.
                StorageNetwork net = mapComp.GetNetworkFor(iface);
                bool destOk = false;

                // If the item lies in storage of the same network, the transfer is valid.
                if (haulThing != null && haulThing.Spawned)
                {
                    // An item standing in a storage cell of this interface's network may be
                    // carried wherever the job's destination is. One in another network's storage
                    // ends the job. One outside any network falls through to the destination
                    // check.
                    SlotGroup itemSlot = haulThing.Position.GetSlotGroup(pawn.Map);
                    if (itemSlot != null)
                    {
                        StorageNetwork itemNet = mapComp.GetNetworkForContainer(itemSlot.parent);
                        if (itemNet != null && itemNet == net)
                        {
                            destOk = true;
                        }
                        else if (itemNet != null && itemNet != net)
                        {
                            // The item lies in storage of a different network: cancel the job.
                            pawn.jobs.EndCurrentJob(JobCondition.Incompletable, true, true);
                            __result = true;
                            return false;
                        }
                    }
                }

                if (!destOk)
                {
                    // The job's second target is the drop cell, which must lie in a slot group
                    // owned by the interface's network; a cell with no slot group at all also ends
                    // the job.
                    SlotGroup destSlot = job.targetB.Cell.GetSlotGroup(pawn.Map);
                    if (destSlot != null)
                    {
                        StorageNetwork destNet = mapComp.GetNetworkForContainer(destSlot.parent);
                        if (destNet == null || destNet != net)
                        {
                            // Destination slot is missing or belongs to another network:
                            // cancel cleanly so the job fails.
                            pawn.jobs.EndCurrentJob(JobCondition.Incompletable, true, true);
                            __result = true;
                            return false;
                        }
                    }
                    else
                    {
                        pawn.jobs.EndCurrentJob(JobCondition.Incompletable, true, true);
                        __result = true;
                        return false;
                    }
                }

                if (net == null)
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Incompletable, true, true);
                    __result = true;
                    return false;
                }
            }

            // Retrieve pickup: bypass storage validation.
            if (ExtenderUtility.IsRetrieveScenario(pawn, haulThing))
            {
                // Reports no error and skips the game's check, so its storage validation does not
                // apply to this pickup.
                __result = false;
                return false;
            }

            return true;
        }
    }
}
