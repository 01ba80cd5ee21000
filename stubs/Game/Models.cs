// Part of the game stand-in (stubs/Game): the content models (cards, relics, potions, powers,
// monsters and their moves, characters, acts, encounters). Content names are invented for the
// stand-in, except the act ids the mod names.
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Models;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Potions;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.MonsterMoves.Intents;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Runs;
using MegaCrit.Sts2.Core.Unlocks;

namespace MegaCrit.Sts2.Core.Entities.Models
{
    public enum PowerStackType { Counter }
    public enum EnchantmentStatus { Normal }
}

namespace MegaCrit.Sts2.Core.Entities.Potions
{
    public enum PotionUsage { CombatOnly, AnyTime, Automatic }
}

namespace MegaCrit.Sts2.Core.Entities.Cards
{
    public enum CardType { Attack, Skill, Power }
    public enum TargetType { None, Self, AnyEnemy, AllEnemies }
    public enum CardKeyword { Exhaust, Unplayable }
    [Flags] public enum CostModifiers { Temporary = 1, All = 3 }

    public class EnergyCost(int baseCost, bool costsX)
    {
        public int BaseCost { get; set; } = baseCost;
        public bool CostsX { get; } = costsX;
        public int TemporaryModifier { get; set; }
        public int GetWithModifiers(CostModifiers modifiers) =>
            Math.Max(0, BaseCost + (modifiers.HasFlag(CostModifiers.Temporary) ? TemporaryModifier : 0));
    }
}

namespace MegaCrit.Sts2.Core.Models
{
    using MegaCrit.Sts2.Core.Models.Cards;
    using MegaCrit.Sts2.Core.Models.Potions;
    using MegaCrit.Sts2.Core.Models.Relics;

