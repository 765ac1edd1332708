/*
 * Byte-sized team tag, with None as the zero default and two named teams.
 */
using BepInEx.Configuration;
using FishNet.Object;
using FishNet.Serializing;
using HarmonyLib;
using UnityEngine;
using System;
using Random = UnityEngine.Random;

namespace Behold.Pirates
{
    internal enum PirateTeam : byte
    {
        None,
        Crimson,
        Azure
    }
}
