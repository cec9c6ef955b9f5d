/*
 * Declares an internal class that has no members and does nothing.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZENRIVAN.ResourceSystem.ResourceProviders.UniversalAssetsProvider
{
    class UniversalAssetsProvider
    {
    }
}
