/*
 * Stand-in for the game's restocking: the restocker clerk with its checks and coroutines, the
 * restock-all task, the restock task of one display, and the clerks' search handler. Written for
 * this project from the plug-in's calls; not the game. Every check compares the slot's count with
 * the game's limit, its product's GridLayoutInStorage.productCount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The rules that every restock check shares.</summary>
internal static class RestockRules
{
    /// <summary>The slot holds or is labelled with a product, and no more units than its limit.</summary>
    public static bool IsValid(DisplaySlot slot) =>
        slot?.SlotProduct is { } product && slot.ProductCount <= product.GridLayoutInStorage.productCount;

    public static bool IsAvailable(DisplaySlot slot) => slot != null && slot.HasRoom;
}

/// <summary>The state of a coroutine, as the compiler stores it.</summary>
public abstract class Coroutine<TOwner> : IEnumerator
{
    protected Coroutine(int state) => __1__state = state;

    public TOwner __4__this { get; set; }
    public int __1__state { get; set; }
    public object Current { get; protected set; }
    public abstract bool MoveNext();
    public void Reset() => throw new NotSupportedException();

    /// <summary>Ends the coroutine.</summary>
    protected bool Done()
    {
        __1__state = -2;
        return false;
    }
}

public class Restocker : MonoBehaviour
{
    public DisplaySlot m_TargetDisplaySlot;

    public bool IsDisplaySlotValid(DisplaySlot displaySlot) => RestockRules.IsValid(displaySlot);
    public bool IsDisplaySlotAvailableToRestock(DisplaySlot displaySlot) => RestockRules.IsAvailable(displaySlot);

    /// <summary>Puts one unit of the slot's product on the target slot per step while the slot has room.</summary>
    public class _PlaceProducts_d__12 : Coroutine<Restocker>
    {
        public _PlaceProducts_d__12(int state) : base(state) { }

        public override bool MoveNext()
        {
            var slot = __4__this.m_TargetDisplaySlot;
            if (!RestockRules.IsAvailable(slot)) return Done();
            slot.AddProduct(slot.SlotProduct.ID);
            __1__state = 1;
            return true;
        }
    }

    /// <summary>Places products step by step while the target slot is valid and available.</summary>
    public class _PerformRestocking_d__9 : Coroutine<Restocker>
    {
        private _PlaceProducts_d__12 m_Placing;

        public _PerformRestocking_d__9(int state) : base(state) { }

        public override bool MoveNext()
        {
            var slot = __4__this.m_TargetDisplaySlot;
            if (!__4__this.IsDisplaySlotValid(slot) || !__4__this.IsDisplaySlotAvailableToRestock(slot)) return Done();
            m_Placing ??= new _PlaceProducts_d__12(0) { __4__this = __4__this };
            __1__state = 1;
            return m_Placing.MoveNext() || Done();
        }
    }
}

public class RestockAllDisplays : MonoBehaviour
{
    public bool IsDisplaySlotValid(DisplaySlot displaySlot) => RestockRules.IsValid(displaySlot);
    public bool IsDisplaySlotAvailableToRestock(DisplaySlot displaySlot) => RestockRules.IsAvailable(displaySlot);
}

/// <summary>The task of restocking one display slot.</summary>
public class RestockDisplay : Il2CppSystem.Object
{
    public DisplaySlot TargetDisplaySlot { get; set; }

    public bool IsDisplaySlotValid() => RestockRules.IsValid(TargetDisplaySlot);
    public bool IsDisplaySlotAvailableToRestock() => RestockRules.IsAvailable(TargetDisplaySlot);

    /// <summary>Puts one unit on the slot; false when the slot is not valid or has no room.</summary>
    public bool PerformRestock()
    {
        if (!IsDisplaySlotValid() || !IsDisplaySlotAvailableToRestock()) return false;
        TargetDisplaySlot.AddProduct(TargetDisplaySlot.SlotProduct.ID);
        return true;
    }

    /// <summary>Restocks one unit per step until PerformRestock says no.</summary>
    public class _Run_d__7 : Coroutine<RestockDisplay>
    {
        public _Run_d__7(int state) : base(state) { }

        public override bool MoveNext()
        {
            __1__state = 1;
            return __4__this.PerformRestock() || Done();
        }
    }
}

namespace SupermarketSimulator.Clerk
{
    using SlotList = Il2CppSystem.Collections.Generic.List<DisplaySlot>;

    /// <summary>The clerks' searches over the display slots in the scene.</summary>
    public class SearchHandler : MonoBehaviour
    {
        /// <summary>The slots that hold or are labelled with the product and are below the limit.</summary>
        public SlotList GetDisplaySlotsRequiredRefill(int productId) =>
            Select(SceneSlots(), s => s.SlotProduct?.ID == productId && s.HasRoom);

        /// <summary>Every slot with a product or label that is below the limit.</summary>
        public SlotList GetDisplaySlotsRequiredRefillWithoutCondition() => Select(SceneSlots(), s => s.HasRoom);

        /// <summary>The slots stocked with the product that are below the limit.</summary>
        public SlotList SearchDisplays(int productId) =>
            Select(SceneSlots(), s => s.HasProduct && s.ProductID == productId && s.HasRoom);

        /// <summary>Of the candidates, those with room for the box's product; null when none fits.</summary>
        public SlotList SearchBestFitDisplaySlotsForRestock(Box box, SlotList displaySlots) => BestFit(box.Data.ProductID, displaySlots);

        public SlotList SearchBestFitDisplaySlotsForRestock(RackSlot rackSlot, SlotList displaySlots) => BestFit(rackSlot.Data.ProductID, displaySlots);

        private static SlotList BestFit(int productId, SlotList candidates)
        {
            var result = Select(candidates, s => s.SlotProduct?.ID == productId && s.HasRoom);
            return result.Count == 0 ? null : result;
        }

        private static IEnumerable<DisplaySlot> SceneSlots() => UnityEngine.Object.FindObjectsOfType<DisplaySlot>();

        private static SlotList Select(IEnumerable<DisplaySlot> slots, Func<DisplaySlot, bool> fits)
        {
            var result = new SlotList();
            foreach (var slot in slots.Where(s => s != null && fits(s))) result.Add(slot);
            return result;
        }
    }
}