    public static class ModelDb
    {
        public static IReadOnlyList<CharacterModel> AllCharacters { get; } =
            new CharacterModel[] { new Characters.Warden(), new Characters.Tinker(), new Characters.Seer() };
        public static IReadOnlyList<ActModel> AllActs { get; } =
            new ActModel[] { new Acts.Overgrowth(), new Acts.Underdocks(), new Acts.Hive(), new Acts.Glory() };
        // Reward and shop pools.
        public static readonly Func<CardModel>[] CardPool = { () => new Lunge(), () => new Overclock(), () => new Spark(), () => new Glimpse(), () => new Sift() };
        public static readonly Func<CardModel>[] ColorlessPool = { () => new Flash() };
        public static readonly Func<RelicModel>[] RelicPool = { () => new LuckyPebble(), () => new CopperBell() };
        public static readonly Func<PotionModel>[] PotionPool = { () => new EmberFlask(), () => new TonicFlask(), () => new IronFlask() };
        public static CharacterModel? Character(string name) => AllCharacters.FirstOrDefault(c =>
            c.GetType().Name.Equals(name, StringComparison.OrdinalIgnoreCase) || c.Id.Entry.Equals(name, StringComparison.OrdinalIgnoreCase));
        // "LuckyPebble" -> "LUCKY_PEBBLE"
        internal static string ToId(string className) =>
            string.Concat(className.Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + c : char.ToUpperInvariant(c).ToString()));
    }

    public abstract class AbstractModel
    {
        protected abstract string Category { get; }
        public ModelId Id => new(Category, ModelDb.ToId(GetType().Name));
    }

    public class DynamicVar(decimal baseValue)
    {
        public decimal BaseValue { get; set; } = baseValue;
    }

    public class DynamicVarSet
    {
        public DynamicVar? Damage { get; init; }
        public DynamicVar? Block { get; init; }
        public DynamicVar? Magic { get; init; }
        public DynamicVarSet Copy() => new() { Damage = Clone(Damage), Block = Clone(Block), Magic = Clone(Magic) };
        private static DynamicVar? Clone(DynamicVar? v) => v == null ? null : new DynamicVar(v.BaseValue);
    }

    public abstract class EnchantmentModel : AbstractModel
    {
        protected override string Category => "ENCHANTMENT";
        public int Amount { get; set; }
        public EnchantmentStatus Status { get; set; }
    }

    public abstract class AfflictionModel : AbstractModel
    {
        protected override string Category => "AFFLICTION";
        public int Amount { get; set; }
    }

    public abstract class CardModel(int cost, CardType type, TargetType target, int? damage = null, int? block = null, int? magic = null)
        : AbstractModel
    {
        protected override string Category => "CARD";
        public CardType Type { get; } = type;
        public TargetType TargetType { get; } = target;
        public EnergyCost EnergyCost { get; private set; } = new(cost, false);
        public DynamicVarSet DynamicVars { get; private set; } = new()
        {
            Damage = damage is { } d ? new(d) : null, Block = block is { } b ? new(b) : null, Magic = magic is { } m ? new(m) : null,
        };
        public int CurrentUpgradeLevel { get; private set; }
        public bool IsUpgraded => CurrentUpgradeLevel > 0;
        public bool CanUpgrade => CurrentUpgradeLevel == 0;
        public bool ExhaustOnNextPlay { get; set; }
        public int BaseReplayCount { get; set; }
        public virtual IEnumerable<CardKeyword> Keywords => Array.Empty<CardKeyword>();
        public EnchantmentModel? Enchantment { get; set; }
        public AfflictionModel? Affliction { get; set; }
        public Player? Owner { get; internal set; }
        // For a combat copy: the deck card it was made from.
        public CardModel? DeckVersion { get; private set; }
        protected int Magic => (int)DynamicVars.Magic!.BaseValue;
        public void Upgrade()
        {
            CurrentUpgradeLevel++;
            foreach (var v in new[] { DynamicVars.Damage, DynamicVars.Block }) if (v != null) v.BaseValue += 3;
            if (DynamicVars.Magic != null) DynamicVars.Magic.BaseValue += 1;
        }
        public CardModel CreateCombatCopy()
        {
            var copy = (CardModel)MemberwiseClone();
            copy.EnergyCost = new EnergyCost(EnergyCost.BaseCost, EnergyCost.CostsX);
            copy.DynamicVars = DynamicVars.Copy();
            copy.DeckVersion = this;
            return copy;
        }
        public bool CanPlay(out string reason)
        {
            var pcs = Owner?.PlayerCombatState;
            reason = pcs == null || !pcs.Hand.Cards.Contains(this) ? "card is not in hand"
                : Keywords.Contains(CardKeyword.Unplayable) ? "card is unplayable"
                : pcs.Energy < EnergyCost.GetWithModifiers(CostModifiers.All) ? "not enough energy" : "";
            return reason.Length == 0;
        }
        // Plays the card: pays energy, leaves the hand, deals damage/block and its effect, lands in its pile.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayWrapper(Creature? target, bool isAutoPlay)
        {
            var owner = Owner!;
            var pcs = owner.PlayerCombatState!;
            if (!isAutoPlay) pcs.Energy -= EnergyCost.GetWithModifiers(CostModifiers.All);
            pcs.Hand.Remove(this);
            var damage = (int)(DynamicVars.Damage?.BaseValue ?? 0) + owner.Creature.GetPowerAmount<VigorPower>();
            if (DynamicVars.Damage != null && TargetType == TargetType.AnyEnemy) target?.Damage(damage);
            if (DynamicVars.Damage != null && TargetType == TargetType.AllEnemies)
                foreach (var enemy in owner.Creature.CombatState!.Enemies.Where(e => e.IsAlive).ToList()) enemy.Damage(damage);
            if (DynamicVars.Block != null) owner.Creature.GainBlock((int)DynamicVars.Block.BaseValue);
            OnPlay(owner, target);
            if (Type != CardType.Power)
                (ExhaustOnNextPlay || Keywords.Contains(CardKeyword.Exhaust) ? pcs.ExhaustPile : pcs.DiscardPile).Add(this);
            ExhaustOnNextPlay = false;
            CombatManager.Instance.CheckForCombatEnd();
        }
        // The card's own effect beyond damage and block.
        protected virtual void OnPlay(Player owner, Creature? target) { }
    }

    public abstract class RelicModel : AbstractModel
    {
        protected override string Category => "RELIC";
        public Player? Owner { get; internal set; }
        public virtual int DisplayAmount => -1;
        public int StackCount { get; set; } = 1;
        public virtual void AfterObtained() { }
        public virtual void AfterCombatVictory(CombatState state) { }
        public virtual void BeforePotionUsed(PotionModel potion) { }
    }

    public abstract class PotionModel(PotionUsage usage, TargetType target, Action<Player, Creature?> onUse) : AbstractModel
    {
        protected override string Category => "POTION";
        public PotionUsage Usage { get; } = usage;
        public TargetType TargetType { get; } = target;
        public Player? Owner { get; internal set; }
        // The creature picked while targeting; EnqueueManualUse uses it.
        public Creature? Target { get; set; }
        public bool CanUseNow(out string reason)
        {
            reason = Owner == null ? "potion has no owner"
                : Usage == PotionUsage.Automatic ? "potion is used automatically"
                : Usage == PotionUsage.CombatOnly && !CombatManager.Instance.IsInProgress ? "potion can only be used in combat"
                : CardSelectCmd.Selector != null ? "a card choice is open" : "";
            return reason.Length == 0;
        }
        // The player uses the potion: the hook runs (in combat), the effect happens, the potion is discarded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueueManualUse()
        {
            if (!CanUseNow(out var reason))
            {
                Godot.GD.PrintErr($"[Potion] {Id.Entry} not used: {reason}");
                return;
            }
            var owner = Owner!;
            var target = TargetType is TargetType.Self or TargetType.None ? owner.Creature : Target;
            var combat = CombatManager.Instance.IsInProgress ? CombatManager.Instance.DebugOnlyGetState() : null;
            if (combat != null) Hooks.Hook.BeforePotionUsed(owner.RunState, combat, this, target);
            onUse(owner, target);
            Discard();
            Target = null;
            if (combat != null) CombatManager.Instance.CheckForCombatEnd();
        }
        // Throws the potion away: the slot empties and the potion has no owner.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard() => Owner?.RemovePotion(this);
    }

    public abstract class PowerModel : AbstractModel
    {
        protected override string Category => "POWER";
        public int Amount { get; set; }
        public virtual PowerStackType StackType => PowerStackType.Counter;
    }

    public abstract class ModifierModel : AbstractModel
    {
        protected override string Category => "MODIFIER";
    }

    public class MonsterMove(string id, params AbstractIntent[] intents)
    {
        public string Id { get; } = id;
        public IReadOnlyList<AbstractIntent> Intents { get; } = intents;
    }

    public abstract class MonsterModel(int minHp, int maxHp, params MonsterMove[] moves) : AbstractModel
    {
        private Rng _rng = new(0);
        protected override string Category => "MONSTER";
        public MonsterMove? NextMove { get; private set; }
        public Creature? Creature { get; private set; }
        // Makes the monster's creature; its own generator is seeded from the combat's.
        public Creature CreateCreature(Rng combatRng, string slotName)
        {
            _rng = new Rng(combatRng.NextUInt());
            Creature = new Creature(Id.Entry, _rng.NextInt(minHp, maxHp), null, this) { SlotName = slotName };
            RollMove();
            return Creature;
        }
        public void RollMove() => NextMove = moves[_rng.NextInt(moves.Length)];
        // Carries out the next move against the players' creatures.
        public void TakeTurn(CombatState state)
        {
            foreach (var intent in NextMove?.Intents ?? Array.Empty<AbstractIntent>())
            {
                if (intent is AttackIntent attack)
                    for (var i = 0; i < attack.Repeats; i++)
                        foreach (var ally in state.Allies.Where(a => a.IsAlive).ToList()) ally.Damage(attack.GetSingleDamage(state.Allies, Creature!));
                if (intent is DefendIntent defend) Creature!.GainBlock(defend.Block);
                if (intent is BuffIntent buff) Creature!.ApplyPower<VigorPower>(buff.Amount);
            }
            AfterMove();
        }
        protected virtual void AfterMove() { }
    }

    public abstract class CharacterModel(int startingHp, Func<CardModel> signatureCard, Func<RelicModel> startingRelic) : AbstractModel
    {
        protected override string Category => "CHARACTER";
        public int StartingHp => startingHp;
        public int StartingGold => 99;
        public int MaxEnergy => 3;
        public int BaseOrbSlotCount => 0;
        public int PotionSlotCount => 3;
        public RelicModel CreateStartingRelic() => startingRelic();
        public IEnumerable<CardModel> CreateStartingDeck() =>
            Enumerable.Range(0, 4).Select(_ => (CardModel)new Jab()).Concat(Enumerable.Range(0, 4).Select(_ => new Guard())).Append(signatureCard());
        public IEnumerable<PotionModel> CreateStartingPotions() => new PotionModel[] { new TonicFlask() };
    }

    public abstract class ActModel(int number) : AbstractModel
    {
        protected override string Category => "ACT";
        public int Number => number;
        public ActModel ToMutable() => (ActModel)MemberwiseClone();
        // One act per act number, picked with the rng among the acts the profile has seen; stops at
        // the first number with no seen act.
        public static IEnumerable<ActModel> GetRandomList(Rng rng, UnlockState unlockState)
        {
            var progress = SaveManager.Instance.Progress;
            foreach (var number in ModelDb.AllActs.Select(a => a.Number).Distinct().Order())
            {
                var seen = ModelDb.AllActs.Where(a => a.Number == number && progress.HasSeenAct(a.Id)).ToList();
                if (seen.Count == 0) yield break;
                yield return seen[rng.NextInt(seen.Count)];
            }
        }
    }

    public abstract class EncounterModel(params Func<MonsterModel>[] monsters) : AbstractModel
    {
        protected override string Category => "ENCOUNTER";
        public IEnumerable<MonsterModel> CreateMonsters() => monsters.Select(m => m());
    }
}

