/*
 * Serializable record of a pirate's saved appearance: an Exists flag, a skin color, and an outfit,
 * hat and accessory index, each with three Vector3 colors.
 */
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using HarmonyLib;
using UnityEngine;
using System;

namespace Behold.Pirates
{
    [Serializable]
    public sealed class PirateAppearanceSaveData
    {
        public bool Exists;
        public int OutfitIndex = -1;
        public Vector3 SkinColor;
        public Vector3 OutfitColor;
        public Vector3 OutfitColor2;
        public Vector3 OutfitColor3;
        public int HatIndex = -1;
        public Vector3 HatColor;
        public Vector3 HatColor2;
        public Vector3 HatColor3;
        public int AccessoryIndex = -1;
        public Vector3 AccessoryColor;
        public Vector3 AccessoryColor2;
        public Vector3 AccessoryColor3;
    }
}
