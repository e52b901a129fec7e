/*
 * Pins down how Runner turns a recipe's argument template and flag options into a command line and
 * an environment. It also checks how Runner quotes a single argument by the Windows command-line
 * rules.
 */
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

public class RunnerArgsTests
{
    /// <summary>
    /// One flag of each kind and state: unchecked, checked switch, plain value, {value} template
    /// with a space, whitespace-only value, and checked and unchecked environment flags.
    /// </summary>
    static readonly List<FlagOption> Flags = new()
    {
        new() { Key = "--rt",         Kind = FlagKind.Switch, IsChecked = false },
        new() { Key = "--validate",   Kind = FlagKind.Switch, IsChecked = true  },
        new() { Key = "--console",    Kind = FlagKind.Value,  IsChecked = true,  Value = "series-x" },
        new() { Key = "--res={value}", Kind = FlagKind.Value, IsChecked = true,  Value = "1920 1080" },
        new() { Key = "--blank",      Kind = FlagKind.Value,  IsChecked = true,  Value = " " },
        new() { Key = "VICTORY_BVH",  Kind = FlagKind.Env,    IsChecked = true,  Value = "0" },
        new() { Key = "VICTORY_OFF",  Kind = FlagKind.Env,    IsChecked = false, Value = "1" },
    };

    [Fact]
    public void TheLaunchLineKeepsTheTemplateThenTheCheckedFlags()
    {
        var recipe = new Recipe { Run = new RunSpec { Args = @"run ""{gameExe}"" --dir {game}{port} --execute" } };
        var argv = Runner.BuildArgs(recipe, Flags, @"C:\Games\GTA", @"C:\Games\GTA\game.exe");
        // {game} becomes the game folder and {port} becomes nothing here. The checked flags follow
        // in list order. --rt is unchecked, the space in 1920 1080 forces quotes, --blank is
        // dropped for its blank value, and env flags stay out.
        Assert.Equal(@"run ""C:\Games\GTA\game.exe"" --dir C:\Games\GTA --execute --validate --console series-x --res=""1920 1080""", argv);
    }

    [Fact]
    public void AMissingGameExeIsRefusedOnlyWhenTheTemplateNamesIt()
    {
        // A null game exe throws only because the template names {gameExe}. The second call names
        // none and also drops the blank flag.
        Assert.Throws<InvalidOperationException>(() =>
            Runner.BuildArgs(new Recipe { Run = new RunSpec { Args = "{gameExe}" } }, Flags, "g", null));
        Assert.Equal("play", Runner.BuildArgs(new Recipe { Run = new RunSpec { Args = "play" } },
            new[] { new FlagOption { Key = "--set X={value}", Kind = FlagKind.Value, IsChecked = true, Value = " " } }, "g", null));
    }

    [Fact]
    public void OnlyCheckedEnvFlagsBecomeVariables()
    {
        var env = Runner.BuildEnv(Flags);
        // The lowercase lookup of VICTORY_BVH succeeds, so keys compare ignoring case. VICTORY_OFF
        // is unchecked, leaving a single entry.
        Assert.Equal("0", env["victory_bvh"]);
        Assert.Single(env);
    }

    [Fact]
    public void QuoteLeavesPlainValuesAndKeepsATrailingBackslashFromEscapingTheQuote()
    {
        Assert.Equal("abc", Runner.Quote("abc"));
        // The trailing backslash is doubled so that the closing quote is not escaped, and an inner
        // quote gets a backslash.
        Assert.Equal("\"C:\\Games\\GTA VI\\\\\"", Runner.Quote(@"C:\Games\GTA VI\"));
        Assert.Equal("\"a\\\"b\"", Runner.Quote("a\"b"));
    }
}