namespace MegaCrit.Sts2.Core.Models.Cards
{
    public sealed class Jab() : CardModel(1, CardType.Attack, TargetType.AnyEnemy, damage: 6);
    public sealed class Guard() : CardModel(1, CardType.Skill, TargetType.Self, block: 5);
    public sealed class Lunge() : CardModel(2, CardType.Attack, TargetType.AnyEnemy, damage: 12);
    public sealed class Spark() : CardModel(0, CardType.Attack, TargetType.AllEnemies, damage: 3);
    public sealed class Glimpse() : CardModel(1, CardType.Skill, TargetType.None, magic: 2)
    {
        protected override void OnPlay(Player owner, Creature? target) => owner.PlayerCombatState!.Draw(Magic);
    }
    public sealed class Overclock() : CardModel(1, CardType.Power, TargetType.Self, magic: 2)
    {
        protected override void OnPlay(Player owner, Creature? target) => owner.Creature.ApplyPower<VigorPower>(Magic);
    }
    public sealed class Flash() : CardModel(0, CardType.Skill, TargetType.None, magic: 1)
    {
        public override IEnumerable<CardKeyword> Keywords => new[] { CardKeyword.Exhaust };
        protected override void OnPlay(Player owner, Creature? target) => owner.PlayerCombatState!.Draw(Magic);
    }

