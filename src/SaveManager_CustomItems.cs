/*
 * Hooks SaveManager and PlayerInventory so that CustomItemSaveSupport saves and restores custom
 * items alongside the vanilla save. Server save, selection and creation notify it afterwards,
 * while deletion notifies it before the vanilla deletion runs. On a player save it may replace the
 * held item and the slot map before the vanilla code uses them. Vanilla world-item saving is
 * refused for any item that has a custom save key. Custom items are restored after an inventory
 * loads and as part of the world-item loading coroutine.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;

namespace Behold.Pirates
{
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SaveServer))]
    static class CustomItemSavePatch
    {
        static void Postfix()
        {
            CustomItemSaveSupport.SaveCurrentServer();
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SavePlayer))]
    static class CustomItemPlayerSavePatch
    {
        static void Prefix(Player player, ref Item heldItem, ref Dictionary<byte, Item> slotToItem)
        {
            var heldOverride = heldItem;
            var slotsOverride = slotToItem;
            // Working copies go in by ref so CapturePlayer can read the originals and write
            // replacements, and the replacements are copied back into the arguments that
            // SavePlayer goes on to use.
            CustomItemSaveSupport.CapturePlayer(player, heldItem, slotToItem, ref heldOverride, ref slotsOverride);
            heldItem = heldOverride;
            slotToItem = slotsOverride;
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.CanSaveWorldItem))]
    static class CustomItemVanillaWorldSavePatch
    {
        static void Postfix(Item item, ref bool __result)
        {
            // This only narrows an existing true result, so an item the vanilla check rejects
            // stays rejected.
            if (__result && CustomItemSaveSupport.TryGetSaveKey(item, out _))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SelectServer))]
    static class CustomItemServerSelectionPatch
    {
        static void Postfix()
        {
            CustomItemSaveSupport.SelectServer();
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.CreateServer))]
    static class CustomItemServerCreationPatch
    {
        static void Postfix()
        {
            CustomItemSaveSupport.CreateServer();
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.DeleteServer))]
    static class CustomItemServerDeletionPatch
    {
        static void Prefix()
        {
            CustomItemSaveSupport.DeleteCurrentServer();
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.LoadFromSave))]
    static class CustomItemPlayerLoadPatch
    {
        static void Postfix(PlayerInventory __instance)
        {
            CustomItemSaveSupport.RestorePlayer(__instance);
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.LoadWorldItemsRoutine))]
    static class CustomItemWorldLoadPatch
    {
        static void Postfix(SaveManager.ServerSaveObject saveToLoad, ref IEnumerator __result)
        {
            // The original coroutine is handed over rather than run here, and the returned
            // enumerator replaces it, so the custom restore runs in whatever iterates the loading
            // routine.
            __result = CustomItemSaveSupport.AppendWorldRestore(__result, saveToLoad);
        }
    }
}
