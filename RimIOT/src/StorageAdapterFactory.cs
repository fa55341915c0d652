/*
 * Registry through which other mods supply storage adapters and claim containers. Create asks the
 * registered creators in registration order and returns the first non-null adapter, falling back
 * to VanillaStorageAdapter. IsManagedByExternalMod reports true as soon as any registered checker
 * claims the container.
 */
using System;
using System.Collections.Generic;
using Verse;
using UnityEngine;
using RimWorld;

namespace RimIOT
{
    // ==========================================================
    // 工厂扩展 API（开放给其他 Mod）
    // ==========================================================
    public static class StorageAdapterFactory
    {
        private static List<Func<ISlotGroupParent, IStorageAdapter>> adapterCreators = new List<Func<ISlotGroupParent, IStorageAdapter>>();
        private static List<Func<ISlotGroupParent, bool>> typeCheckers = new List<Func<ISlotGroupParent, bool>>();

        public static void RegisterAdapterCreator(Func<ISlotGroupParent, IStorageAdapter> creator)
        {
            // Null delegates and delegates already registered (by delegate equality) are ignored.
            if (creator != null && !adapterCreators.Contains(creator))
                adapterCreators.Add(creator);
        }

        public static void RegisterTypeChecker(Func<ISlotGroupParent, bool> checker)
        {
            if (checker != null && !typeCheckers.Contains(checker))
                typeCheckers.Add(checker);
        }

        /// <summary>创建适配器，优先用已注册的创建器，否则降级为原版适配器</summary>
        public static IStorageAdapter Create(ISlotGroupParent parent)
        {
            for (int i = 0; i < adapterCreators.Count; i++)
            {
                // A creator declines a container by returning null, letting the next creator try.
                var adapter = adapterCreators[i](parent);
                if (adapter != null) return adapter;
            }
            return new VanillaStorageAdapter(parent);
        }

        /// <summary>供原版补丁使用：判断容器是否已被外部模组接管</summary>
        public static bool IsManagedByExternalMod(ISlotGroupParent parent)
        {
            for (int i = 0; i < typeCheckers.Count; i++)
            {
                if (typeCheckers[i](parent)) return true;
            }
            return false;
        }
    }
}
