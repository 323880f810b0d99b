/*
 * Holds one captive's state as plain public properties that System.Text.Json can serialize. The
 * prisoner mode is stored as text in Mode, and ModeEnum is a typed view of it that JSON skips.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ascent.AI;
using Ascent.CharacterGeneration;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeKit;

namespace AshChains;

/// <summary>
/// A captured pawn's persistent state. Round-trips through
/// <see cref="CaptiveState.Save"/> / <see cref="CaptiveState.Load"/> so it
/// survives save/load.
/// </summary>
public sealed class CaptiveRecord {
    public float  Resistance { get; set; }
    [JsonIgnore]
    public PrisonerMode ModeEnum {
        // Parsing ignores case, and text that is null or not recognized reads as Hold instead of
        // throwing, so an unexpected saved value still loads.
        get => System.Enum.TryParse<PrisonerMode>(Mode, true, out var m) ? m : PrisonerMode.Hold;
        set => Mode = value.ToString();
    }
    public string Mode { get; set; } = "Hold";
    public string OriginFaction { get; set; }
    public double CapturedAt { get; set; }
    public double StarveSeconds { get; set; }
    public int    StarveHits    { get; set; }
    public float  Trauma        { get; set; }
    public double TraumaAt      { get; set; }
}
