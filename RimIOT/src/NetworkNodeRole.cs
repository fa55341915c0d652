/*
 * Names three network node roles and holds an Active flag that each thread keeps separately.
 */
using System;
using Verse;

namespace RimIOT
{
    public enum NetworkNodeRole
    {
        Cable,
        InputConnector,
        Interface
    }

    internal static class IOTBypassContext
    {
        [ThreadStatic] internal static bool Active;
    }
}
