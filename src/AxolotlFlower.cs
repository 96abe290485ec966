/*
 * Declares comp properties carrying a list of fleck defs and binding compClass to
 * CompFlowerSlashCore, and a flyer whose RespawnPawn simply calls the base behaviour.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;
using HarmonyLib;
using RimWorld;
using Verse.Sound;

namespace Mature_Moelotl
{
    public class CompProperties_FlowerSlashCore : CompProperties
    {
        public List<FleckDef> FleckList_FlowerSlash;

        public CompProperties_FlowerSlashCore()
        {
            this.compClass = typeof(CompFlowerSlashCore);
        }
    }

    public class AxolotlPawnFlowerFlyer : PawnFlyer
    {
        protected override void RespawnPawn()
        {
            base.RespawnPawn();
        }
    }
}
