// Stand-in for the game's entity visuals (no drawing): a rig with a skeleton under a render node,
// the floating name plate and the health bar. Each is updated by Agent.Tick. Not the real game.
using System.Runtime.CompilerServices;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    public partial class EntityRenderer
    {
        protected Entity Owner;
        public EntityRenderer(Entity owner) { Owner = owner; }
    }

    /// <summary>A skinned rig: RenderNode (placed at the entity) holding a Skeleton whose pose is
    /// rebuilt every update: rest pose, and a downed agent lies flat.</summary>
    public partial class RigRenderer : EntityRenderer
    {
        public static readonly string[] BoneNames =
            { "Hips", "Spine", "Chest", "Neck", "Head", "LeftArm", "RightArm", "LeftLeg", "RightLeg" };
        static readonly int[] BoneParents = { -1, 0, 1, 2, 3, 2, 2, 0, 0 };

        protected Node3D RenderNode;
        protected Skeleton3D Skeleton;

        public RigRenderer(Entity owner) : base(owner)
        {
            RenderNode = new Node3D { Name = "Rig" };
            Skeleton = new Skeleton3D { Name = "Skeleton3D" };
            RenderNode.AddChild(Skeleton);
            for (int i = 0; i < BoneNames.Length; i++)
            {
                int b = Skeleton.AddBone(BoneNames[i]);
                Skeleton.SetBoneParent(b, BoneParents[i]);
                Skeleton.SetBoneRest(b, new Transform3D(Basis.Identity, new Vector3(0f, i == 0 ? 1f : 0.2f, 0f)));
            }
        }

        /// <summary>Per-frame update: the render node follows the entity and the skeleton pose is
        /// rebuilt from rest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate(double delta)
        {
            if (Owner == null || !GodotObject.IsInstanceValid(RenderNode)) return;
            RenderNode.GlobalTransform = new Transform3D(Basis.FromEuler(Owner.Rotation, EulerOrder.Yxz), Owner.PositionWorld);
            Skeleton.ResetBonePoses();
            if (Owner.Health?.IsDowned ?? false)
                Skeleton.SetBonePoseRotation(0, Quaternion.FromEuler(new Vector3(-Mathf.Pi / 2f, 0f, 0f)));
        }
    }

    /// <summary>The floating name above an agent, tinted by faction.</summary>
    public partial class NamePlate : Label
    {
        private Entity target;
        public NamePlate(Entity target) { this.target = target; Name = "NamePlate"; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _Process(double delta)
        {
            if (target == null) return;
            Visible = target.IsSpawned && !target.IsDestroyed;
            Text = target.ShortNameOrLabel;
            var f = (target as Agent)?.Faction;
            var fm = World.Active?.FactionManager;
            Modulate = f == null ? new Color(0.8f, 0.8f, 0.8f)
                : f.IsPlayer ? Colors.White
                : fm != null && FactionDecOf.Player != null && fm.IsRelationshipHostile(FactionDecOf.Player, f) ? new Color(0.9f, 0.2f, 0.2f)
                : new Color(0.8f, 0.8f, 0.8f);
        }
    }

    /// <summary>The agent's health bar: its fill shows the health ratio, green to red.</summary>
    public partial class HealthBar : Control
    {
        private Entity target;
        private StyleBox fillStyleBox = new StyleBoxFlat();
        public float Value { get; private set; } = 1f;

        public HealthBar(Entity target) { this.target = target; Name = "HealthBar"; }
        public Color FillColor => (fillStyleBox as StyleBoxFlat)?.BgColor ?? Colors.White;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBarColor()
        {
            Value = target?.Health?.HealthRatio ?? 0f;
            if (fillStyleBox is StyleBoxFlat flat)
                flat.BgColor = new Color(1f - Value, Value, 0.1f);
        }
    }
}