    // Choose a card in hand to exhaust, then draw.
    public sealed class Sift() : CardModel(1, CardType.Skill, TargetType.None, magic: 1)
    {
        protected override void OnPlay(Player owner, Creature? target)
        {
            var pcs = owner.PlayerCombatState!;
            if (pcs.Hand.Cards.Count == 0) return;
            CardSelectCmd.FromHand(owner, _ => true, chosen =>
            {
                foreach (var card in chosen.Where(pcs.Hand.Remove)) pcs.ExhaustPile.Add(card);
                pcs.Draw(Magic);
            });
        }
    }
}

namespace MegaCrit.Sts2.Core.Models.Relics
{
    // Heals 4 after each won fight and counts them.
    public sealed class BrassCompass : RelicModel
    {
        [SavedProperty] public int FightsWon { get; set; }
        public override int DisplayAmount => FightsWon;
        public override void AfterCombatVictory(CombatState state) { FightsWon++; Owner?.Creature.Heal(4); }
    }
    // 3 block whenever a potion is used in combat.
    public sealed class LuckyPebble : RelicModel
    {
        public override void BeforePotionUsed(PotionModel potion) => Owner?.Creature.GainBlock(3);
    }
    // 5 max HP when picked up.
    public sealed class CopperBell : RelicModel
    {
        public override void AfterObtained() => Owner?.Creature.GainMaxHp(5);
    }
}

