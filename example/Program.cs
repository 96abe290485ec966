// Does the host's part and no more: starts the mod in the stand-in game, spawns pawns, runs ticks, prints what the game shows.
using System;
using System.Linq;
using RimWorld;
using Verse;

public static class Program
{
    public static int Main(string[] args)
    {
        int ticks = 600;
        // With no argument 600 ticks are run; one argument must parse as a whole number of 0 or
        // more; anything else, such as "-5", "abc" or two arguments, prints the usage and exits
        // with 2 before the game is started.
        if (args.Length > 1 || (args.Length == 1 && (!int.TryParse(args[0], out ticks) || ticks < 0)))
        {
            Console.Error.WriteLine("usage: Example [ticks]   (ticks: a whole number, 0 or more; default 600)");
            return 2;
        }

        StandInGame.Start();
        Map map = StandInGame.NewGame(40);
        Faction raiders = new Faction { name = "Raiders" };
        StandInGame.SpawnPawn(map, "Axolotl_Colonist", new IntVec3(10, 0, 10), Faction.OfPlayer, Gender.Female, "Lily");
        StandInGame.SpawnPawn(map, "Axolotl_Colonist", new IntVec3(12, 0, 10), Faction.OfPlayer, Gender.Male, "Basil");
        StandInGame.SpawnPawn(map, "Rat", new IntVec3(20, 0, 20), raiders, Gender.Male, "Raider rat");
        // Every tick runs before anything is printed, so the pawns, hediffs and abilities below
        // show the state at the end, while Log.Entries holds the entries of the whole run.
        Find.TickManager.DoTicks(ticks);

        Console.WriteLine("Ticks run: " + Find.TickManager.TicksGame);
        // Each entry already begins with its kind, so a warning prints as "Log Warning: ...".
        foreach (string entry in Log.Entries) Console.WriteLine("Log " + entry);
        foreach (string message in Messages.Shown) Console.WriteLine("Message: " + message);
        foreach (string letter in Find.LetterStack.letters) Console.WriteLine("Letter: " + letter);
        foreach (Alert alert in Current.Game.ActiveAlerts()) Console.WriteLine("Alert: " + alert.GetLabel() + " - " + alert.GetExplanation());
        foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
        {
            // A pawn whose Faction is null prints "no faction" in its place.
            Console.WriteLine(pawn.LabelShortCap + " (" + pawn.def.defName + ", " + pawn.gender + ", " + (pawn.Faction?.name ?? "no faction") + ")");
            foreach (Hediff hediff in pawn.health.hediffSet.hediffs)
            {
                // Severity shows up to three decimals, 0.12345 as 0.123 and 0.5 as 0.5; hidden
                // hediffs are still listed, only marked.
                Console.WriteLine("  hediff " + hediff.def.defName + " severity " + hediff.Severity.ToString("0.###") + (hediff.Visible ? "" : " (hidden)"));
            }
            foreach (Ability ability in pawn.abilities.abilities)
            {
                Console.WriteLine("  ability " + ability.def.defName);
            }
        }
        return 0;
    }
}
