/*
 * Tests the quiz game with a controllable clock: the game reads the time through the now field, so
 * the tests move now forward instead of waiting. Start opens a game, joins the players under
 * device ids prefixed with "dev-", and ticks past the start countdown. Ask feeds answers in time
 * order and then moves on. The tests check scoring, ranking by elimination, refusal codes,
 * unlocked choices, and storing quizzes and a running game through QuizRepository.
 */
using Xunit;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Quiz;

namespace ZALNEVIK.Tests.Core;

public sealed class QuizTests
{
    /// <summary>
    /// Milliseconds returned to the game as the current time; tests advance this field to make time
    /// pass.
    /// </summary>
    private long now = 1_000_000;
    private readonly QuizGame game;

    public QuizTests() => game = new QuizGame(() => now);

    /// <summary>
    /// Option 0 ("A") is the correct one in every question.
    /// </summary>
    private static QuizQuestion Q(int n) =>
        new(n, $"Song {n}", QuizKind.Title, false, 0, "", ["A", "B", "C"], Correct: 0);

    /// <summary>Opens a game, joins the players and runs the start countdown to the first question.</summary>
    private void Start(QuizRules rules, int questions, params string[] names)
    {
        game.Open([.. Enumerable.Range(1, questions).Select(Q)], rules);
        foreach (var name in names) Assert.Null(game.Join("dev-" + name, name));
        Assert.True(game.Next());
        // Advances the clock by StartSeconds times QuizGame.GraceMs, so that the Tick after it
        // leaves the countdown.
        now += rules.StartSeconds * QuizGame.GraceMs;
        game.Tick();
        Assert.Equal(QuizPhase.Question, game.Phase);
    }

    /// <summary>Each (name, option, ms) answers the current question that many ms into it.</summary>
    private void Ask(int index, params (string Name, int Option, long Ms)[] answers)
    {
        long start = now;
        // Answers are given in order of ms, so the clock only moves forward.
        foreach (var (name, option, ms) in answers.OrderBy(a => a.Ms))
        {
            now = start + ms;
            Assert.Null(game.Answer("dev-" + name, index, option, ms));
        }
        Assert.Equal(QuizPhase.Answer, game.Phase);   // the last answer closed the question
        game.Next();                                  // on to the next question or the ranking
    }

    [Fact]
    public void Players_join_answer_score_and_rank()
    {
        Start(new QuizRules(), 1, "Ann", "Bob");
        // The scores in these tests fit 1000 minus one point per 40 ms: a correct answer at 5000
        // ms earns 1000 - 125 = 875, and Bob's wrong answer earns 0.
        Ask(0, ("Ann", 0, 5000), ("Bob", 1, 1000));

        var snapshot = game.Snapshot();
        Assert.Equal(QuizPhase.Ranking, snapshot.Phase);
        Assert.Equal(new[] { ("Ann", 875), ("Bob", 0) }, snapshot.Ranking.Select(r => (r.Name, r.Points)));
        Assert.Equal(2, game.Me("dev-Bob")!.Position);
    }

    [Fact]
    public void By_elimination_more_lives_rank_before_more_points()
    {
        Start(new QuizRules(QuizMode.Elimination, Lives: 2), 3, "Ann", "Bob");
        // Correct answers earn 1000 at 0 ms and 500 at 20_000 ms, so Ann ends with 2000 points and
        // loses a life on her wrong third answer, while Bob ends with 1500 points and both lives.
        Ask(0, ("Ann", 0, 0), ("Bob", 0, 20_000));
        Ask(1, ("Ann", 0, 0), ("Bob", 0, 20_000));
        Ask(2, ("Ann", 1, 0), ("Bob", 0, 20_000));

        var ranking = game.Snapshot().Ranking;
        Assert.Equal(new[] { ("Bob", 1500, 2), ("Ann", 2000, 1) }, ranking.Select(r => (r.Name, r.Points, r.Lives)));
    }

    [Fact]
    public void By_elimination_who_lasted_longer_ranks_first()
    {
        Start(new QuizRules(QuizMode.Elimination, Lives: 1), 3, "Ann", "Bob", "Cid");
        Ask(0, ("Ann", 0, 0), ("Bob", 0, 20_000), ("Cid", 0, 0));
        Ask(1, ("Ann", 0, 0), ("Bob", 0, 20_000), ("Cid", 1, 0));
        // With one life, Cid's wrong answer to question 1 puts him out, and his answer to question
        // 2 is refused.
        Assert.Equal("out", game.Answer("dev-Cid", 2, 0, 0));
        Ask(2, ("Ann", 0, 0), ("Bob", 1, 0));

        // Bob and Cid tie on points; Bob went out later.
        Assert.Equal(new[] { ("Ann", 3000), ("Bob", 1000), ("Cid", 1000) },
            game.Snapshot().Ranking.Select(r => (r.Name, r.Points)));
    }

