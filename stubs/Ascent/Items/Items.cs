// Stand-in for the game's items: stacks, weapons, an agent's inventory with weapon slots, and
// hauling. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Ascent.Entities
{
    /// <summary>A stack of one kind of item.</summary>
    public partial class Item : Entity
    {
        public int StackCount { get; set; } = 1;


        public Item(ItemDec dec) : base(dec)
        {
            if (dec != null && dec.Nutrition > 0f) AddComponent(new EdibleComponent { EdibleProps = new EdibleProps { Nutrition = dec.Nutrition } });
        }

        public override string ShortNameOrLabel => StackCount > 1 ? $"{Label} x{StackCount}" : Label;

        /// <summary>Takes count units off this stack as a new, unspawned stack (the whole item when
        /// count covers it: then this item itself is returned, despawned).</summary>
        public Item SplitOff(int count)
        {
            if (count >= StackCount) { Despawn(); return this; }
            var part = (Item)Dec.MakeEntity();
            part.StackCount = Math.Max(1, count);
            StackCount -= part.StackCount;
            return part;
        }
    }

    public enum WeaponSlot { Primary, Secondary }

    public partial class Weapon : Item
    {
        public WeaponDec WeaponDec => Dec as WeaponDec;
        /// <summary>Who has it equipped (null on the ground).</summary>
        public Agent Holder { get; internal set; }

        public Weapon(WeaponDec dec) : base(dec) { }

        /// <summary>Melee weapons always; ranged ones when the holder carries their ammo (stored or in hand).</summary>
        public bool HasAmmoAvailable
        {
            get
            {
                var dec = WeaponDec;
                if (dec == null || !dec.IsRanged) return true;
                bool Fits(Item i) => i != null && ReferenceEquals(i.Dec, dec.Ammo) && i.StackCount > 0;
                return Holder != null && (Holder.Inventory.Items.Any(Fits) || Fits(Holder.Haul.HauledItem));
            }
        }
    }

    /// <summary>What an agent carries: two weapon slots and other items (ammo, medicine...).</summary>
    public partial class Inventory
    {
        private readonly Agent owner;
        public Inventory(Agent owner) { this.owner = owner; }

        public Weapon PrimaryWeapon { get; private set; }
        public Weapon SecondaryWeapon { get; private set; }
        public readonly List<Item> Items = new();

        /// <summary>Stores an item (merged into a stack of the same kind); a ground item leaves the map.</summary>
        public void AddItem(Item item)
        {
            if (item == null || item.IsDestroyed) return;
            if (item is Weapon w && PrimaryWeapon == null) { TryEquipWeapon(w, WeaponSlot.Primary, false); return; }
            item.Despawn();
            var same = Items.FirstOrDefault(i => ReferenceEquals(i.Dec, item.Dec) && i != item);
            if (same != null) { same.StackCount += item.StackCount; item.Destroy(); }
            else if (!Items.Contains(item)) Items.Add(item);
        }


        /// <summary>Puts a weapon in a slot. With dropPrevious a weapon already there is dropped on
        /// the ground first; without it an occupied slot fails.</summary>
        public bool TryEquipWeapon(Weapon weapon, WeaponSlot slot, bool dropPrevious)
        {
            if (weapon == null || weapon.IsDestroyed) return false;
            var current = slot == WeaponSlot.Primary ? PrimaryWeapon : SecondaryWeapon;
            if (current == weapon) return true;
            if (current != null && (!dropPrevious || !TryDropItem(current, 1, out _, true, false))) return false;
            if (weapon.Holder != null && weapon.Holder != owner) weapon.Holder.Inventory.Remove(weapon);
            Remove(weapon);
            weapon.Despawn();
            weapon.Holder = owner;
            if (slot == WeaponSlot.Primary) PrimaryWeapon = weapon; else SecondaryWeapon = weapon;
            return true;
        }

        /// <summary>Takes count of an item out of the inventory. With dropOnGround it is spawned at the
        /// owner's tile (else it is gone from the world). With removeFromGroundStack a ground stack
        /// passed in is taken off the map as well.</summary>
        public bool TryDropItem(Item item, int count, out Item dropped, bool dropOnGround, bool removeFromGroundStack)
        {
            dropped = null;
            if (item == null || count <= 0) return false;
            if (item == PrimaryWeapon || item == SecondaryWeapon)
            {
                Remove(item);
                dropped = item;
            }
            else if (Items.Contains(item))
            {
                dropped = item.SplitOff(count);
                if (dropped == item) Items.Remove(item);
            }
            else if (removeFromGroundStack && item.IsSpawned)
            {
                dropped = item.SplitOff(count);
            }
            else return false;
            if (dropOnGround && owner.Map != null) dropped.Spawn(owner.Map, owner.PositionWorld, true);
            else if (!dropped.IsSpawned) dropped.Destroy();
            return true;
        }

        internal void Remove(Item item)
        {
            if (item == null) return;
            if (PrimaryWeapon == item) PrimaryWeapon = null;
            if (SecondaryWeapon == item) SecondaryWeapon = null;
            Items.Remove(item);
            if (item is Weapon w && w.Holder == owner) w.Holder = null;
        }
    }

    /// <summary>The one item (stack) an agent carries in its hands to move it somewhere.</summary>
    public partial class HaulTracker
    {
        private readonly Agent owner;
        private Item hauledItem;
        public HaulTracker(Agent owner) { this.owner = owner; }

        public Item HauledItem => hauledItem;

        /// <summary>Picks up count units of a ground item (the stack is split when it holds more).
        /// Anything already hauled is set down first.</summary>
        public bool StartHauling(Item item, int count)
        {
            if (item == null || item.IsDestroyed || count <= 0) return false;
            if (hauledItem != null) StopHauling();
            hauledItem = item.SplitOff(Math.Min(count, item.StackCount));
            return true;
        }


        /// <summary>Sets the hauled item down on the owner's tile.</summary>
        public void StopHauling()
        {
            var item = hauledItem;
            hauledItem = null;
            if (item == null || item.IsDestroyed) return;
            if (owner.Map != null) item.Spawn(owner.Map, owner.PositionWorld, true);
        }
    }
}
