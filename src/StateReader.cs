/*
 * Turns the live combat and run objects into CombatSnapshot records and logs a short summary of
 * them. CaptureCurrentState is the usual entry point: it resolves the combat state and the local
 * player, BuildSnapshot fills in the local player, the enemies and the shared ids, and
 * BuildPlayerSnapshot adds each other player in multiplayer. CapturePreCombatState builds a
 * different base, in which the deck stands in for the draw pile, and CaptureCurrentCombatState
 * overlays live piles, energy and RNG onto that base. All paths share the same helpers for cards,
 * powers, enemies, relic saved properties and RNG sets, and several of those helpers read private
 * fields by reflection. Most optional reads sit in empty catch blocks, so a failed read leaves
 * that field at its default and the rest of the snapshot is still built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Orbs;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.MonsterMoves.Intents;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace TraceCollector;

/// <summary>
/// Reads combat state into snapshots.
/// </summary>
public static class StateReader
{
    /// <summary>
    /// Calls CaptureCurrentState with no override, so it can only log while CombatManager reports a
    /// combat in progress; when the snapshot is null, nothing is logged.
    /// </summary>
    public static void ReadAndLogCombatState()
    {
        var snapshot = CaptureCurrentState();
        if (snapshot != null) LogSummary(snapshot);
    }

    /// <summary>
    /// Build a base CombatSnapshot with player HP/powers/relics, zero round/energy,
    /// and the deck as draw pile. Used at combat start.
    /// </summary>
    public static CombatSnapshot CapturePreCombatState(CombatState combatState, MegaCrit.Sts2.Core.Entities.Players.Player player)
    {
        // Reads only creature, player and run data and never a PlayerCombatState, so it can run
        // before combat piles exist; both MaxEnergy and BaseMaxEnergy take player.MaxEnergy here.
        var creature = player.Creature;
        var snapshot = new CombatSnapshot
        {
            RoundNumber = 0,
            CurrentSide = "PreCombat",
            IsPlayPhase = false,
            Player = new PlayerSnapshot
            {
                Hp = creature.CurrentHp,
                MaxHp = creature.MaxHp,
                Block = creature.Block,
                Energy = 0,
                MaxEnergy = player.MaxEnergy,
                BaseMaxEnergy = player.MaxEnergy,
                BaseOrbSlotCount = player.BaseOrbSlotCount,
            },
        };

        // Character class name
        try { snapshot.Player.Character = player.Character?.GetType().Name ?? ""; } catch { }

        // Player powers
        foreach (var power in creature.Powers)
            snapshot.Player.Powers.Add(SnapshotPower(power));

        // Deck pool as placeholder draw pile
        foreach (var card in player.Deck.Cards)
            snapshot.Player.DrawPile.Add(SnapshotCard(card));

        // Relics
        foreach (var relic in player.Relics)
        {
            // The relic id entry and class name are read outside any try, so a throw there ends
            // the whole capture; counter and stack count are optional and keep their defaults if
            // their getters throw.
            var r = new RelicSnapshot { Id = relic.Id.Entry, ClassName = relic.GetType().Name };
            try { r.Counter = relic.DisplayAmount; } catch { }
            try { r.StackCount = relic.StackCount; } catch { }
            // SavedProperties stays null for a relic with no non-null saved-property values,
            // rather than holding an empty dictionary.
            r.SavedProperties = CaptureSavedProperties(relic);
            snapshot.Player.Relics.Add(r);
        }

        // Potions (empty slots are skipped)
        snapshot.Player.MaxPotionSlots = player.PotionSlots.Count;
        // Slot keeps the slot index, so with three slots and a potion only in slot 2 the list
        // holds one entry with Slot 2 while MaxPotionSlots is 3.
        for (int i = 0; i < player.PotionSlots.Count; i++)
        {
            var potion = player.PotionSlots[i];
            if (potion != null)
                snapshot.Player.Potions.Add(new PotionSnapshot
                {
                    Id = potion.Id.Entry,
                    Slot = i,
                    ClassName = potion.GetType().Name,
                });
        }

        // Entity IDs
        snapshot.Player.NetId = player.NetId;
        // CombatId is nullable here; a missing creature or id is stored as 0.
        try { snapshot.Player.CombatId = player.Creature?.CombatId ?? 0; } catch { }

        // Gold
        snapshot.Player.Gold = player.Gold;

        // CombatState._nextCreatureId (now we have a combatState reference)
        try
        {
            // The next-creature counter is read by reflection as a private instance field. If the
            // field is not found, NextCreatureId keeps its default; if the boxed value is not a
            // uint, the unboxing cast throws and the catch swallows it.
            var nextIdField = combatState.GetType().GetField("_nextCreatureId", BindingFlags.Instance | BindingFlags.NonPublic);
            if (nextIdField != null) snapshot.NextCreatureId = (uint)nextIdField.GetValue(combatState);
        }
        catch { }

        // RunState — act index + seed
        try { snapshot.ActIndex = player.RunState.CurrentActIndex; } catch { }
        // The act index and seed reads sit in separate try blocks, so a failure in one does not
        // drop the other.
        try { snapshot.RunSeed = player.RunState.Rng.StringSeed; } catch { }

        // Ascension level
        try { snapshot.Ascension = player.RunState.AscensionLevel; } catch { }

        // Map position — current room the player is at
        try
        {
            var coord = player.RunState.CurrentMapCoord;
            // Column and row are set only when the run has a current map coordinate; otherwise
            // both keep their defaults.
            if (coord.HasValue)
            {
                snapshot.MapCol = coord.Value.col;
                snapshot.MapRow = coord.Value.row;
            }
        }
        catch { }

        // Unlock state
        try
        {
            // Only the unlocked epochs are kept from the serializable unlock state.
            var unlockSerial = player.RunState.UnlockState.ToSerializable();
            snapshot.Player.UnlockedEpochs = unlockSerial.UnlockedEpochs;
        }
        catch { }

        // PlayerRng — combat RNG channels
        CaptureRngSet(player.PlayerRng, snapshot.Player.PlayerRng);
        // RunRng — run-level RNG set
        try { CaptureRngSet(player.RunState.Rng, snapshot.RunRng); } catch { }

        // Other players
        try
        {
            var allPlayers = combatState.Players;
            // Other players are gathered only when there is more than one player; with a single
            // player, OtherPlayers is not assigned here at all. A throw anywhere in this block is
            // swallowed, which can leave the list holding only the players processed before the
            // failure.
            if (allPlayers.Count > 1)
            {
                snapshot.OtherPlayers = new List<PlayerSnapshot>();
                foreach (var p in allPlayers)
                {
                    // The local player is recognized by NetId and skipped, because it is already
                    // in snapshot.Player.
                    if (p.NetId == player.NetId) continue;
                    var pc = p.Creature;
                    var otherSnap = new PlayerSnapshot
                    {
                        Hp = pc.CurrentHp,
                        MaxHp = pc.MaxHp,
                        Block = pc.Block,
                        NetId = p.NetId,
                        MaxEnergy = p.MaxEnergy,
                        BaseMaxEnergy = p.MaxEnergy,
                        Gold = p.Gold,
                    };
                    try { otherSnap.Character = p.Character?.GetType().Name ?? ""; } catch { }
                    // Here CombatId.Value is used, so a null id throws and is swallowed, leaving
                    // CombatId at its default.
                    try { otherSnap.CombatId = pc.CombatId.Value; } catch { }
                    // As for the local player, the whole deck stands in for this player's draw
                    // pile.
                    foreach (var card in p.Deck.Cards)
                        otherSnap.DrawPile.Add(SnapshotCard(card));
                    foreach (var relic in p.Relics)
                    {
                        var r = new RelicSnapshot { Id = relic.Id.Entry, ClassName = relic.GetType().Name };
                        try { r.Counter = relic.DisplayAmount; } catch { }
                        try { r.StackCount = relic.StackCount; } catch { }
                        r.SavedProperties = CaptureSavedProperties(relic);
                        otherSnap.Relics.Add(r);
                    }
                    otherSnap.MaxPotionSlots = p.PotionSlots.Count;
                    for (int i = 0; i < p.PotionSlots.Count; i++)
                    {
                        var potion = p.PotionSlots[i];
                        if (potion != null)
                            otherSnap.Potions.Add(new PotionSnapshot
                            {
                                Id = potion.Id.Entry,
                                Slot = i,
                                ClassName = potion.GetType().Name,
                            });
                    }
                    foreach (var power in pc.Powers)
                        otherSnap.Powers.Add(SnapshotPower(power));
                    CaptureRngSet(p.PlayerRng, otherSnap.PlayerRng);
                    try { otherSnap.UnlockedEpochs = p.RunState.UnlockState.ToSerializable().UnlockedEpochs; } catch { }
                    snapshot.OtherPlayers.Add(otherSnap);
                }
            }
        }
        catch { }

        // Enemies (initial intents)
        foreach (var enemy in combatState.Enemies)
        {
            // Dead enemies are left out, so Enemies holds only living creatures, in the order
            // combatState.Enemies yields them.
            if (!enemy.IsAlive) continue;
            // The combat state is passed on so attack intents can compute their damage against its
            // allies.
            snapshot.Enemies.Add(SnapshotEnemy(enemy, combatState));
        }

        return snapshot;
    }

    /// <summary>
    /// Build a snapshot from the pre-combat base, then overlay live combat data
    /// (round, side, energy, piles, RNG) when the player has a combat state.
    /// </summary>
    public static CombatSnapshot CaptureCurrentCombatState(CombatState combatState, MegaCrit.Sts2.Core.Entities.Players.Player player)
    {
        // Starting from the pre-combat base fills the run-level data (seed, act, ascension, map
        // position, relics, potions, other players) once; below, only the combat-dependent parts
        // are replaced.
        var snapshot = CapturePreCombatState(combatState, player);
        if (snapshot == null) return null;

        var pCombat = player.PlayerCombatState;
        // Without a PlayerCombatState the base is returned unchanged, still marked round 0 and
        // PreCombat, with the deck as its draw pile.
        if (pCombat != null)
        {
            snapshot.RoundNumber = combatState.RoundNumber;
            snapshot.CurrentSide = combatState.CurrentSide.ToString();
            snapshot.IsPlayPhase = CombatPhaseCompat.IsPlayPhase(CombatManager.Instance, player);
            snapshot.Player.Energy = pCombat.Energy;
            snapshot.Player.Block = player.Creature.Block;
            snapshot.Player.Stars = pCombat.Stars;

            // The piles are cleared before they are refilled because the base put the whole deck
            // into DrawPile; without the clear, every deck card would appear again alongside the
            // live draw pile.
            snapshot.Player.Hand.Clear();
            snapshot.Player.DrawPile.Clear();
            snapshot.Player.DiscardPile.Clear();
            snapshot.Player.ExhaustPile.Clear();
            foreach (var card in pCombat.Hand.Cards)
                snapshot.Player.Hand.Add(SnapshotCard(card));
            foreach (var card in pCombat.DrawPile.Cards)
                snapshot.Player.DrawPile.Add(SnapshotCard(card));
            foreach (var card in pCombat.DiscardPile.Cards)
                snapshot.Player.DiscardPile.Add(SnapshotCard(card));
            foreach (var card in pCombat.ExhaustPile.Cards)
                snapshot.Player.ExhaustPile.Add(SnapshotCard(card));

            // New dictionaries replace the ones the base pass filled, because CaptureRngSet only
            // adds or overwrites keys; this way only the channels present in this second read
            // remain.
            snapshot.Player.PlayerRng = new Dictionary<string, RngSnapshot>();
            CaptureRngSet(player.PlayerRng, snapshot.Player.PlayerRng);
            snapshot.RunRng = new Dictionary<string, RngSnapshot>();
            try { CaptureRngSet(player.RunState.Rng, snapshot.RunRng); } catch { }
        }

        return snapshot;
    }

    /// <summary>
    /// Build a CombatSnapshot from the current live combat state.
    /// Works in any hook context — calls DebugOnlyGetState() if no state is provided.
    /// Returns null if not in active run/combat.
    /// </summary>
    public static CombatSnapshot CaptureCurrentState(CombatState? overrideState = null)
    {
        // Passing a state skips the in-progress check below, so callers can snapshot a combat that
        // CombatManager does not report as running; without one, the state comes from the
        // manager's debug getter.
        var combatState = overrideState ?? CombatManager.Instance.DebugOnlyGetState();
        if (combatState == null) return null;
        if (overrideState == null && !CombatManager.Instance.IsInProgress) return null;

        // LocalContext.GetMe picks the local player of that combat; if there is no local player,
        // there is no snapshot.
        var player = LocalContext.GetMe(combatState);
        if (player == null) return null;

        // BuildSnapshot fills everything except OtherPlayers, which is added next.
        var snapshot = BuildSnapshot(combatState, player);

        try
        {
            var allPlayers = combatState.Players;
            // Each other player goes through BuildPlayerSnapshot, which records live piles and
            // orbs rather than the deck; a throw partway through keeps the players already added.
            if (allPlayers.Count > 1)
            {
                snapshot.OtherPlayers = new List<PlayerSnapshot>();
                foreach (var p in allPlayers)
                {
                    if (p.NetId == player.NetId) continue;
                    snapshot.OtherPlayers.Add(BuildPlayerSnapshot(p));
                }
            }
        }
        catch { }

        return snapshot;
    }

    private static CombatSnapshot BuildSnapshot(CombatState combatState, MegaCrit.Sts2.Core.Entities.Players.Player player)
    {
        var creature = player.Creature;
        // pCombat may be null; energy and max energy then read as 0, and piles, orbs and stars are
        // skipped.
        var pCombat = player.PlayerCombatState;

        var snapshot = new CombatSnapshot
        {
            RoundNumber = combatState.RoundNumber,
            CurrentSide = combatState.CurrentSide.ToString(),
            IsPlayPhase = CombatPhaseCompat.IsPlayPhase(CombatManager.Instance, player),
            Player = new PlayerSnapshot
            {
                Hp = creature.CurrentHp,
                MaxHp = creature.MaxHp,
                Block = creature.Block,
                Energy = pCombat?.Energy ?? 0,
                MaxEnergy = pCombat?.MaxEnergy ?? 0,
                BaseMaxEnergy = player.MaxEnergy,
            },
        };

        // Character class name
        try { snapshot.Player.Character = player.Character?.GetType().Name ?? ""; } catch { }

        // Each pile gets a new list from SnapshotCards, replacing the list the PlayerSnapshot
        // started with.
        if (pCombat != null)
        {
            snapshot.Player.Hand = SnapshotCards(pCombat.Hand);
            snapshot.Player.DrawPile = SnapshotCards(pCombat.DrawPile);
            snapshot.Player.DiscardPile = SnapshotCards(pCombat.DiscardPile);
            snapshot.Player.ExhaustPile = SnapshotCards(pCombat.ExhaustPile);

            // Orbs
            try
            {
                var orbQueue = pCombat.OrbQueue;
                // Orb data is captured only when an orb queue exists, and BaseOrbSlotCount is set
                // only on this branch, so a player without a queue keeps its default there.
                if (orbQueue != null)
                {
                    snapshot.Player.OrbCapacity = orbQueue.Capacity;
                    snapshot.Player.BaseOrbSlotCount = player.BaseOrbSlotCount;
                    foreach (var orb in orbQueue.Orbs)
                    {
                        // Each orb keeps its class name and its current passive and evoke values,
                        // in the queue's enumeration order.
                        snapshot.Player.Orbs.Add(new OrbSnapshot
                        {
                            ClassName = orb.GetType().Name,
                            PassiveVal = orb.PassiveVal,
                            EvokeVal = orb.EvokeVal,
                        });
                    }
                }
            }
            catch { }

            // Stars
            try { snapshot.Player.Stars = pCombat.Stars; } catch { }
        }

        // Player powers
        foreach (var power in creature.Powers)
        {
            snapshot.Player.Powers.Add(SnapshotPower(power));
        }

        // Relics
        foreach (var relic in player.Relics)
        {
            var r = new RelicSnapshot { Id = relic.Id.Entry, ClassName = relic.GetType().Name };
            try { r.Counter = relic.DisplayAmount; } catch { }
            try { r.StackCount = relic.StackCount; } catch { }
            r.SavedProperties = CaptureSavedProperties(relic);
            snapshot.Player.Relics.Add(r);
        }

        // Potions (empty slots are skipped)
        snapshot.Player.MaxPotionSlots = player.PotionSlots.Count;
        for (int i = 0; i < player.PotionSlots.Count; i++)
        {
            var potion = player.PotionSlots[i];
            if (potion != null)
                snapshot.Player.Potions.Add(new PotionSnapshot
                {
                    Id = potion.Id.Entry,
                    Slot = i,
                    ClassName = potion.GetType().Name,
                });
        }

        // Player entity IDs for round-trip
        snapshot.Player.NetId = player.NetId;
        try { snapshot.Player.CombatId = player.Creature?.CombatId ?? 0; } catch { }

        // Gold
        snapshot.Player.Gold = player.Gold;

        // CombatState._nextCreatureId
        try
        {
            // Same reflective read of the private next-creature counter as in
            // CapturePreCombatState, with the same fallback to the default.
            var nextIdField = combatState.GetType().GetField("_nextCreatureId", BindingFlags.Instance | BindingFlags.NonPublic);
            if (nextIdField != null) snapshot.NextCreatureId = (uint)nextIdField.GetValue(combatState);
        }
        catch { }

        // Unlock state — capture at snapshot time
        try
        {
            var unlockSerial = player.RunState.UnlockState.ToSerializable();
            snapshot.Player.UnlockedEpochs = unlockSerial.UnlockedEpochs;
        }
        catch { }

        // PlayerRng — combat RNG channels
        CaptureRngSet(player.PlayerRng, snapshot.Player.PlayerRng);
        // RunRng — run-level RNG set
        try { CaptureRngSet(player.RunState.Rng, snapshot.RunRng); } catch { }

        // Enemies
        foreach (var enemy in combatState.Enemies)
        {
            if (!enemy.IsAlive) continue;
            snapshot.Enemies.Add(SnapshotEnemy(enemy, combatState));
        }

        return snapshot;
    }
    /// <summary>
    /// Builds a non-local player's snapshot with the same per-player rules as the local one. It
    /// leaves out enemies, run RNG and the next creature id, which belong to the combat snapshot as
    /// a whole.
    /// </summary>
    private static PlayerSnapshot BuildPlayerSnapshot(MegaCrit.Sts2.Core.Entities.Players.Player player)
    {
        var creature = player.Creature;
        var pCombat = player.PlayerCombatState;
        var snap = new PlayerSnapshot
        {
            Hp = creature.CurrentHp,
            MaxHp = creature.MaxHp,
            Block = creature.Block,
            Energy = pCombat?.Energy ?? 0,
            MaxEnergy = pCombat?.MaxEnergy ?? 0,
            BaseMaxEnergy = player.MaxEnergy,
            NetId = player.NetId,
            Gold = player.Gold,
        };
        try { snap.Character = player.Character?.GetType().Name ?? ""; } catch { }
        // CombatId.Value throws when the id is null; the catch then leaves CombatId at its
        // default.
        try { snap.CombatId = creature.CombatId.Value; } catch { }
        if (pCombat != null)
        {
            snap.Hand = SnapshotCards(pCombat.Hand);
            snap.DrawPile = SnapshotCards(pCombat.DrawPile);
            snap.DiscardPile = SnapshotCards(pCombat.DiscardPile);
            snap.ExhaustPile = SnapshotCards(pCombat.ExhaustPile);
            try { snap.Stars = pCombat.Stars; } catch { }
            try
            {
                if (pCombat.OrbQueue != null)
                {
                    snap.OrbCapacity = pCombat.OrbQueue.Capacity;
                    snap.BaseOrbSlotCount = player.BaseOrbSlotCount;
                    foreach (var orb in pCombat.OrbQueue.Orbs)
                        snap.Orbs.Add(new OrbSnapshot { ClassName = orb.GetType().Name, PassiveVal = orb.PassiveVal, EvokeVal = orb.EvokeVal });
                }
            }
            catch { }
        }
        foreach (var power in creature.Powers) snap.Powers.Add(SnapshotPower(power));
        foreach (var relic in player.Relics)
        {
            var r = new RelicSnapshot { Id = relic.Id.Entry, ClassName = relic.GetType().Name };
            try { r.Counter = relic.DisplayAmount; } catch { }
            try { r.StackCount = relic.StackCount; } catch { }
            r.SavedProperties = CaptureSavedProperties(relic);
            snap.Relics.Add(r);
        }
        snap.MaxPotionSlots = player.PotionSlots.Count;
        for (int i = 0; i < player.PotionSlots.Count; i++)
        {
            var p = player.PotionSlots[i];
            // Empty potion slots are skipped, but Slot keeps the real index, as for the local
            // player.
            if (p != null) snap.Potions.Add(new PotionSnapshot { Id = p.Id.Entry, Slot = i, ClassName = p.GetType().Name });
        }
        CaptureRngSet(player.PlayerRng, snap.PlayerRng);
        try { snap.UnlockedEpochs = player.RunState.UnlockState.ToSerializable().UnlockedEpochs; } catch { }
        return snap;
    }

    /// <summary>
    /// Reflectively capture SavedProperty values from a model (Relic, Power, Potion, etc.).
    /// Returns null if no saved properties are found.
    /// </summary>
    private static Dictionary<string, object> CaptureSavedProperties(object model)
    {
        Dictionary<string, object> result = null;
        try
        {
            // Walks from the runtime type up through each base type, stopping before object.
            // DeclaredOnly makes each level list only its own properties, so an inherited property
            // is examined at the type that declares it instead of at every level.
            for (var type = model.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var prop in type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // With inherit set to false, only attributes written on the property at this
                    // level count.
                    var attrs = prop.GetCustomAttributes(typeof(MegaCrit.Sts2.Core.Saves.Runs.SavedPropertyAttribute), false);
                    if (attrs.Length == 0) continue;
                    try
                    {
                        var value = prop.GetValue(model);
                        if (value != null)
                        {
                            result ??= new Dictionary<string, object>();
                            // Results are keyed by property name, and base levels are visited
                            // last, so if a derived and a base type both declare a saved property
                            // with the same name, the base value is the one kept.
                            result[prop.Name] = value;
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return result;
    }

    private static CardSnapshot SnapshotCard(CardModel card)
    {
        // Cost is -1 for X-cost cards; otherwise it is the energy cost after all cost modifiers,
        // so a card reduced to 0 records 0, and CostsX is stored alongside it.
        var cardSnapshot = new CardSnapshot
        {
            Id = card.Id.Entry,
            Type = card.Type.ToString(),
            Cost = card.EnergyCost.CostsX ? -1 : card.EnergyCost.GetWithModifiers(MegaCrit.Sts2.Core.Entities.Cards.CostModifiers.All),
            CostsX = card.EnergyCost.CostsX,
            Upgraded = card.IsUpgraded,
            TargetType = card.TargetType.ToString(),
            ClassName = card.GetType().Name,
        };

        // Extended card state
        try { cardSnapshot.UpgradeLevel = card.CurrentUpgradeLevel; } catch { }
        // Each extended read is guarded on its own, so one failing getter leaves only that field
        // at its default.
        try { cardSnapshot.ExhaustOnNextPlay = card.ExhaustOnNextPlay; } catch { }
        try { cardSnapshot.BaseReplayCount = card.BaseReplayCount; } catch { }

        try
        {
            // Keywords are stored by their ToString names; if the enumeration throws partway, the
            // keywords added before the throw are kept.
            foreach (var kw in card.Keywords)
                cardSnapshot.Keywords.Add(kw.ToString());
        }
        catch { }

        // The base damage and block stay null when the card has no such dynamic variable.
        try { cardSnapshot.BaseDamage = (decimal?)card.DynamicVars.Damage?.BaseValue; } catch { }
        try { cardSnapshot.BaseBlock = (decimal?)card.DynamicVars.Block?.BaseValue; } catch { }

        try
        {
            // The enchantment and affliction snapshots are created only when the card has one;
            // otherwise those fields are left unset.
            if (card.Enchantment != null)
                cardSnapshot.Enchantment = new EnchantmentSnapshot
                {
                    ClassName = card.Enchantment.GetType().Name,
                    Amount = card.Enchantment.Amount,
                    Status = card.Enchantment.Status.ToString(),
                };
        }
        catch { }

        try
        {
            if (card.Affliction != null)
                cardSnapshot.Affliction = new AfflictionSnapshot
                {
                    ClassName = card.Affliction.GetType().Name,
                    Amount = card.Affliction.Amount,
                };
        }
        catch { }

        return cardSnapshot;
    }

    /// <summary>
    /// Copies the pile's cards into a new list in the pile's enumeration order, so the returned
    /// list never shares a reference with a snapshot's existing list.
    /// </summary>
    private static List<CardSnapshot> SnapshotCards(CardPile pile)
    {
        var result = new List<CardSnapshot>();
        foreach (var card in pile.Cards)
            result.Add(SnapshotCard(card));
        return result;
    }

    private static PowerSnapshot SnapshotPower(PowerModel power)
    {
        // Id, amount and class name are required reads; only StackType is guarded.
        var powerSnapshot = new PowerSnapshot
        {
            Id = power.Id.Entry,
            Amount = power.Amount,
            ClassName = power.GetType().Name,
        };

        // Stack type
        try { powerSnapshot.StackType = power.StackType.ToString(); } catch { }

        return powerSnapshot;
    }

    private static EnemySnapshot SnapshotEnemy(Creature enemy, CombatState combatState)
    {
        // Id holds the creature's Name rather than a model id. ClassName falls back to "Unknown"
        // when there is no monster model, and in that case no move, RNG, intents or instance
        // properties are captured.
        var monster = enemy.Monster;
        var snapshot = new EnemySnapshot
        {
            Id = enemy.Name,
            Hp = enemy.CurrentHp,
            MaxHp = enemy.MaxHp,
            Block = enemy.Block,
            ClassName = monster?.GetType().Name ?? "Unknown",
        };

        // CombatId is nullable; a null id is stored as 0.
        try { snapshot.CombatId = enemy.CombatId ?? 0; } catch { }
        try { snapshot.SlotName = enemy.SlotName; } catch { }

        if (monster != null)
        {
            // NextMoveId is null when the monster has no next move.
            snapshot.NextMoveId = monster.NextMove?.Id;

            // RNG state — captured for round-trip fidelity.
            try
            {
                // The private _rng field is looked up on MonsterModel itself, because reflection
                // with NonPublic through a derived runtime type does not return private fields
                // declared on a base class.
                var rngField = typeof(MonsterModel).GetField("_rng", BindingFlags.Instance | BindingFlags.NonPublic);
                // The type pattern also covers a missing field, a null value or a non-Rng value,
                // and in each of those cases the seed and counter are left unset.
                if (rngField?.GetValue(monster) is Rng rng)
                {
                    snapshot.RngSeed = rng.Seed;
                    snapshot.RngCounter = rng.Counter;
                }
            }
            catch { }

            if (monster.NextMove?.Intents != null)
            {
                foreach (var intent in monster.NextMove.Intents)
                {
                    // Every intent is recorded by class name; only an AttackIntent adds damage and
                    // hits, so any other intent carries just its type.
                    var i = new IntentSnapshot { Type = intent.GetType().Name };
                    if (intent is AttackIntent attack)
                    {
                        // Damage comes from GetSingleDamage against the combat's allies and Hits
                        // from Repeats, so an attack of 6 with Repeats 3 is stored as Damage 6 and
                        // Hits 3.
                        i.Damage = attack.GetSingleDamage(combatState.Allies, enemy);
                        i.Hits = attack.Repeats;
                    }
                    snapshot.Intents.Add(i);
                }
            }
        }

        foreach (var power in enemy.Powers)
        {
            snapshot.Powers.Add(SnapshotPower(power));
        }

        // Monster per-instance state (public getters with setters).
        if (monster != null)
        {
            try
            {
                var type = monster.GetType();
                // Only properties declared on the concrete monster class are scanned, with no walk
                // up the hierarchy, and only those that have a setter of any visibility.
                foreach (var prop in type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (prop.SetMethod == null) continue;
                    try
                    {
                        var value = prop.GetValue(monster);
                        if (value == null) continue;
                        // Values are kept only when they are bool, int, decimal or string, so
                        // enum, float, collection or object-typed state is left out; an int
                        // property holding 2 is stored as 2 under its property name.
                        var allow = value is bool || value is int || value is decimal || value is string;
                        if (!allow) continue;
                        snapshot.SavedProperties ??= new Dictionary<string, object>();
                        snapshot.SavedProperties[prop.Name] = value;
                    }
                    catch { }
                }
            }
            catch { }
        }

        return snapshot;
    }

    /// <summary>
    /// Reads the private _rngs dictionary of an RNG set by reflection and copies each channel's
    /// seed and counter into target, keyed by the key's string form. Existing keys are overwritten
    /// and other keys are left alone. If the field is absent, nothing is written; if a value is not
    /// an Rng, the cast throws and the remaining entries are skipped, while those already copied
    /// stay.
    /// </summary>
    private static void CaptureRngSet(object rngSet, Dictionary<string, RngSnapshot> target)
    {
        try
        {
            var setType = rngSet.GetType();
            var rngsField = setType.GetField("_rngs", BindingFlags.Instance | BindingFlags.NonPublic);
            if (rngsField?.GetValue(rngSet) is System.Collections.IDictionary dict)
            {
                foreach (System.Collections.DictionaryEntry entry in dict)
                {
                    var rng = (MegaCrit.Sts2.Core.Random.Rng)entry.Value;
                    target[entry.Key.ToString()] = new RngSnapshot { Seed = rng.Seed, Counter = rng.Counter };
                }
            }
        }
        catch { }
    }



    /// <summary>
    /// Writes one multi-line message to RecordingConfig.Log with the round, side, play phase,
    /// player HP, block and energy, the hand's card ids, the pile sizes, and each enemy's HP and
    /// next move id.
    /// </summary>
    private static void LogSummary(CombatSnapshot snap)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== MCTS Combat State ===");
        sb.AppendLine($"Round {snap.RoundNumber} | {snap.CurrentSide} | PlayPhase: {snap.IsPlayPhase}");
        sb.AppendLine($"Player: {snap.Player.Hp}/{snap.Player.MaxHp} HP | {snap.Player.Block} Block | {snap.Player.Energy}/{snap.Player.MaxEnergy} Energy");
        sb.AppendLine($"Hand ({snap.Player.Hand.Count}): {string.Join(", ", snap.Player.Hand.Select(c => c.Id))}");
        sb.AppendLine($"Draw: {snap.Player.DrawPile.Count} | Discard: {snap.Player.DiscardPile.Count} | Exhaust: {snap.Player.ExhaustPile.Count}");
        foreach (var enemy in snap.Enemies)
        {
            sb.Append($"Enemy: {enemy.Id} {enemy.Hp}/{enemy.MaxHp} HP");
            // The intent part is appended only when the enemy has a next move id, so an enemy with
            // no move gets an HP-only line.
            if (enemy.NextMoveId != null) sb.Append($" | Intent: {enemy.NextMoveId}");
            sb.AppendLine();
        }
        sb.AppendLine("=========================");
        RecordingConfig.Log(sb.ToString());
    }
}
