/*
 * Plays longer runs and checks single block files in the run folder, whose path RunDir reads from
 * the mod's log. The fields list TraceDir and RunsDir when each test starts, and Dispose abandons
 * any run, waits for uploads, and deletes only what is new, so the shared folders end up as they
 * were. Read parses every line to a JsonElement, and Types, Find, Str and Fields turn lines into
 * comma-separated strings so that each assertion is a single string compare.
 */
using System.Text.Json;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Potions;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Rewards;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Host;
using TraceCollector;

namespace TraceCollector.Tests;

/// <summary>Branches of run recording: the crystal sphere, event rewards, the next act,
/// potions out of combat, the shop, reward clicks, and a repeated run.</summary>
public class RunBranchTests : IDisposable
{
    /// <summary>
    /// xUnit creates an instance per test, so these initialisers capture the folders just before
    /// each test.
    /// </summary>
    private readonly HashSet<string> _traces = Traces();
    private readonly string[] _runs = Runs();

    /// <summary>Back to the main menu; the traces and run folders the test made are removed.</summary>
    public void Dispose()
    {
        if (RunManager.Instance.IsInProgress) Moves.EndRun("abandoned");
        // Frames are pumped (up to the 10 s default) until no upload is running, before any file
        // it might read is deleted; a time-out isn't checked.
        ModHost.PumpUntil(() => !TraceUploader.IsUploading);
        foreach (var file in Traces().Except(_traces)) File.Delete(file);
        foreach (var dir in Runs().Except(_runs)) Directory.Delete(dir, true);
    }

    [Fact]
    public void RunBlocksCoverTheSphereTheNextActPotionsAndTheShop()
    {
        Moves.StartRun("Tinker", "RECRUN2");
        var dir = ModHost.RunDir();
        Moves.OpenMap(); Moves.EnterNode(2, 0);
        WinAndLeave();
        Moves.OpenMap(); Moves.EnterNode(2, 1);
        Moves.ChooseEventOption(0);
        // Picking Big twice in a row gives a single crystal_sphere_set_tool line in the expected
        // types below.
        Moves.SetSphereTool("Big");
        Moves.SetSphereTool("Big");
        Moves.ClickSphereCell(2, 2);
        Moves.SetSphereTool("Small");
        Moves.ClickSphereCell(0, 0);
        Moves.ClickSphereCell(4, 4);
        Moves.ClaimReward(0);
        Moves.LeaveRewards();
        Moves.ChooseEventOption(0);
        Moves.OpenMap(); Moves.EnterNode(1, 2);
        WinAndLeave();
        Moves.OpenMap(); Moves.EnterNode(1, 3); Moves.Rest(0);
        Moves.OpenMap(); Moves.EnterNode(1, 4); Moves.Rest(0);
        Moves.OpenMap(); Moves.EnterNode(1, 5);
        Moves.Win();
        Moves.LeaveRewards();
        // Used out of combat, after the rewards are left; this use and the gold command share
        // block 018_potion_use.
        Moves.UsePotion(0);
        Moves.ConsoleCommand("gold 300");
        // Node rows start again at 0, in the next act that block 017_proceed records.
        Moves.OpenMap(); Moves.EnterNode(1, 0);
        WinAndLeave();
        Moves.OpenMap(); Moves.EnterNode(1, 1);
        Moves.Buy("potion", 0);
        // Removing a card opens a card choice answered by Choose(0), and it is recorded in the
        // shop block as select_cards and select_card.
        Moves.Buy("remove");
        Moves.Choose(0);
        Moves.DiscardPotion(0);
        Moves.OpenMap(); Moves.EnterNode(1, 2);
        Moves.Lose();
        Moves.EndRun("died");

        // B builds a block file's path from its number and kind, such as "005_event".
        string B(string name) => Path.Combine(dir, $"block_{name}.jsonl");
        Assert.Equal("header,init,choose_option,crystal_sphere_set_tool,crystal_sphere_click,crystal_sphere_set_tool,crystal_sphere_click,crystal_sphere_click,block_end",
            Types(B("005_event")));
        // Find returns the first click of its type, the one at (2,2) with the Big tool.
        Assert.Equal("2,2,Big", Fields(Find(B("005_event"), "crystal_sphere_click"), "x", "y", "tool"));
        Assert.Equal("header,init,reward_click,leave_rewards,block_end", Types(B("006_event_rewards")));
        Assert.Equal("CRYSTAL_SPHERE.LEAVE,True", Fields(Find(B("007_event"), "choose_option"), "text_key", "is_proceed"));
        Assert.Equal("1", Fields(Find(B("017_proceed"), "proceed"), "next_act"));
        Assert.Equal("header,init,use_potion,debug_command,block_end", Types(B("018_potion_use")));
        Assert.Equal("TONIC_FLASK,0", Fields(Find(B("018_potion_use"), "use_potion"), "potion_id", "slot"));
        Assert.Equal("header,init,shop_click,shop_click,select_cards,select_card,discard_potion,block_end", Types(B("023_shop")));
        Assert.Equal("potions,0", Fields(Find(B("023_shop"), "shop_click"), "section", "index"));
        // Index 3 is the second shop_click: 0 is the header, 1 init, 2 the potion purchase.
        Assert.Equal("remove,0", Fields(Read(B("023_shop"))[3], "section", "index"));
        Assert.True(File.Exists(B("025_combat")), string.Join("\n", Directory.GetFiles(dir)));
        var end = Read(Path.Combine(dir, "end_run_block.jsonl"))[0];
        // The end block records the loss, 25 blocks in total, and act 1.
        Assert.Equal("lost,25,1", Fields(end, "result", "total_blocks", "act"));
    }

