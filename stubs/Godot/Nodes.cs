// Stand-in for the Godot engine API: objects, a plain scene tree (Node, Node3D, Skeleton3D, Sprite3D) and deferred calls. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class GodotObject
    {
        bool _freed;
        /// <summary>False for null and for freed objects.</summary>
        public static bool IsInstanceValid(GodotObject obj) => obj != null && !obj._freed;
        /// <summary>Frees the object now; for a node also its children, after leaving its parent.</summary>
        public virtual void Free() => _freed = true;
    }

    /// <summary>A call to run later. CallDeferred queues it; the game loop runs the queue with FlushDeferred.</summary>
    public readonly partial struct Callable
    {
        static readonly Queue<Action> Deferred = new();
        readonly Action _action;
        Callable(Action action) { _action = action; }
        public static Callable From(Action action) => new(action);

        public void CallDeferred() { if (_action != null) lock (Deferred) Deferred.Enqueue(_action); }
        /// <summary>Runs every queued deferred call, including ones queued while running (end of a frame).</summary>
        public static int FlushDeferred()
        {
            int n = 0;
            while (true)
            {
                Action a;
                lock (Deferred) { if (Deferred.Count == 0) return n; a = Deferred.Dequeue(); }
                n++;
                a();
            }
        }
    }

    public partial class Node : GodotObject
    {
        readonly List<Node> _children = new();
        Node _parent;
        public string Name { get; set; } = "";

        public Node GetParent() => _parent;
        public int GetChildCount() => _children.Count;
        public Node GetChild(int idx) => _children[idx < 0 ? _children.Count + idx : idx];

        public void AddChild(Node node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            if (node._parent != null) throw new InvalidOperationException($"'{node.Name}' already has a parent '{node._parent.Name}'");
            if (!IsInstanceValid(node)) throw new ObjectDisposedException(node.Name);
            node._parent = this;
            _children.Add(node);
        }

        public void RemoveChild(Node node)
        {
            if (node?._parent != this) throw new InvalidOperationException($"'{node?.Name}' is not a child of '{Name}'");
            _children.Remove(node);
            node._parent = null;
        }

        /// <summary>Frees at once (no frame end here): leaves the parent, frees the children.</summary>
        public void QueueFree() => Free();
        public override void Free()
        {
            if (!IsInstanceValid(this)) return;
            foreach (var c in _children.ToArray()) c.Free();
            _parent?.RemoveChild(this);
            base.Free();
        }

        /// <summary>Per-frame hook; called by whoever drives the node (nothing calls it by itself here).</summary>
        public virtual void _Process(double delta) { }
        public override string ToString() => $"{Name}:<{GetType().Name}>";
    }

    /// <summary>A 3D node: local position/rotation (Euler YXZ, radians)/scale; GlobalTransform through the Node3D parents.</summary>
    public partial class Node3D : Node
    {
        public Vector3 Position { get; set; }
        public Vector3 Rotation { get; set; }
        public Vector3 Scale { get; set; } = Vector3.One;


        public Basis Basis
        {
            get => Basis.FromEuler(Rotation) * Basis.FromScale(Scale);
            set { Scale = value.Scale; Rotation = value.GetEuler(); }
        }
        public Transform3D Transform
        {
            get => new(Basis, Position);
            set { Basis = value.Basis; Position = value.Origin; }
        }
        public Transform3D GlobalTransform
        {
            get => GetParent() is Node3D p ? p.GlobalTransform * Transform : Transform;
            set => Transform = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
        }
    }

    /// <summary>Bones with names, parents, rest transforms and poses (rotation).</summary>
    public partial class Skeleton3D : Node3D
    {
        sealed class Bone
        {
            public string Name; public int Parent = -1; public Transform3D Rest = Transform3D.Identity;
            public Quaternion PoseRotation = Quaternion.Identity;
        }
        readonly List<Bone> _bones = new();

        /// <summary>Adds a bone with no parent and an identity rest; returns its index.</summary>
        public int AddBone(string name) { _bones.Add(new Bone { Name = name }); return _bones.Count - 1; }
        public int GetBoneCount() => _bones.Count;
        public string GetBoneName(int bone) => _bones[bone].Name;
        public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);
        public int GetBoneParent(int bone) => _bones[bone].Parent;
        public void SetBoneParent(int bone, int parent)
        {
            for (int p = parent; p >= 0; p = _bones[p].Parent)
                if (p == bone) throw new InvalidOperationException("bone parent cycle");
            _bones[bone].Parent = parent;
        }
        public Transform3D GetBoneRest(int bone) => _bones[bone].Rest;
        /// <summary>Sets the rest; the pose is not changed (ResetBonePose copies the rest to the pose).</summary>
        public void SetBoneRest(int bone, Transform3D rest) => _bones[bone].Rest = rest;

        public Quaternion GetBonePoseRotation(int bone) => _bones[bone].PoseRotation;
        public void SetBonePoseRotation(int bone, Quaternion rotation) => _bones[bone].PoseRotation = rotation;
        public void ResetBonePose(int bone)
        {
            var b = _bones[bone];
            b.PoseRotation = b.Rest.Basis.GetRotationQuaternion();
        }
        public void ResetBonePoses() { for (int i = 0; i < _bones.Count; i++) ResetBonePose(i); }
    }

    public partial class GeometryInstance3D : Node3D
    {
        public enum ShadowCastingSetting { Off, On }

        public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    }

    /// <summary>A textured quad in 3D. PixelSize is world units per texture pixel.</summary>
    public partial class Sprite3D : GeometryInstance3D
    {
        public Texture2D Texture { get; set; }
        public Vector3.Axis Axis { get; set; } = Vector3.Axis.Z;
        public float PixelSize { get; set; } = 0.01f;
        public Color Modulate { get; set; } = Colors.White;
        public bool Shaded { get; set; }
        public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; } = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
    }
}
