// Stand-in for the game's doors: the entity standing in each door tile ('+' in map text). Not the real game.
using Ascent.Engine;
using Ascent.Entities;

namespace Ascent.Maps
{
    public partial class DoorDec : StaticEntityDec
    {
        public override Entity MakeEntity() => new Door(this);
    }

    /// <summary>A door: walkable, and a room boundary (the tile under it is a door tile).</summary>
    public partial class Door : StaticEntity
    {
        public Door(DoorDec dec) : base(dec) { }

        /// <summary>A door taken away leaves an open doorway: its tile becomes floor.</summary>
        protected override void OnDespawning()
        {
            var t = PositionWorld.ToMapSpace();
            if (Map.GetTileAt(t)?.Kind == TileKind.Door) Map.SetTile(t.X, t.Z, TileKind.Floor);
        }

        internal static DoorDec DefaultDec
        {
            get
            {
                var d = global::Dec.Database<DoorDec>.Get("Door");
                if (d != null) return d;
                d = global::Dec.Database.Create<DoorDec>("Door");
                d.Label = "door";
                return d;
            }
        }
    }
}
