// Stand-in for the game's research and expedition managers and their decs. Not the real game.
using System.Collections.Generic;
using System.Linq;

namespace Ascent.Worlds
{
    public partial class ResearchItemDec : Dec.Dec
    {
        public string Label;
        public float Cost = 100f;
    }

    public partial class DestinationDec : Dec.Dec
    {
        public string Label;
        public string Description;
    }

    /// <summary>Research: one item underway at a time; progress completes it.</summary>
    public partial class ResearchManager
    {
        public ResearchItemDec ActiveResearch { get; set; }
        public float Progress { get; set; }
        public readonly List<ResearchItemDec> Completed = new();

        public void AddProgress(float amount)
        {
            if (ActiveResearch == null) return;
            Progress += amount;
            if (Progress < ActiveResearch.Cost) return;
            Completed.Add(ActiveResearch);
            Progress = 0;
            ActiveResearch = Dec.Database<ResearchItemDec>.List?.FirstOrDefault(r => !Completed.Contains(r));
        }
    }

    /// <summary>A destination the colony knows of.</summary>
    public partial class AvailableDestination
    {
        public DestinationDec Dec;
        public AvailableDestination(DestinationDec dec) { Dec = dec; }
    }

    /// <summary>Expeditions: the destinations the colony knows.</summary>
    public partial class ExpeditionManager
    {
        public readonly List<AvailableDestination> AvailableDestinations = new();

        public void AddDestination(DestinationDec dec)
        {
            if (dec != null && AvailableDestinations.All(a => a.Dec != dec)) AvailableDestinations.Add(new AvailableDestination(dec));
        }
    }

    /// <summary>The research items and destinations of the game's content.</summary>
    internal static partial class WorldContent
    {
        internal static void Initialize()
        {
            Research("Medicine_Basics", "basic medicine", 200f);
            Research("Fortification", "fortification", 400f);
            Research("Gunsmithing", "gunsmithing", 600f);
            Destination("Quarry", "the old quarry", "An abandoned quarry to the north.\\nStone and scrap.");
            Destination("RadioTower", "the radio tower", "A radio tower on the ridge.\\nIts hut may still hold supplies.");
            Destination("RaiderCamp", "the raider camp", "The camp the raiders come from.\\nWell guarded.");
        }

        static void Research(string name, string label, float cost)
        {
            if (Dec.Database<ResearchItemDec>.Get(name) != null) return;
            var d = Dec.Database.Create<ResearchItemDec>(name); d.Label = label; d.Cost = cost;
        }

        static void Destination(string name, string label, string desc)
        {
            if (Dec.Database<DestinationDec>.Get(name) != null) return;
            var d = Dec.Database.Create<DestinationDec>(name); d.Label = label; d.Description = desc;
        }
    }
}
