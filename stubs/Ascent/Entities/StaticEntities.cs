// Stand-in for the game's furniture: static entities and beds. Not the real game.
namespace Ascent.Entities
{
    /// <summary>Furniture and other fixed things (tables, chairs, beds).</summary>
    public partial class StaticEntity : Entity
    {
        public StaticEntity(EntityDec dec) : base(dec) { }
        public StaticEntityDec StaticEntityDec => Dec as StaticEntityDec;
    }

    public partial class Bed : StaticEntity
    {
        public Bed(BedDec dec) : base(dec) { }
        public BedDec BedDec => Dec as BedDec;
    }
}
