/*
 * Registers ASF containers with RimIOT's storage adapter factory when the game starts, supplying
 * one callback that wraps a parent in an adapter and one that reports whether a parent is such a
 * container.
 */
using AdaptiveStorage;
using RimIOT;
using RimWorld;
using Verse;

namespace RimIOT.Compat.ASF
{
    /// <summary>
    /// Registers the ASF storage adapter with RimIOT at startup.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class ASFCompatInit
    {
        static ASFCompatInit()
        {
            StorageAdapterFactory.RegisterAdapterCreator(TryCreateAdapter);
            StorageAdapterFactory.RegisterTypeChecker(IsASFContainer);
            Log.Message("[RimIOT] ASF compatibility layer loaded.");
        }

        private static IStorageAdapter TryCreateAdapter(ISlotGroupParent parent)
        {
            if (parent is ThingClass asf)
                return new ASFStorageAdapter(asf);
            return null;
        }

        private static bool IsASFContainer(ISlotGroupParent parent)
        {
            // This is the same type test TryCreateAdapter uses, so any parent reported here also
            // gets an adapter.
            return parent is ThingClass;
        }
    }
}
