/*
 * Moves matching items from the local player's inventory into nearby chests that are set up for
 * autostore, then locks each chest it served until the player walks away and a delay passes.
 * Update throttles calls by CheckInterval and runs Scan. Scan gathers chests within the wider
 * rearm bounds, sorts them fullest first and filters them by range, setup, enrollment, lock and
 * ownership. For a chest owned by another peer it asks for ownership instead of storing.
 * CompleteDeposit runs the same deposit on a single chest after its own checks. The static lists
 * and dictionaries are scratch state shared by these calls and are reset when the world id
 * changes. Diagnostics are queued, then flushed at the end of each Update or CompleteDeposit.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimAutostore
{
    internal static class AutostoreLoop
    {
        /// <summary>
        /// The Time.time value at or after which the next scan may run.
        /// </summary>
        private static float _nextScan;

        /// <summary>
        /// Pending holds the diagnostics queued during the current pass. LastPass holds the set
        /// printed most recently, used to suppress repeats.
        /// </summary>
        private static readonly List<string> Pending = new List<string>(8);
        private static readonly List<string> LastPass = new List<string>(8);

        /// <summary>
        /// These buffers are reused on every pass instead of being allocated anew. Moved maps an
        /// item name token to the amount stored during the current pass.
        /// </summary>
        private static readonly List<Container> Nearby = new List<Container>();
        private static readonly List<string> Filters = new List<string>(4);
        /// <summary>
        /// Sized to the largest possible reference slot count, and filled by
        /// ReferenceSlots.ReadMemory for each chest.
        /// </summary>
        private static readonly string[] Memory = new string[ReferenceSlots.MaxCount];
        private static readonly List<ItemDrop.ItemData> Candidates = new List<ItemDrop.ItemData>();
        private static readonly Dictionary<string, int> Moved = new Dictionary<string, int>();

        /// <summary>
        /// WhySkip tests the skip reasons in the order they are declared here.
        /// </summary>
        private enum ItemSkip
        {
            None,

            Invalid,

            Unique,

            Equipped,

            Hotbar,
        }

        /// <summary>
        /// A value for LeftAt meaning the player has not yet left the rearm bounds. Time.time is
        /// never negative, so -1 can't be mistaken for a real time.
        /// </summary>
        private const float NotLeftYet = -1f;

        /// <summary>
        /// Position is where the chest stood when it was served. Rearm distance is measured from
        /// that point, not from the live object.
        /// </summary>
        private struct ServedState
        {
            internal Vector3 Position;

            internal float LeftAt;
        }

        /// <summary>
        /// A chest whose key is present here is locked: Scan counts it as served and does not store
        /// into it.
        /// </summary>
        private static readonly Dictionary<ChestKey, ServedState> Served =
            new Dictionary<ChestKey, ServedState>();

        /// <summary>
        /// These lists collect changes during the loop over Served and apply them afterwards,
        /// because a Dictionary throws if it is modified while being enumerated.
        /// </summary>
        private static readonly List<ChestKey> Rearmed = new List<ChestKey>();
        private static readonly List<ChestKey> JustLeft = new List<ChestKey>();

        /// <summary>
        /// Starts at 0, so the first Update that sees a different world id resets the session
        /// state.
        /// </summary>
        private static long _worldId;

        /// <summary>
        /// Records the closest chest that is within horizontal reach but outside the vertical
        /// range, for use in the "no chest" diagnostic.
        /// </summary>
        private static bool _hasMiss;
        private static float _missFlat;
        private static float _missRise;

        /// <summary>
        /// Sorts by item count, highest first. A chest with no inventory counts as -1 and ends up
        /// last.
        /// </summary>
        private static readonly System.Comparison<Container> ByFullnessDescending =
            delegate(Container a, Container b) { return ItemCount(b).CompareTo(ItemCount(a)); };

        /// <summary>
        /// Overwriting an existing entry restarts the lock and clears any LeftAt time already
        /// recorded.
        /// </summary>
        internal static void MarkServed(Container container)
        {
            if (!container)
            {
                return;
            }
            ChestKey key;
            if (!ContainerFinder.TryGetKey(container, out key))
            {
                return;
            }
            Served[key] = new ServedState
            {
                Position = container.transform.position,
                LeftAt = NotLeftYet,
            };
        }

        internal static void Update()
        {
            try
            {
                long worldId = KnownContainers.CurrentWorldId();
                if (worldId != _worldId)
                {
                    ResetSessionState(worldId);
                }
                if (!Plugin.Enabled.Value)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (!player)
                {
                    return;
                }
                if (Time.time < _nextScan)
                {
                    return;
                }
                // The interval is clamped to at least 0.1 s, so a zero or negative setting does
                // not cause a scan on every frame.
                _nextScan = Time.time + Mathf.Max(0.1f, Plugin.CheckInterval.Value);
                Scan(player);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("AutostoreLoop threw: " + e);
            }
            finally
            {
                // Flushing runs even when the pass returned early or threw, so Pending is emptied
                // every frame.
                FlushDiagnostics();
            }
        }

        private static void Scan(Player player)
        {
            // No storing happens while any inventory window is visible.
            if (InventoryGui.IsVisible())
            {
                return;
            }

            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null)
            {
                return;
            }

            Vector3 position = player.transform.position;
            float radius = Plugin.SearchRadius.Value;
            float vertical = Plugin.VerticalRange.Value;
            // The rearm bounds are always at least 0.5 m wider than the search bounds. For
            // example, a radius of 5 with RearmDistance 3 gives 5.5, so a player who is still in
            // deposit range can't count as having walked away.
            float rearm = Mathf.Max(radius + 0.5f, Plugin.RearmDistance.Value);
            float rearmVertical = Mathf.Max(vertical + 0.5f, Plugin.RearmDistance.Value);

            // Chests are gathered within the wider rearm bounds, then each is checked again
            // against the search bounds. Those that miss only feed the nearest-miss hint.
            ContainerFinder.FindInRange(position, rearm, rearmVertical, Nearby);

            // Sorting fullest first means the fuller chest gets the player's items first, and
            // later chests only receive what is left.
            Nearby.Sort(ByFullnessDescending);
            Moved.Clear();

            int nearby = 0;
            int designated = 0;
            int known = 0;
            int served = 0;
            int ownedElsewhere = 0;

            ForgetNearestMiss();

            foreach (Container container in Nearby)
            {
                ChestKey key;
                if (!ContainerFinder.TryGetKey(container, out key))
                {
                    continue;
                }
                if (!Proximity.Within(position, container.transform.position, radius, vertical))
                {
                    NoteNearestMiss(position, container.transform.position, radius);
                    continue;
                }
                nearby++;

                if (!AutostoreState.IsEnabled(container))
                {
                    continue;
                }
                designated++;

                ZNetView view = container.m_nview;
                bool owned = view && view.IsOwner();

                // Only the owner loads the chest and records its reference slots. clearBeyond is
                // false here.
                if (owned && DepositRoutine.SafeLoad(container))
                {
                    ReferenceSlots.Remember(container, clearBeyond: false);
                }

                if (!KnownContainers.IsKnown(container))
                {
                    continue;
                }
                known++;

                if (Served.ContainsKey(key))
                {
                    served++;
                    continue;
                }

                // A chest owned by another peer gets no deposit in this pass. Ownership is
                // requested only when the chest would actually take something and the handshake
                // allows a new request.
                if (!owned)
                {
                    ownedElsewhere++;
                    if (HasSomethingFor(container, playerInventory)
                        && OwnershipHandshake.CanRequest(key))
                    {
                        OwnershipHandshake.Request(container);
                    }
                    continue;
                }

                // Moved keeps adding up across all chests in the pass, so the total before and
                // after this deposit shows whether this particular chest received anything. Only
                // then is it locked.
                int movedBefore = TotalMoved();
                DepositInto(container, playerInventory);
                if (TotalMoved() > movedBefore)
                {
                    MarkServed(container);
                }
            }

            UpdateRearming(position, rearm, rearmVertical);

            // Only the first matching reason is reported. The chain goes from the broadest failure
            // to the narrowest.
            if (Moved.Count > 0)
            {
                Report(player);
            }
            else if (nearby == 0)
            {
                Diagnose("no chest within " + radius + " m around you and " + vertical
                    + " m up or down" + NearestMissText()
                    + " (" + ContainerFinder.TrackedCount + " chest(s) loaded)");
            }
            else if (designated == 0)
            {
                Diagnose(nearby + " chest(s) in range, none set up - press "
                    + Plugin.DesignateKey.Value + " with the chest open");
            }
            else if (known == 0)
            {
                Diagnose(designated + " autostore chest(s) in range, but you have never opened them "
                    + "on this machine - open one once (enrollment rule, SPEC.md §1)");
            }
            else if (ownedElsewhere > 0 && ownedElsewhere == known - served)
            {
                Diagnose(ownedElsewhere + " chest(s) owned by another player - ownership requested, "
                    + "deposit will follow once granted");
            }
            else if (served > 0 && served == known)
            {
                Diagnose(served + " chest(s) already served - walk " + rearm
                    + " m away to start the " + Plugin.RearmDelay.Value
                    + " s countdown (it then runs even if you come back)");
            }
        }

        /// <summary>
        /// Returns -1 for a missing container, inventory or item list, so such chests sort after
        /// any real chest.
        /// </summary>
        private static int ItemCount(Container container)
        {
            if (!container)
            {
                return -1;
            }
            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return -1;
            }
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            return items != null ? items.Count : -1;
        }

        private static int TotalMoved()
        {
            int total = 0;
            foreach (int amount in Moved.Values)
            {
                total += amount;
            }
            return total;
        }

        private static void ForgetNearestMiss()
        {
            _hasMiss = false;
        }

        /// <summary>
        /// Chests horizontally beyond the radius are ignored, so a recorded miss always means the
        /// vertical range was the problem. Only the smallest horizontal distance is kept.
        /// </summary>
        private static void NoteNearestMiss(Vector3 position, Vector3 chest, float radius)
        {
            float flat = Proximity.Flat(position, chest);
            if (flat > radius)
            {
                return;
            }
            if (_hasMiss && flat >= _missFlat)
            {
                return;
            }
            _hasMiss = true;
            _missFlat = flat;
            _missRise = Proximity.Rise(position, chest);
        }

        private static string NearestMissText()
        {
            if (!_hasMiss)
            {
                return string.Empty;
            }
            // For example, a horizontal distance of 3.24 and a rise of -4 give " - one sits 3.2 m
            // away but 4 m down, raise VerticalRange to reach it".
            return " - one sits " + _missFlat.ToString("0.#") + " m away but "
                + Mathf.Abs(_missRise).ToString("0.#") + " m "
                + (_missRise >= 0 ? "up" : "down")
                + ", raise VerticalRange to reach it";
        }

        /// <summary>
        /// Works in two phases. The first scan that finds the player outside the rearm bounds
        /// around the stored position records LeftAt. Once the delay has passed since then, the
        /// lock is removed wherever the player is. For example, with a delay of 10 and LeftAt 100,
        /// the chest unlocks on the first scan at time 110 or later.
        /// </summary>
        private static void UpdateRearming(Vector3 position, float rearm, float rearmVertical)
        {
            if (Served.Count == 0)
            {
                return;
            }

            // A negative RearmDelay is treated as zero, so the lock is removed on the scan after
            // the player leaves.
            float delay = Mathf.Max(0f, Plugin.RearmDelay.Value);
            float now = Time.time;

            Rearmed.Clear();
            JustLeft.Clear();
            foreach (KeyValuePair<ChestKey, ServedState> pair in Served)
            {
                ServedState state = pair.Value;
                if (state.LeftAt == NotLeftYet)
                {
                    if (!Proximity.Within(position, state.Position, rearm, rearmVertical))
                    {
                        JustLeft.Add(pair.Key);
                    }
                }
                else if (now - state.LeftAt >= delay)
                {
                    Rearmed.Add(pair.Key);
                }
            }

            foreach (ChestKey key in JustLeft)
            {
                ServedState state = Served[key];
                state.LeftAt = now;
                Served[key] = state;
            }
            foreach (ChestKey key in Rearmed)
            {
                Served.Remove(key);
            }
        }

        /// <summary>
        /// Clears the locks, per-pass totals, queued diagnostics and ownership and enrollment
        /// bookkeeping, so nothing from the previous world carries over.
        /// </summary>
        private static void ResetSessionState(long world)
        {
            _worldId = world;
            Served.Clear();
            Moved.Clear();
            Pending.Clear();
            LastPass.Clear();
            OwnershipHandshake.Reset();
            OwnershipHandshake.ClearRegisters();
            KnownContainers.ClearPending();
        }

        /// <summary>
        /// Repeats every check Scan would make, because conditions may have changed since the chest
        /// was picked. The distance test uses the wider rearm bounds, so a player slightly beyond
        /// the search radius still gets the deposit. Moved is cleared first, so the report lists
        /// only this chest.
        /// </summary>
        internal static void CompleteDeposit(Container container)
        {
            try
            {
                if (!container || !Plugin.Enabled.Value)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (!player)
                {
                    return;
                }
                Inventory playerInventory = player.GetInventory();
                if (playerInventory == null)
                {
                    return;
                }
                if (InventoryGui.IsVisible())
                {
                    Diagnose("completion aborted: an inventory is open");
                    return;
                }
                if (!AutostoreState.IsEnabled(container))
                {
                    Diagnose("completion aborted: chest no longer set up");
                    return;
                }
                if (!KnownContainers.IsKnown(container))
                {
                    Diagnose("completion aborted: chest not enrolled");
                    return;
                }
                ChestKey key;
                if (!ContainerFinder.TryGetKey(container, out key))
                {
                    return;
                }
                if (Served.ContainsKey(key))
                {
                    Diagnose("completion aborted: chest locked, walk away to rearm it");
                    return;
                }
                float radius = Mathf.Max(Plugin.SearchRadius.Value + 0.5f,
                    Plugin.RearmDistance.Value);
                float vertical = Mathf.Max(Plugin.VerticalRange.Value + 0.5f,
                    Plugin.RearmDistance.Value);
                if (!Proximity.Within(player.transform.position, container.transform.position,
                    radius, vertical))
                {
                    Diagnose("completion aborted: you walked away while waiting");
                    return;
                }
                Moved.Clear();
                DepositInto(container, playerInventory);
                if (TotalMoved() > 0)
                {
                    MarkServed(container);
                    Report(player);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("CompleteDeposit threw: " + e);
            }
            finally
            {
                FlushDiagnostics();
            }
        }

        /// <summary>
        /// A dry run of the deposit rules that returns true at the first item the chest would
        /// accept. Nothing is moved.
        /// </summary>
        private static bool HasSomethingFor(Container container, Inventory bag)
        {
            Inventory chest = container.GetInventory();
            if (chest == null)
            {
                return false;
            }
            ReferenceSlots.ReadFilters(container, Filters);
            if (Filters.Count == 0)
            {
                return false;
            }

            int referenceCount = ReferenceSlots.CountFor(container);
            ReferenceSlots.ReadMemory(container, Memory);

            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (WhySkip(item) != ItemSkip.None)
                {
                    continue;
                }
                if (!Filters.Contains(item.m_shared.m_name))
                {
                    continue;
                }
                if (BudgetFor(chest, bag, item.m_shared.m_name, out _) <= 0)
                {
                    continue;
                }
                if (!DepositRoutine.HasRoomFor(chest, item, referenceCount, Memory))
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless the chest loads through SafeLoad. Each filter gets its own budget,
        /// and a filter with no budget is skipped with an optional reason.
        /// </summary>
        private static void DepositInto(Container container, Inventory bag)
        {
            Inventory chest = container.GetInventory();
            if (chest == null)
            {
                return;
            }
            if (!DepositRoutine.SafeLoad(container))
            {
                return;
            }

            ReferenceSlots.ReadFilters(container, Filters);
            if (Filters.Count == 0)
            {
                Diagnose("chest is set up but has no filter - put an item in "
                    + ReferenceSlots.Describe(ReferenceSlots.CountFor(container)));
                return;
            }

            foreach (string filter in Filters)
            {
                bool reserveBound;
                int budget = BudgetFor(chest, bag, filter, out reserveBound);
                if (budget <= 0)
                {
                    if (Plugin.DebugLogging.Value)
                    {
                        Diagnose(reserveBound
                            ? "keeping your " + Localize(filter) + ": reserve of "
                                + InventoryReserve.For(filter) + " not exceeded (KeepInInventory)"
                            : "stack limit reached for " + Localize(filter)
                                + " (" + Plugin.StackLimit.Value + ")");
                    }
                    continue;
                }
                DepositMatching(container, bag, filter, budget);
            }
        }

        /// <summary>
        /// A StackLimit of zero or less means unlimited. The result can be negative: with a limit
        /// of 100 and 120 already in the chest it returns -20, and the filter is skipped.
        /// </summary>
        private static int RemainingAllowance(Inventory chest, string filter)
        {
            int limit = Plugin.StackLimit.Value;
            if (limit <= 0)
            {
                return int.MaxValue;
            }
            return limit - chest.CountItems(filter);
        }

        /// <summary>
        /// The budget is the smaller of the chest's remaining allowance and the player's spare
        /// amount above the reserve. For example, allowance 50 and spare 30 give a budget of 30
        /// with reserveBound true. On a tie, reserveBound is false and the message blames the stack
        /// limit.
        /// </summary>
        private static int BudgetFor(Inventory chest, Inventory bag, string filter,
            out bool reserveBound)
        {
            int allowance = RemainingAllowance(chest, filter);
            int spare = InventoryReserve.Spare(bag, filter);
            reserveBound = spare < allowance;
            return System.Math.Min(allowance, spare);
        }

        /// <summary>
        /// The order of the tests decides the reported reason. An equipped item on the hotbar, for
        /// example, is reported as Equipped.
        /// </summary>
        private static ItemSkip WhySkip(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return ItemSkip.Invalid;
            }
            if (item.m_shared.m_maxStackSize <= 1)
            {
                return ItemSkip.Unique;
            }
            if (item.m_equipped)
            {
                return ItemSkip.Equipped;
            }
            if (Plugin.IgnoreHotbar.Value && item.m_gridPos.y == 0)
            {
                return ItemSkip.Hotbar;
            }
            return ItemSkip.None;
        }

        /// <summary>
        /// The bag's items are copied into Candidates first, so changes TryDeposit makes to the bag
        /// don't break this loop. The loop stops once the budget is used up.
        /// </summary>
        private static void DepositMatching(Container container, Inventory bag,
            string filter, int budget)
        {
            Candidates.Clear();
            Candidates.AddRange(bag.GetAllItems());

            int sawMatching = 0;
            int skippedHotbar = 0;
            int skippedEquipped = 0;
            int skippedUnique = 0;

            foreach (ItemDrop.ItemData item in Candidates)
            {
                if (budget <= 0)
                {
                    return;
                }
                if (item == null || item.m_shared == null || item.m_shared.m_name != filter)
                {
                    continue;
                }
                sawMatching++;

                switch (WhySkip(item))
                {
                    case ItemSkip.Invalid:
                        continue;
                    case ItemSkip.Unique:
                        skippedUnique++;
                        continue;
                    case ItemSkip.Equipped:
                        skippedEquipped++;
                        continue;
                    case ItemSkip.Hotbar:
                        skippedHotbar++;
                        continue;
                }

                // For example, a stack of 20 with a budget of 12 asks to move 12.
                int requested = System.Math.Min(item.m_stack, budget);
                if (requested <= 0)
                {
                    continue;
                }
                int moved = DepositRoutine.TryDeposit(container, bag, item, requested);
                if (moved > 0)
                {
                    budget -= moved;
                    Accumulate(filter, moved);
                }
            }

            // Moved covers the whole pass, so once anything has been stored anywhere, these
            // per-filter explanations are skipped.
            if (Moved.Count > 0 || !Plugin.DebugLogging.Value)
            {
                return;
            }
            string name = Localize(filter);
            if (sawMatching == 0)
            {
                Diagnose("nothing to store: you are not carrying any " + name);
            }
            else if (skippedHotbar > 0 && skippedHotbar + skippedEquipped == sawMatching)
            {
                Diagnose(skippedHotbar + " stack(s) of " + name + " skipped, they are on the hotbar "
                    + "(first row) - move them one row down, or set IgnoreHotbar to false");
            }
            else if (skippedUnique == sawMatching)
            {
                Diagnose(name + " does not stack - the mod only stores stackable items");
            }
            else if (skippedEquipped == sawMatching)
            {
                Diagnose(name + " is equipped, never taken");
            }
        }

        /// <summary>
        /// When the key is absent, TryGetValue leaves current at 0, so the first amount is stored
        /// as it is.
        /// </summary>
        private static void Accumulate(string filter, int amount)
        {
            int current;
            Moved.TryGetValue(filter, out current);
            Moved[filter] = current + amount;
        }

        /// <summary>
        /// Clearing Pending and LastPass means the next diagnostic after a successful store prints
        /// even if it repeats an earlier one. Each item appears on its own line as "name xN".
        /// </summary>
        private static void Report(Player player)
        {
            Pending.Clear();
            LastPass.Clear();

            if (!Plugin.ShowMessages.Value)
            {
                return;
            }
            StringBuilder text = new StringBuilder("Stored:");
            foreach (KeyValuePair<string, int> pair in Moved)
            {
                text.Append('\n').Append(Localize(pair.Key)).Append(" x").Append(pair.Value);
            }
            string message = text.ToString();
            player.Message(MessageHud.MessageType.TopLeft, message);
            Plugin.Log.LogInfo(message);
        }

        private static void Diagnose(string reason)
        {
            if (!Plugin.DebugLogging.Value)
            {
                return;
            }
            Pending.Add(reason);
        }

        /// <summary>
        /// A batch is printed only if it differs from the last printed batch. An empty pass leaves
        /// LastPass as it is, so a reason that returns after a quiet spell stays suppressed.
        /// </summary>
        private static void FlushDiagnostics()
        {
            if (Pending.Count > 0 && !SameAsLastPass())
            {
                foreach (string reason in Pending)
                {
                    Plugin.Log.LogInfo("[loop] " + reason);
                }
                LastPass.Clear();
                LastPass.AddRange(Pending);
            }
            Pending.Clear();
        }

        /// <summary>
        /// The comparison is ordinal and order-sensitive: the same reasons in a different order
        /// count as a change.
        /// </summary>
        private static bool SameAsLastPass()
        {
            if (Pending.Count != LastPass.Count)
            {
                return false;
            }
            for (int i = 0; i < Pending.Count; i++)
            {
                if (!string.Equals(Pending[i], LastPass[i], System.StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Falls back to the raw token when no localization instance exists.
        /// </summary>
        private static string Localize(string token)
        {
            Localization localization = Localization.instance;
            return localization == null ? token : localization.Localize(token);
        }
    }
}