    [Fact]
    public void ARepeatedRunGetsItsOwnFolder()
    {
        Moves.StartRun("Seer", "RECAGAIN1");
        var first = ModHost.RunDir();
        Moves.EndRun("abandoned");
        Moves.StartRun("Seer", "RECAGAIN1");
        var second = ModHost.RunDir();
        Moves.EndRun("abandoned");
        Assert.NotEqual(first, second);
        // The two folder names share their first 20 characters but differ after them, so the
        // second run doesn't overwrite the first.
        Assert.StartsWith(Path.GetFileName(first)[..20], Path.GetFileName(second));
        Assert.True(File.Exists(Path.Combine(first, "end_run_block.jsonl")), "the first run's folder was overwritten");
    }

    [Fact]
    public void RewardClicksKeepTheIndicesOfRewardsLeftOnTheScreen()
    {
        var me = LocalContext.GetMe(Moves.StartRun("Warden", "RECREW1"))!;
        var dir = ModHost.RunDir();
        // AddPotion returns false once every slot is full, which ends the loop.
        while (me.AddPotion(new EmberFlask())) { }
        // a holds the first three pool cards and b the pool from index 2 on; each card is freshly
        // created by its factory.
        var (a, b) = (ModelDb.CardPool[..3].Select(make => make()).ToList(), ModelDb.CardPool[2..].Select(make => make()).ToList());
        // The rewards screen is shown directly, with a potion, two card rewards and gold, in that
        // order.
        NRewardsScreen.ShowScreen(new List<Reward> { new PotionReward(me, new TonicFlask()), new CardReward(me, a), new CardReward(me, b), new GoldReward(me, 10) }, false, null);
        Moves.ClaimReward(0); // every potion slot is full: the reward stays
        Moves.ClaimReward(1);
        Moves.PickRewardCard(null); // skipped: the card reward stays
        // Index 2 is still the second card reward, because the skipped one stayed on the screen.
        Moves.ClaimReward(2);
        Moves.PickRewardCard(0);
        Moves.ClaimReward(2); // the gold, after the picked card reward left the screen
        Moves.LeaveRewards();
        Moves.EndRun("abandoned");

        // Keeps only reward_click and select_cards lines; select_cards is shown as the picked ids
        // and the offered options, a click as its index and reward type.
        var clicks = Read(Directory.GetFiles(dir, "*_rewards.jsonl").Single()).Where(e => Str(e, "type") is "reward_click" or "select_cards")
            .Select(e => Str(e, "type") == "select_cards" ? Fields(e, "card_ids", "pile_options") : Fields(e, "index", "reward_type"));
        // The skipped pick writes no select_cards line; the one pick from b records b[0] with all
        // of b as options.
        Assert.Equal(new[] { "0,PotionReward", "1,CardReward", "2,CardReward",
            $"[\"{b[0].Id.Entry}\"],{JsonSerializer.Serialize(b.Select(c => c.Id.Entry))}", "2,GoldReward" }, clicks);
    }

    private static void WinAndLeave()
    {
        Moves.Win();
        Moves.ClaimReward(0);
        Moves.LeaveRewards();
    }

    private static HashSet<string> Traces() =>
        Directory.Exists(ModHost.TraceDir) ? Directory.GetFiles(ModHost.TraceDir, "*.jsonl").ToHashSet() : new();

    private static string[] Runs() => Directory.Exists(ModHost.RunsDir) ? Directory.GetDirectories(ModHost.RunsDir) : [];

    private static List<JsonElement> Read(string path) =>
        File.ReadAllLines(path).Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();

    /// <summary>
    /// A line with no "type" field, the init line, is shown as "init".
    /// </summary>
    private static string Types(string path) =>
        string.Join(",", Read(path).Select(e => e.TryGetProperty("type", out var t) ? t.GetString() : "init"));

    private static JsonElement Find(string path, string type) => Read(path).First(e => Str(e, "type") == type);

    /// <summary>
    /// Null when the field is missing or isn't a string, so a Str comparison never throws.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// GetProperty throws on a missing field; ToString gives the raw JSON for arrays, the number
    /// for numbers, and "True" or "False" for booleans.
    /// </summary>
    private static string Fields(JsonElement e, params string[] names) =>
        string.Join(",", names.Select(n => e.GetProperty(n).ToString()));
}
