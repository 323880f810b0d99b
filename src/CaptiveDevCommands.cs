using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Quests;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshChains
{
	/// <summary>
	/// Dev/QA registrations for the captive system, for use from the in-game dev console.
	/// </summary>
	internal static class CaptiveDevCommands
	{
		// ---------------------------------------------------------------
		// Creation
		// ---------------------------------------------------------------

		/// <summary>The first player-faction pawn — the anchor every nearest-pawn search starts from.</summary>
		private static Human PlayerAnchor()
		{
			var map = World.Active?.ActiveMap;
			if (map == null) return null;
			// This returns null when there is no active map or no spawned player pawn, and every
			// caller has to handle that.
			return map.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
		}

		/// <summary>Nearest non-player, non-captive pawn that can actually be captured.</summary>
		private static Human NearestTarget(bool downedOnly)
		{
			var map = World.Active?.ActiveMap;
			if (map == null) return null;
			var captiveFaction = CaptiveFaction.Get();
			// With no player pawn, distance is measured from the world origin, so "nearest" is
			// then relative to (0,0,0).
			Vector3 origin = PlayerAnchor()?.PositionWorld ?? Vector3.Zero;
			return map.GetSpawnedEntities<Human>()
				.Where(h => h.Faction != FactionDecOf.Player && h.Faction != captiveFaction)
				.Where(h => !downedOnly || (h.Health?.IsDowned ?? false))
				.OrderBy(h => h.PositionWorld.DistanceSquaredTo(origin))
				.FirstOrDefault();
		}

		/// <summary>Empty a captive's belly so a warden has to feed them — the fastest way to see hunger care take over.</summary>
		public static void StarveNearestCaptive()
		{
			if (!(NearestCaptive() is Human h) || h.Needs == null) { ChainsMod.Log("[dev] no captive"); return; }
			// The food need is lowered by its own normalized value, which drives it to zero from
			// any starting level.
			h.Needs.AddValue(NeedDecOf.Food, -h.Needs.GetNormalizedValue(NeedDecOf.Food));
			ChainsMod.Log($"[dev] {h.Name?.ShortName} — belly emptied; a warden should now bring food");
		}

		/// <summary>Push a captive's starvation clock to the brink — lets you watch the death path without waiting a week.</summary>
		public static void BrinkOfStarvation()
		{
			if (!(NearestCaptive() is Human h) || h.Needs == null || CaptiveState.RecordOf(h) is not CaptiveRecord rec)
			{ ChainsMod.Log("[dev] no captive"); return; }
			h.Needs.AddValue(NeedDecOf.Food, -h.Needs.GetNormalizedValue(NeedDecOf.Food));
			// The clock is set to 71 h, one game-hour short of the 72 h the log message names as
			// the death point. Food is emptied first so that eating does not stop the clock before
			// it reaches that point.
			rec.StarveSeconds = 71 * 3600.0;
			ChainsMod.Log($"[dev] {h.Name?.ShortName} — starvation clock set to 71h; death in 1 game-hour unless fed");
		}

		/// <summary>Print the downed-state math for every captive, so you can see WHY someone is (or isn't) incapacitated.</summary>
		public static void ReportHealth()
		{
			foreach (var h in CaptiveState.All.OfType<Human>())
			{
				if (h.Health is not ComplexHealthTracker ht) continue;
				var rec = CaptiveState.RecordOf(h);
				// The held time is -1 when there is no record or CapturedAt is 0. floorLeft then
				// becomes IncapDays + 1 instead of a real remainder.
				double heldD = rec != null && rec.CapturedAt > 0 ? (CaptiveState.NowSeconds() - rec.CapturedAt) / (24.0 * 3600) : -1;
				double floorLeft = Math.Max(0, ChainsTunables.IncapDays - heldD);
				ChainsMod.Log($"[dev] {h.Name?.ShortName}: pain={ht.Pain:0.00} (down<{ChainsTunables.RecoveredPainBelow}) " +
					$"blood={ht.BloodLoss:P0} bleed={ht.BleedRate:P0} " +
					$"held={heldD:0.00}d floorLeft={floorLeft:0.00}d IsDowned={ht.IsDowned} " +
					$"| awake={Confinement.IsAwake(h)} inert={Confinement.IsInert(h)} task={h.ActiveTask?.GetType().Name ?? "none"}");
			}
			// With no captives the loop prints nothing, so this line reports the empty case.
			if (!CaptiveState.AnyCaptives) ChainsMod.Log("[dev] no captives");
		}

		/// <summary>Wound the nearest captive — gives them a bleed so you can watch a warden tend them.</summary>
		public static void MakeNearestCaptiveBleed()
		{
			if (!(NearestCaptive() is Human h) || h.Health == null)
			{ ChainsMod.Log("[dev] no captive"); return; }
			var slash = Database<DamageTypeDec>.Get("Slashing");
			if (slash == null) { ChainsMod.Log("[dev] no Slashing damage type"); return; }
			h.Health.Damage(new DamageData { Amount = 12f, Penetration = 100f, Type = slash, HitPart = "Torso", ReportLabel = "wound" });
			ChainsMod.Log($"[dev] {h.Name?.ShortName} is now BLEEDING — treat them (right-click) or they die.");
		}

		/// <summary>Put a carryable medicine item on the ground so treatment has a supply.</summary>
		public static void SpawnMedicine()
		{
			try
			{
				var map = World.Active?.ActiveMap;
				Human anchor = PlayerAnchor();
				if (map == null || anchor == null) { ChainsMod.Log("[dev] no map/colonist"); return; }
				var dec = Database<ItemDec>.Get("Medicine");
				if (dec == null) { ChainsMod.Log("[dev] no Medicine ItemDec"); return; }
				if (dec.MakeEntity() is not Item item) { ChainsMod.Log("[dev] could not make Medicine"); return; }
				// The medicine is spawned as one stack of 10, as the log message states.
				item.StackCount = 10;
				// The drop tile is snapped to the nearest walkable tile, so the medicine is not
				// placed inside a wall or an obstruction.
				var mapPos = CarryManager.NearestWalkable(anchor.PositionWorld.ToMapSpace());
				item.Spawn(map, mapPos.ToWorldSpace(), true);
				ChainsMod.Log($"[dev] dropped 10x Medicine at {mapPos} — right-click a colonist onto a bleeding prisoner to Treat.");
			}
			catch (Exception e) { ChainsMod.Log("[dev] spawn medicine failed: " + e.Message); }
		}

		/// <summary>Pass the knockout floor now; the prisoner still has to wake on their own (pain below RecoveredPainBelow).</summary>
		public static void SkipIncapFloor()
		{
			if (!(NearestCaptive() is Human h) || CaptiveState.RecordOf(h) is not CaptiveRecord rec)
			{
				ChainsMod.Log("[dev] no captive");
				return;
			}
			// Backdating the capture time by IncapDays plus one second puts the held time just
			// past the knockout floor, so ReportHealth's floorLeft reads 0. With IncapDays = 3,
			// for example, CapturedAt becomes now − 259201 s.
			rec.CapturedAt = CaptiveState.NowSeconds() - ChainsTunables.IncapDays * 24.0 * 3600.0 - 1.0;
			ChainsMod.Log($"[dev] {h.Name?.ShortName}: knockout floor elapsed. They wake once pain drops below {ChainsTunables.RecoveredPainBelow} (currently {(h.Health as ComplexHealthTracker)?.Pain:0.00}).");
		}

		/// <summary>Knockout floor elapsed AND pain forced under the wake line — the full wake in one command.</summary>
		public static void WakeNearestCaptive()
		{
			if (!(NearestCaptive() is Human h) || CaptiveState.RecordOf(h) is not CaptiveRecord rec ||
				h.Health is not ComplexHealthTracker ht)
			{ ChainsMod.Log("[dev] no captive"); return; }
			rec.CapturedAt = CaptiveState.NowSeconds() - ChainsTunables.IncapDays * 24.0 * 3600.0 - 1.0;
			// Step pain down in small bites until it is under the wake threshold.
			float floor = ChainsTunables.RecoveredPainBelow - 0.05f;
			// Restore is stepped 2 at a time rather than one large heal, so pain lands just under
			// the wake line and the injuries stay. The 200-step cap ends the loop even if Restore
			// stops lowering pain.
			for (int i = 0; i < 200 && ht.Pain > floor; i++) h.Health.Restore(2f);
			ChainsMod.Log($"[dev] WOKE {h.Name?.ShortName}{(SelectedCaptive() != null ? " (selected)" : " (nearest — nothing selected)")}: " +
				$"knockout floor lifted and pain brought to {ht.Pain:0.00} " +
				$"(needs < {ChainsTunables.RecoveredPainBelow}). Injuries left otherwise intact — " +
				"use 'Make captive bleed' for a treatment test.");
		}

		/// <summary>Report the wander gate for the nearest captive: how many tiles are safely reachable, and how many are NOT. A tile can look enclosed and still force a detour out of it.</summary>
		public static void ReportWander()
		{
			if (!(NearestCaptive() is Human h) || World.Active?.ActiveMap is not Map map) { ChainsMod.Log("[dev] no captive"); return; }
			var here = h.PositionWorld.ToMapSpace();
			var room = RoomQuery.RoomAt(map, here);
			// A captive in no room or an unenclosed room never wanders. The report stops there,
			// because pathing the whole outdoors would be meaningless.
			if (room == null) { ChainsMod.Log($"[dev] {h.Name?.ShortName} is in NO room — wander is disabled (correct)."); return; }
			if (!RoomQuery.IsEnclosed(room))
			{ ChainsMod.Log($"[dev] {h.Name?.ShortName}'s room is NOT ENCLOSED — wander is disabled (correct: an unenclosed room is the whole outdoors, and pacing it would walk them off the map)."); return; }

			var roomTiles = new HashSet<Vector3I>(room.Tiles());
			// The captive's own tile is excluded, so a 1-tile cell leaves walkable empty and safe
			// at 0, the case the warning below expects.
			var walkable = roomTiles.Where(t => t != here && CarryManager.Walkable(map, t)).ToList();
			int safe = 0, leaks = 0, unreachable = 0;
			foreach (var t in walkable)
			{
				// Each walkable room tile is pathed from the captive's own tile. A tile counts as
				// safe only if every step of its route stays inside the room, because a target
				// inside the cell can still need a route that leaves it.
				var path = map.Pathfinder.GetFullPath(here, t, Pathfinder.PathEndBehavior.TryAdjacent, h).pathMapSpace;
				if (path == null || path.Count == 0) { unreachable++; continue; }
				if (path.All(p => roomTiles.Contains(p))) safe++; else leaks++;
			}
			ChainsMod.Log($"[dev] wander for {h.Name?.ShortName}: room={roomTiles.Count} tiles, walkable={walkable.Count}. " +
				$"SAFE={safe}, REJECTED(route leaves the room)={leaks}, unreachable={unreachable}.");
			if (leaks > 0)
				ChainsMod.Log($"[dev]   ★ {leaks} tile(s) are INSIDE the cell but can only be reached by walking " +
					"OUT of it — furniture has partitioned the room. The prisoner will pace only their own half. " +
					"This is the case a 'target is in the room' check would have got WRONG.");
			if (safe == 0) ChainsMod.Log("[dev]   ⚠ NOTHING is safely reachable — the prisoner will stand still. " +
				"Expected in a 1-tile cell; suspicious in a big one.");
		}

		/// <summary>Evaluate EVERY escape gate by hand for the selected/nearest captive, and name the one that fails.</summary>
		public static void ReportEscape()
		{
			if (!(NearestCaptive() is Human h) ||
				World.Active is not World world ||
				world.ActiveMap is not Map map)
			{ ChainsMod.Log("[dev] no captive"); return; }

			var ht = h.Health as ComplexHealthTracker;
			var here = h.PositionWorld.ToMapSpace();
			var room = RoomQuery.RoomAt(map, here);
			bool enclosed = room != null && RoomQuery.IsEnclosed(room);
			bool carried = CarryManager.IsCarrying(h);
			bool home = map == world.HomeMap;

			// A zero result means there is no path out at all.
			var exit = Vector3I.Zero;
			try { exit = MapUtility.GetClosestReachableBorderMapPosition(here); }
			catch {}
			bool exitOk = exit != Vector3I.Zero;

			// With no complex tracker the captive is treated as downed with pain 1, so capable is
			// false. The report then shows them held instead of inventing a health state.
			bool downed = ht?.IsDowned ?? true;
			float pain = ht?.Pain ?? 1f;
			bool capable = !downed && pain < ChainsTunables.RecoveredPainBelow;

			ChainsMod.Log($"[dev] escape check for {h.Name?.ShortName}:");
			ChainsMod.Log($"[dev]   on the home map ........ {home}");
			ChainsMod.Log($"[dev]   not being carried ...... {!carried}");
			ChainsMod.Log($"[dev]   well enough to run ..... {capable}  (downed={downed}, pain={pain:0.00}, " +
				$"needs < {ChainsTunables.RecoveredPainBelow})");
			ChainsMod.Log($"[dev]   NOT in an enclosed room  {!enclosed}  (room={(room == null ? "none" : enclosed ? "enclosed" : "open")})");
			ChainsMod.Log($"[dev]   can reach the map edge . {exitOk}  ({(exitOk ? exit.ToString() : "NO PATH — colony fully walled")})");
			ChainsMod.Log($"[dev]   currently escaping ..... {Escape.IsEscaping(h)}");
			// The verdict is the AND of the five gate lines above, so any line that prints False
			// is one that is holding them.
			ChainsMod.Log(home && !carried && capable && !enclosed && exitOk
				? "[dev]   ⇒ SHOULD BE ESCAPING (if they are not, that is a bug)"
				: "[dev]   ⇒ held. The FALSE line above is what is holding them.");
		}

		/// <summary>Count world weapons + pawn-worn weapons on the active map — run before and after an escape/combat to prove nothing conjures or deletes them.</summary>
		public static void CountWeapons()
		{
			if (World.Active?.ActiveMap is not Map map) { ChainsMod.Log("[dev] no map"); return; }
			// Destroyed or null entities still in the spawn list are skipped, so the total counts
			// only live weapons.
			var ground = map.GetSpawnedEntities<Weapon>().Where(w => w != null && !w.IsDestroyed).ToList();
			ChainsMod.Log($"[dev] weapons ON THE GROUND: {ground.Count}");
			foreach (var g in ground.GroupBy(w => w.ShortNameOrLabel).OrderByDescending(g => g.Count()))
				ChainsMod.Log($"[dev]   {g.Count()} x {g.Key}");
			int worn = 0;
			// Every spawned human is counted, including captives and hostiles. Weapons in both
			// slots count, so the total follows weapons moving between the ground and any pawn.
			foreach (var p in map.GetSpawnedEntities<Human>())
			{
				var inv = p?.Inventory;
				if (inv == null) continue;
				if (inv.PrimaryWeapon != null) worn++;
				if (inv.SecondaryWeapon != null) worn++;
			}
			ChainsMod.Log($"[dev] weapons CARRIED by pawns: {worn}");
			ChainsMod.Log($"[dev] TOTAL: {ground.Count + worn}  ← this number must NOT grow across an escape");
		}

		/// <summary>Wound a non-player pawn in its leg — bleeding and hobbled but still standing, the case for Subdue.</summary>
		public static void WoundNearestHostile()
		{
			if (!(NearestTarget(false) is Human h) || h.Health == null)
			{
				ChainsMod.Log("[dev] no hostile"); return;
			}
			if (h.Health.IsDowned)
			{
				ChainsMod.Log($"[dev] {h.Name?.ShortName} is already DOWN — no roll needed, capture is free");
				return;
			}
			var slash = Database<DamageTypeDec>.Get("Slashing");
			if (slash == null) { ChainsMod.Log("[dev] no Slashing damage type"); return; }
			h.Health.Damage(new DamageData { Amount = 8f, Penetration = 100f, Type = slash, HitPart = "LeftLeg", ReportLabel = "wound" });
			ChainsMod.Log($"[dev] {h.Name?.ShortName} wounded in the leg — bleeding and hobbled, but still " +
				"standing. Right-click a colonist onto them: the order should read SUBDUE, not Capture.");
		}

		/// <summary>Print the subdue gate for the selected captive or nearest hostile — so the 'why isn't Subdue showing' question is one console line: attacking, or outside the impairment thresholds.</summary>
		public static void ReportSubdue()
		{
			// A selected captive takes priority. Otherwise the nearest non-player, non-captive
			// pawn is checked, whether downed or not.
			var h = SelectedCaptive() as Human ?? NearestTarget(false);
			if (h == null)
			{ ChainsMod.Log("[dev] no target"); return; }
			var ht = h.Health as ComplexHealthTracker;
			bool down = ht?.IsDowned ?? false;
			bool attacking = Subdue.IsAttacking(h);
			bool impaired = Subdue.IsImpaired(h);
			bool ok = Subdue.CanTarget(h);
			var player = CaptiveState.NearestColonist(h);
			ChainsMod.Log($"[dev] subdue check for {h.Name?.ShortName}:");
			ChainsMod.Log($"[dev]   downed .............. {down}   (downed ⇒ capture is FREE, no roll)");
			ChainsMod.Log($"[dev]   actively attacking .. {attacking}   ★ if TRUE the order is greyed — THIS is the retry lock");
			ChainsMod.Log($"[dev]   impaired ............ {impaired}   (bleed={ht?.BleedRate:P0}, " +
				$"movement={Movement(ht):P0}, hobbled if < {ChainsTunables.SubdueHobbledBelow:P0})");
			ChainsMod.Log($"[dev]   ⇒ can be targeted ... {ok}");
			if (ok && !down && player != null)
			{
				float mine = Grip(player);
				// The target's grip is scaled by Capability, so a bleeding, hobbled or dazed pawn
				// resists with only part of its strength.
				float theirs = Grip(h) * Capability(ht);
				// The subdue chance is mine / (mine + theirs), and it falls back to 100% when both
				// grips are near zero to avoid dividing by zero. For example, mine 6 and theirs 2
				// gives 75%.
				float odds = mine + theirs <= 0.001f ? 1f : mine / (mine + theirs);
				ChainsMod.Log($"[dev]   ODDS if {player.Name?.ShortName} grabs them: {mine:0.0} vs {theirs:0.0} " +
					$"⇒ {odds * 100f:0}% to subdue. Fail ⇒ they turn on {player.Name?.ShortName}.");
			}
		}

		private static float Movement(ComplexHealthTracker ht)
		{
			var d = Database<CapacityDec>.Get("Movement");
			// A missing tracker or Movement capacity reads as full movement (1).
			return ht != null && d != null ? ht.GetCapacity(d) : 1f;
		}

		private static float Grip(Human h) => Subdue.Grip(h);

		/// <summary>How much of its strength a pawn can still bring to bear: blood, movement and consciousness combined.</summary>
		private static float Capability(ComplexHealthTracker ht)
		{
			if (ht == null) return 1f;
			var consciousness = Database<CapacityDec>.Get("Consciousness");
			float bleed = Math.Clamp(1f - ht.BloodLoss, 0f, 1f);
			float move = Math.Clamp(Movement(ht), 0f, 1f);
			float conscious = consciousness == null ? 1f : Math.Clamp(ht.GetCapacity(consciousness), 0f, 1f);
			// The product of blood, movement and consciousness is floored at SubdueMinCapability.
			// However hurt a pawn is, it keeps some resistance. For example, 0.5 × 0.8 × 1 = 0.4
			// unless the floor is higher.
			return Math.Clamp(bleed * move * conscious, ChainsTunables.SubdueMinCapability, 1f);
		}

		/// <summary>Restore a pawn to full health — reset one test without re-rolling the room.</summary>
		public static void HealNearestCaptive()
		{
			if (!(NearestCaptive() is Human h) || h.Health == null) { ChainsMod.Log("[dev] no captive"); return; }
			// The large restore value is meant to top out any wound load in one call.
			h.Health.Restore(9999f);
			ChainsMod.Log($"[dev] {h.Name?.ShortName} fully healed (pain now {(h.Health as ComplexHealthTracker)?.Pain:0.00}).");
		}

		/// <summary>Print every bed on the home map with its room, its room type, and the role this mod reads off it.</summary>
		public static void ReportBeds()
		{
			var beds = BedRoles.AllBeds().ToList();
			if (beds.Count == 0) { ChainsMod.Log("[dev] no beds on the home map"); return; }
			foreach (var b in beds)
			{
				var role = BedRoles.RoleOf(b);
				var room = RoomQuery.RoomOf(b);
				// An unenclosed room is reported as outdoors and never given a type.
				var roomText = room == null ? "no room" : !RoomQuery.IsEnclosed(room) ? "OUTDOORS (never typed)" : RoomQuery.TypeOf(room) + " room";
				// Free or taken is shown only for prisoner beds; other roles leave the column
				// blank.
				var seat = role == BedRole.Prisoner ? (RoomQuery.IsFree(b) ? "free" : "taken") : "";
				var blocked = RoomQuery.ColonistBlockReason(b);
				ChainsMod.Log($"[dev] bed {b.ShortNameOrLabel} @ {BedRoles.Anchor(b)} — role={role} {roomText} {seat} {blocked}");
			}
			ChainsMod.Log($"[dev] free prisoner bed: {(RoomQuery.AnyFreePrisonerBed() ? "YES" : "NO")}");
		}

		/// <summary>Report which colonists are wardens and the food state of every captive.</summary>
		public static void ReportWardens()
		{
			var map = World.Active?.ActiveMap;
			if (map == null) { ChainsMod.Log("[dev] no map"); return; }
			var wardens = map.GetSpawnedEntities<Human>()
				.Where(h => h.Faction == FactionDecOf.Player && WardenWork.IsWarden(h))
				.OrderBy(h => WardenWork.PriorityOf(h))
				.ToList();
			if (wardens.Count == 0)
				ChainsMod.Log("[dev] NO colonist is assigned to Warden work — captives will starve. Assign it in the jobs tab.");
			else
				foreach (var w in wardens)
					ChainsMod.Log($"[dev] warden: {w.Name?.ShortName} (priority {WardenWork.PriorityOf(w)})");
			foreach (var h in CaptiveState.All.OfType<Human>())
				ChainsMod.Log($"[dev] captive {h.Name?.ShortName}: {PrisonerNeeds.FoodLine(h)}");
		}

		// ---------------------------------------------------------------
		/// <summary>Hit a non-player pawn for 8 (repeatedly) until downed — the genuine knockout path, no devmenu god-mode.</summary>
		public static void DownNearest()
		{
			if (!(NearestTarget(false) is Human h)) { ChainsMod.Log("[dev] no non-player pawn to down"); return; }
			// This takes the first damage type in the database, whatever it is. No specific type
			// is required for the knockout path.
			var dmg = Database<DamageTypeDec>.List.FirstOrDefault();
			// The loop stops at 20 hits or once the pawn is downed. A missing Health counts as
			// downed, so the loop never runs on it.
			for (int i = 0; i < 20 && !(h.Health?.IsDowned ?? true); i++)
			{
				try { h.Health.Damage(new DamageData { Amount = 8f, Type = dmg, ReportLabel = "AshChains dev" }); }
				catch (Exception e) { ChainsMod.Log("[dev] damage failed: " + e.Message); break; }
				// The loop also stops early below 12% of max health, so the repeated hits do not
				// carry on into killing the pawn when it fails to go down.
				if (h.Health.CurrentHealth < h.Health.MaxHealth * 0.12f) break;
			}
			ChainsMod.Log($"[dev] downed nearest: {h} (downed={h.Health?.IsDowned})");
		}

		/// <summary>Capture the nearest downed non-player pawn (else nearest non-player).</summary>
		public static void CaptureNearestDowned()
		{
			// A downed pawn is preferred, but a standing non-player pawn is captured when none is
			// downed.
			var h = NearestTarget(true) ?? NearestTarget(false);
			if (h == null) { ChainsMod.Log("[dev] no capturable pawn found"); return; }
			CaptiveState.Capture(h);
		}

		/// <summary>Break the nearest captive's resistance below the recruit threshold.</summary>
		public static void BreakNearest()
		{
			var c = NearestCaptive();
			if (c == null) { ChainsMod.Log("[dev] no captive to break"); return; }
			// Break returns true once resistance falls below the recruit threshold. Otherwise the
			// remaining resistance is printed.
			ChainsMod.Log(CaptiveState.Break(c, 10f)
				? $"[dev] {c} broken — ready to recruit"
				: $"[dev] {c} resistance now {CaptiveState.ResistanceOf(c):0}");
		}

		/// <summary>Recruit the nearest captive to the player faction.</summary>
		public static void RecruitNearest()
		{
			var c = NearestCaptive();
			if (c == null) { ChainsMod.Log("[dev] no captive to recruit"); return; }
			CaptiveState.Release(c, FactionDecOf.Player, healUp: true);
			ChainsMod.Log($"[dev] recruited {c}");
		}

		/// <summary>Report how many pawns are currently captive.</summary>
		public static void CountCaptives()
		{
			ChainsMod.Log($"[dev] captives held: {CaptiveState.Count}");
		}

		/// <summary>Dump every persisted captive record for QA.</summary>
		public static void DumpRecords()
		{
			ChainsMod.Log($"[dev] --- captive records ({CaptiveState.Count}) ---");
			foreach (var line in CaptiveState.DumpRecords())
				ChainsMod.Log("[dev]   " + line);
		}

		// ---------------------------------------------------------------
		// Carry QA
		// ---------------------------------------------------------------

		/// <summary>
		/// Have the free colonist nearest the captive carry them to the player anchor's position,
		/// skipping the right-click order entirely — for testing the carry mechanics directly.
		/// </summary>
		public static void CarryNearestCaptive()
		{
			if (!(NearestCaptive() is Human cap)) { ChainsMod.Log("[dev] no captive to carry"); return; }
			if (!(PlayerAnchor() is Human anchor)) { ChainsMod.Log("[dev] no colonist for a destination"); return; }
			// The destination is the anchor's tile.
			CarryNearestCaptiveTo(anchor.PositionWorld.ToMapSpace());
		}

		/// <summary>Have the free colonist nearest the SELECTED captive carry them to a given tile.</summary>
		public static void CarryNearestCaptiveTo(Vector3I dest)
		{
			if (!(NearestCaptive() is Human cap)) { ChainsMod.Log("[dev] no captive to carry"); return; }
			var map = World.Active?.ActiveMap;
			// The carrier must be a standing player pawn other than the captive itself, and the
			// one closest to the captive is chosen.
			var carrier = map == null ? null : map.GetSpawnedEntities<Human>()
				.Where(h => h.Faction == FactionDecOf.Player && !(h.Health?.IsDowned ?? true) && h != cap)
				.OrderBy(h => h.PositionWorld.DistanceSquaredTo(cap.PositionWorld))
				.FirstOrDefault();
			if (carrier == null) { ChainsMod.Log("[dev] no available colonist to carry"); return; }
			// The two false flags mark a carry rather than the hold that HoldNearestCaptive starts.
			CarryManager.StartJob(carrier, cap, dest, false, false);
		}

		/// <summary>Drop every outstanding carry job.</summary>
		public static void ClearCarries()
		{
			CarryManager.Clear();
			ChainsMod.Log("[dev] cleared all carry jobs");
		}

		/// <summary>
		/// Have the free colonist nearest the captive start a carry job targeting the captive's own
		/// tile — skips the right-click order, for testing hold/containment directly.
		/// </summary>
		public static void HoldNearestCaptive()
		{
			if (!(NearestCaptive() is Human cap)) { ChainsMod.Log("[dev] no captive to hold"); return; }
			var map = World.Active?.ActiveMap;
			var carrier = map == null ? null : map.GetSpawnedEntities<Human>()
				.Where(h => h.Faction == FactionDecOf.Player && !(h.Health?.IsDowned ?? true) && h != cap)
				.OrderBy(h => h.PositionWorld.DistanceSquaredTo(cap.PositionWorld))
				.FirstOrDefault();
			if (carrier == null) { ChainsMod.Log("[dev] no available colonist"); return; }
			// The target is the captive's own tile with the hold flag set, so the carrier grabs
			// the captive without moving them anywhere.
			CarryManager.StartJob(carrier, cap, cap.PositionWorld.ToMapSpace(), true, false);
		}

		// ---------------------------------------------------------------
		// Drape-offset tuner — live-adjust the carried pawn's offset/rotation so the fit can be
		// tuned by eye instead of by rebuilding. Step size cycles through three magnitudes so both
		// fine nudges and coarse corrections are reachable. Every nudge prints the exact numbers to
		// drop into CarryVisualPatch.DefaultPos/DefaultRotDeg once a good fit is found.
		// ---------------------------------------------------------------
		private static int _drapeStep = 1; // index into the step sizes; starts on mid

		/// <summary>
		/// Index 0, 1 or 2 selects the fine, normal or coarse step. It must stay within 0–2, which
		/// the modulo in DrapeStepCycle enforces.
		/// </summary>
		private static float PosStep() => new[] { 0.02f, 0.1f, 0.5f }[_drapeStep];
		private static float RotStep() => new[] { 2f, 10f, 30f }[_drapeStep];

		public static void DrapeStepCycle()
		{
			// The step cycles 0 → 1 → 2 → 0. It starts at 1 (normal), so the first press gives
			// coarse.
			_drapeStep = (_drapeStep + 1) % 3;
			ChainsMod.Log($"[drape] step = {PosStep():0.###} m / {RotStep():0.#}°  ({DrapeStepLabel()})");
		}

		public static string DrapeStepLabel() => _drapeStep switch { 0 => "fine", 1 => "normal", _ => "coarse" };

		public static void PosNudge(int axis, int sign)
		{
			// The offset is copied out, changed and written back as a whole, because it is a
			// struct value and a change to the copy alone would be lost.
			var p = CarryVisualPatch.OffsetPos;
			float d = sign * PosStep();
			// Axis 0 is X and axis 1 is Y; any other value falls through to Z.
			if (axis == 0) p.X += d; else if (axis == 1) p.Y += d; else p.Z += d;
			CarryVisualPatch.OffsetPos = p;
			LogDrape();
		}

		public static void RotNudge(int axis, int sign)
		{
			var r = CarryVisualPatch.OffsetRotDeg;
			float d = sign * RotStep();
			if (axis == 0) r.X += d; else if (axis == 1) r.Y += d; else r.Z += d;
			CarryVisualPatch.OffsetRotDeg = r;
			LogDrape();
		}

		public static void DrapeReset()
		{
			CarryVisualPatch.OffsetPos = CarryVisualPatch.DefaultPos;
			CarryVisualPatch.OffsetRotDeg = CarryVisualPatch.DefaultRotDeg;
			LogDrape();
		}

		public static void LogDrape()
		{
			ChainsMod.Log($"[drape] pos=({CarryVisualPatch.OffsetPos.X:0.###}, {CarryVisualPatch.OffsetPos.Y:0.###}, {CarryVisualPatch.OffsetPos.Z:0.###})  " +
				$"rotDeg=({CarryVisualPatch.OffsetRotDeg.X:0.#}, {CarryVisualPatch.OffsetRotDeg.Y:0.#}, {CarryVisualPatch.OffsetRotDeg.Z:0.#})");
		}

		public static void DumpSkeleton()
		{
			// When no captive exists, the player anchor is dumped instead, so the skeleton can be
			// inspected without any prisoners.
			Agent target = NearestCaptive() ?? PlayerAnchor();
			if (target == null) { ChainsMod.Log("[skeldump] no pawn"); return; }
			DrapePosePatch.DumpSkeleton(target);
		}

		public static void ToggleDrapePose()
		{
			DrapePosePatch.Enabled = !DrapePosePatch.Enabled;
			DrapePosePatch.ResetDiag();
			ChainsMod.Log($"[drape] skeletal pose {(DrapePosePatch.Enabled ? "ON" : "OFF")} ({DrapePosePatch.Pose.Count} bones authored)");
		}

		/// <summary>Reload the default drape pose and reset its diagnostics, so the pose can be tuned without a rebuild.</summary>
		public static void ReloadDrapePose()
		{
			DrapePosePatch.LoadDefaultPose();
			DrapePosePatch.ResetDiag();
		}

		// ---------------------------------------------------------------
		// Hostiles + faction setup — a target must be hostile to the player.
		// ---------------------------------------------------------------

		/// <summary>Spawn an unarmed hostile within 6 tiles of the player.</summary>
		public static void SpawnHostileUnarmed() => SpawnHostile(armed: false);

		/// <summary>Same hostile, but equipped with a hunting rifle.</summary>
		public static void SpawnHostileArmed() => SpawnHostile(armed: true);

		private static void SpawnHostile(bool armed)
		{
			try
			{
				var map = World.Active?.ActiveMap;
				if (map == null) { ChainsMod.Log("[dev] spawn: no active map"); return; }
				var faction = HostileFaction();
				if (faction == null) { ChainsMod.Log("[dev] spawn: no hostile faction available"); return; }
				var anchor = PlayerAnchor();
				var center = (anchor?.PositionWorld ?? MapUtility.GroundCenter).ToMapSpace();
				// On failure, the out tile is still the center column at terrain height, so the
				// spawn goes ahead on the anchor's own tile instead of aborting.
				if (!TryPickSpawnTile(map, center, 6, out var tile))
					ChainsMod.Log("[dev] spawn: no clear tile in range — forcing at fallback");

				var h = ArchetypeDecOf.Survivor.Create();
				// Weapons are cleared before the faction is set and the pawn spawned, so an
				// archetype's starting gear never decides whether the hostile is armed.
				NormalizeWeapons(h, armed);
				h.Faction = faction;
				h.Spawn(map, tile.ToWorldSpace(), true);
				ChainsMod.Log($"[dev] spawned {(armed ? "ARMED" : "UNARMED")} hostile {h} ({faction.DisplayName}) at {tile}");
			}
			catch (Exception e) { ChainsMod.Log("[dev] spawn hostile failed: " + e); }
		}

		/// <summary>Empty both weapon slots, then optionally equip a hunting rifle.</summary>
		private static void NormalizeWeapons(Human h, bool armed)
		{
			var inv = h.Inventory;
			if (inv == null) return;
			// Dropped weapons go through the inventory's own drop, so CountWeapons still sees them
			// instead of them vanishing.
			if (inv.PrimaryWeapon != null) inv.TryDropItem(inv.PrimaryWeapon, 1, out _, false, false);
			if (inv.SecondaryWeapon != null) inv.TryDropItem(inv.SecondaryWeapon, 1, out _, false, false);
			if (armed)
			{
				// When the rifle entity cannot be made or equipped, the hostile still spawns
				// unarmed, and the failure is only logged.
				if (!(EntityDecOf.HuntingRifle?.MakeEntity() is Weapon rifle) ||
					!inv.TryEquipWeapon(rifle, WeaponSlot.Primary, false))
					ChainsMod.Log("[dev] armed hostile: primary equip failed");
			}
		}

		/// <summary>
		/// A genuinely hostile non-captive faction, resolved against the active manager: the last known
		/// one, else any loaded faction the player relation reads hostile, else a dev-only fallback.
		/// </summary>
		private static FactionDec HostileFaction()
		{
			var fm = World.Active?.FactionManager;
			// The cached faction is reused only while the active faction manager still reads it as
			// hostile. After a relation change or a world switch, it is resolved again.
			if (_hostile != null && fm != null && fm.IsRelationshipHostile(FactionDecOf.Player, _hostile)) return _hostile;
			_hostile = null;
			var captiveFaction = CaptiveFaction.Get();
			if (fm != null)
			{
				// The player, animal and captive factions are never chosen, even if their relation
				// reads hostile.
				_hostile = Database<FactionDec>.List.FirstOrDefault(f => f != null
					&& f != FactionDecOf.Player && f != FactionDecOf.Animals && f != captiveFaction
					&& fm.IsRelationshipHostile(FactionDecOf.Player, f));
				if (_hostile != null) return _hostile;
			}
			// This is reached with no faction manager or no loaded hostile faction, and it falls
			// back to the dev-created faction by name.
			EnsureHostileDec();
			_hostile = Database<FactionDec>.Get(HostileDecName);
			return _hostile;
		}

		internal static void EnsureHostileDec()
		{
			// Dev-session fallback only: created when no faction of this name is loaded.
			try
			{
				// The check makes repeated calls idempotent, so the faction is created at most
				// once per loaded database.
				if (Database<FactionDec>.Get(HostileDecName) != null) return;
				var hostile = Database.Create<FactionDec>(HostileDecName);
				if (hostile == null) { ChainsMod.Log("[faction] ★ hostile fallback dec NOT created"); return; }
				hostile.DisplayName = "Raider";
				hostile.IsPlayer = false;
				// The fallback faction is given a default relationship of 0.
				hostile.DefaultRelationship = 0;
				ChainsMod.Log("[faction] hostile fallback dec created (dev session)");
			}
			catch (Exception e) { ChainsMod.Log("[faction] hostile dec ensure failed: " + e.Message); }
		}

		private static FactionDec _hostile;
		internal const string HostileDecName = "AshHostile";

		private static bool TryPickSpawnTile(Map map, Vector3I center, int range, out Vector3I tile)
		{
			for (int i = 0; i < 40; i++)
			{
				var t = MapUtility.GetRandomMapPositionAround(center, range);
				// Each random candidate is snapped to the terrain height before the ground and
				// obstruction tests. After 40 misses, the search gives up.
				t.Y = map.GetTerrainHeightAtPosition(t.X, t.Z);
				if (map.HasGroundSupportAt(t) && !map.HasNavigationObstructionAt(t)) { tile = t; return true; }
			}
			tile = new Vector3I(center.X, map.GetTerrainHeightAtPosition(center.X, center.Z), center.Z);
			return false;
		}

		/// <summary>The selected captive, else the captive nearest the player anchor.</summary>
		private static Agent NearestCaptive()
		{
			var sel = SelectedCaptive();
			if (sel != null) return sel;
			Vector3 origin = PlayerAnchor()?.PositionWorld ?? Vector3.Zero;
			// When nothing is selected, the captive nearest the player anchor is chosen, or
			// nearest the world origin when there is no anchor. The result is null when there are
			// no captives.
			return CaptiveState.All.OrderBy(a => a.PositionWorld.DistanceSquaredTo(origin)).FirstOrDefault();
		}

		/// <summary>The captive the player is inspecting right now, when there is one.</summary>
		private static Agent SelectedCaptive()
		{
			try
			{
				// A throw while reading the selection is swallowed and treated as "nothing
				// selected".
				foreach (var e in Ascent.UI.Selection.Entities)
					if (e is Human h && CaptiveState.IsCaptive(h)) return h;
			}
			catch { /* selection may be empty on the console */ }
			return null;
		}

		// ---------------------------------------------------------------
		// Diagnosis export — the whole prison picture in one paste
		// ---------------------------------------------------------------

		/// <summary>
		/// Copy every prison report for the selected/nearest captive to the clipboard — one paste instead of
		/// six console round-trips. Each section is the output of the matching dev command.
		/// </summary>
		public static void CopyDiagnosisToClipboard()
		{
			try
			{
				var sb = new StringBuilder();
				sb.AppendLine("RenriMex — Chains of Ash: prison diagnosis");
				sb.AppendLine("=========================================");
				// Each section runs the same report command with its log output captured, so the
				// pasted text matches what the console shows.
				sb.Append(Section("Captives held", CountCaptives));
				sb.Append(Section("Wardens + hunger", ReportWardens));
				sb.Append(Section("Beds + rooms", ReportBeds));
				sb.Append(Section("Selected captive — health", ReportHealth));
				sb.Append(Section("Selected captive — containment", ReportWander));
				sb.Append(Section("Selected captive — escape gates", ReportEscape));
				// The clipboard is written only after every section is built. An exception in any
				// report skips the copy entirely and is logged instead.
				DisplayServer.ClipboardSet(sb.ToString());
				ChainsMod.Log($"[chains] prison diagnosis copied to the clipboard ({sb.Length} chars).");
			}
			catch (Exception e) { ChainsMod.Log("[chains] diagnosis failed: " + e.Message); }
		}

		private static string Section(string title, Action report) =>
			Environment.NewLine + "-- " + title + " --" + Environment.NewLine + ChainsMod.Capture(report) + Environment.NewLine;
	}
}