    [Fact]
    public void Answers_out_of_turn_are_refused()
    {
        Start(new QuizRules(), 2, "Ann", "Bob");
        Assert.Equal("not_joined", game.Answer("dev-Zed", 0, 0, 0));
        Assert.Equal("bad_option", game.Answer("dev-Ann", 0, 3, 0));
        Assert.Equal("closed", game.Answer("dev-Ann", 1, 0, 0));
        Assert.Null(game.Answer("dev-Ann", 0, 0, 0));
        Assert.Equal("already_answered", game.Answer("dev-Ann", 0, 1, 0));
        // After 21_001 ms the question no longer takes answers, and new players can no longer
        // join.
        now += 21_001;
        Assert.Equal("closed", game.Answer("dev-Bob", 0, 0, 0));
        Assert.Equal("closed", game.Join("dev-Cid", "Cid"));
        Assert.Null(game.Join("dev-Ann", " Ann "));   // a known device may come back under its name
        Assert.Equal("name_locked", game.Join("dev-Ann", "Other"));
    }

    [Theory]
    [InlineData("   ", "bad_name")]
    [InlineData("ANN", "name_taken")]
    public void Bad_or_taken_names_cannot_join(string name, string error)
    {
        game.Open([Q(1)], new QuizRules());
        game.Join("dev-Ann", "Ann");
        // A blank name is refused, and "ANN" collides with "Ann" regardless of case.
        Assert.Equal(error, game.Join("dev-other", name));
    }

    [Fact]
    public void A_choice_left_unlocked_counts_when_the_time_runs_out()
    {
        Start(new QuizRules(), 1, "Ann", "Bob");
        now += 4000;
        // A choice left unlocked at 4000 ms counts once Tick runs after the time is up, scoring
        // 900.
        Assert.Null(game.Answer("dev-Ann", 0, 0, 4000, locked: false));
        now += 17_000;
        game.Tick();

        Assert.Equal(QuizPhase.Answer, game.Phase);
        // Ann, who has points, ranks ahead of Bob, who never answered.
        Assert.Equal(new[] { "Ann", "Bob" }, game.Snapshot().Ranking.Select(r => r.Name));
        Assert.Equal(900, game.Me("dev-Ann")!.Points);
    }

    [Fact]
    public void Quizzes_and_the_running_game_are_stored()
    {
        using var lib = new TempLibrary();
        var playlists = new PlaylistRepository(lib.Db);
        long list = playlists.Create("Serata"), uno = lib.AddSong("Ann", "Uno"), due = lib.AddSong("Bob", "Due");
        long item1 = playlists.AddSong(list, uno), item2 = playlists.AddSong(list, due);
        var quizzes = new QuizRepository(lib.Db);
        long id = quizzes.Create("Pop", list, new QuizSettings { Lives = 5 });
        // " pop " collides with "Pop" and is stored as "pop (2)"; Lives 99 is stored as 9.
        long other = quizzes.Create(" pop ", null, new QuizSettings { Lives = 99 });
        var rows = quizzes.Align(id, [item1, item2, item1], item => new QuizRow { Kind = QuizKind.Artist, Options = ["x", "y"] });
        // rows[1] is item2's row, as the Rows lookup below confirms.
        rows[1].Question = "Who?";
        quizzes.SaveRow(rows[1]);

        Assert.Equal(new[] { "Pop", "pop (2)" }, quizzes.List().Select(q => q.Name));
        Assert.Equal((5, 9), (quizzes.Load(id).Lives, quizzes.Load(other).Lives));
        // The factory throws, so this passes only because Align reuses the stored rows for items
        // it already has.
        Assert.Equal(new[] { item1, item2 }, quizzes.Align(id, [item1, item2], _ => throw new InvalidOperationException()).Select(r => r.ItemId));
        Assert.Equal("Who?", quizzes.Rows(id).Single(r => r.ItemId == item2).Question);
        // Asked for up to 5 songs, RandomSongs returns only "due", because "uno" is excluded.
        Assert.Equal(new[] { due }, quizzes.RandomSongs(5, QuizFormat.Audio, exclude: [uno]));

        Start(new QuizRules(), 2, "Ann");
        Ask(0, ("Ann", 0, 0));
        // The game is saved after the first question; restored with a clock 60_000 ms later, it is
        // on a question again and keeps Ann's 1000 points.
        quizzes.SaveGame(game.Export());
        var restored = new QuizGame(() => now + 60_000);
        restored.Import(quizzes.LoadGame()!);
        Assert.Equal((QuizPhase.Question, 1000), (restored.Phase, restored.Me("dev-Ann")!.Points));

        // Saving null clears the stored game, so LoadGame then returns null.
        quizzes.SaveGame(null);
        Assert.Null(quizzes.LoadGame());
    }

    [Fact]
    public void A_game_needs_questions()
        => Assert.Throws<ArgumentException>(() => game.Open([], new QuizRules()));
}