namespace MegaCrit.Sts2.Core.Models.Potions
{
    public sealed class EmberFlask() : PotionModel(PotionUsage.CombatOnly, TargetType.AnyEnemy, (_, target) => target?.Damage(10));
    public sealed class TonicFlask() : PotionModel(PotionUsage.AnyTime, TargetType.Self, (owner, _) => owner.Creature.Heal(10));
    public sealed class IronFlask() : PotionModel(PotionUsage.CombatOnly, TargetType.Self, (owner, _) => owner.Creature.GainBlock(12));
}

namespace MegaCrit.Sts2.Core.Models.Powers
{
    // Adds its amount to each attack's damage.
    public sealed class VigorPower : PowerModel;
}

namespace MegaCrit.Sts2.Core.Models.Monsters
{
    public sealed class MossBeetle() : MonsterModel(12, 15, new("BITE", new AttackIntent(6)), new("HARDEN", new DefendIntent(5)))
    {
        public int TurnsTaken { get; set; }
        protected override void AfterMove() => TurnsTaken++;
    }
    public sealed class RustCrab() : MonsterModel(18, 21, new("PINCH", new AttackIntent(3, 2)), new("SCUTTLE", new AttackIntent(7)));
    public sealed class GraniteGolem() : MonsterModel(40, 44, new("SLAM", new AttackIntent(12)), new("SETTLE", new DefendIntent(8), new BuffIntent(2)))
    {
        public bool IsSettled { get; set; }
        protected override void AfterMove() => IsSettled = NextMove?.Id == "SETTLE";
    }
    public sealed class ThornQueen() : MonsterModel(60, 60, new("LASH", new AttackIntent(4, 3)), new("THORN_RAIN", new AttackIntent(14)));
}

namespace MegaCrit.Sts2.Core.Models.Encounters
{
    using MegaCrit.Sts2.Core.Models.Monsters;

    public sealed class BeetlePair() : EncounterModel(() => new MossBeetle(), () => new MossBeetle());
    public sealed class LoneCrab() : EncounterModel(() => new RustCrab());
    public sealed class GolemElite() : EncounterModel(() => new GraniteGolem());
    public sealed class ThornQueenBoss() : EncounterModel(() => new ThornQueen());
}

namespace MegaCrit.Sts2.Core.Models.Characters
{
    using MegaCrit.Sts2.Core.Models.Cards;
    using MegaCrit.Sts2.Core.Models.Relics;

    public sealed class Warden() : CharacterModel(80, () => new Sift(), () => new BrassCompass());
    public sealed class Tinker() : CharacterModel(72, () => new Spark(), () => new LuckyPebble());
    public sealed class Seer() : CharacterModel(70, () => new Glimpse(), () => new BrassCompass());
}

namespace MegaCrit.Sts2.Core.Models.Acts
{
    public sealed class Overgrowth() : ActModel(1);
    public sealed class Underdocks() : ActModel(1);
    public sealed class Hive() : ActModel(2);
    public sealed class Glory() : ActModel(3);
}

namespace MegaCrit.Sts2.Core.MonsterMoves.Intents
{
    public abstract record AbstractIntent;
    public sealed record DefendIntent(int Block) : AbstractIntent;
    public sealed record BuffIntent(int Amount) : AbstractIntent;
    public sealed record AttackIntent(int Damage, int Repeats = 1) : AbstractIntent
    {
        // One hit's damage from the source, its vigor included.
        public int GetSingleDamage(IEnumerable<Creature> targets, Creature source) => Damage + source.GetPowerAmount<Models.Powers.VigorPower>();
    }
}
