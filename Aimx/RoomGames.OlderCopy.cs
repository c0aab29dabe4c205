/*
 * Runs one shared room game at a time and answers the one-shot commands JOKE, DICE, RPS, SCORE and
 * GAME help. Handle receives each command already split into a word and an argument, and returns a
 * reply or null for words it does not own. Every round shares the fields game, answer, attempts,
 * letters and expires. Starting a game resets them, and Win, Attempt and GAMESTOP clear game to
 * end the round. An answer may hold alternatives separated by '|', and only the first is shown
 * when a round ends.
 */
namespace Aimx;

internal sealed class RoomGames
{
    internal const string Commands = "TRIVIA, HANGMAN, SCRAMBLE, NUMBER, LINGO, MASTERMIND, RPS, DICE, JOKE, SCORE, GAMESTOP";
    private static readonly string[] Words = ["BRIDGE", "CLOUD", "COMET", "DANCE", "FLUTE", "PIANO", "RADIO", "TIGER", "WATER"];
    private readonly (string Question, string Answer)[] trivia;
    private readonly string[] jokes;
    /// <summary>
    /// Scores are keyed by screen name and last for the object's lifetime. Win stops adding new
    /// names once 200 are stored.
    /// </summary>
    private readonly Dictionary<string, int> score = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<char> letters = [];
    /// <summary>
    /// Holds the command name of the running game, or null when no round is active.
    /// </summary>
    private string? game;
    private string answer = "";
    private int attempts;
    private DateTimeOffset expires;
    /// <summary>
    /// The value -1 means nothing has been shown yet, so NextIndex picks a random first item.
    /// </summary>
    private int triviaIndex = -1;
    private int jokeIndex = -1;

    internal RoomGames(string[] questions, string[] customJokes)
    {
        // Each line splits at its first '|' only, so "Q|Six|6" keeps "Six|6" as an answer with
        // alternatives. Lines missing a question or an answer are dropped.
        trivia = questions.Select(line => line.Split('|', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2 && parts.All(part => part.Length > 0))
            .Select(parts => (parts[0], parts[1])).ToArray();
        if (trivia.Length == 0)
            trivia = [("Which planet is known as the Red Planet?", "Mars"),
                      ("How many strings does a standard guitar have?", "Six|6"),
                      ("Which instrument has 88 keys on a standard full-size model?", "Piano")];
        jokes = customJokes.Length != 0 ? customJokes
            : ["Why did the musician bring a ladder? To reach the high notes.",
               "I told my computer I needed a break. Now it keeps showing me travel deals.",
               "What kind of music do balloons fear? Pop."];
    }

    internal string? Handle(string command, string argument, string sender)
    {
        // Expiry is only checked here, so a stale round stays set until the next command arrives
        // three minutes or more after it started.
        if (game is not null && DateTimeOffset.UtcNow >= expires)
            game = null;
        if (command is "GAME" or "GAMES")
            return argument.Length == 0
                ? "Games and fun: " + Commands + ". Type GAME followed by a game name for rules."
                : Rules(argument);
        if (command == "JOKE")
            return jokes[jokeIndex = NextIndex(jokes.Length, jokeIndex)];
        if (command == "DICE")
            return $"{Name(sender)} rolled {Random.Shared.Next(1, 7)} on a six-sided die.";
        if (command == "RPS")
            return RockPaperScissors(argument);
        if (command == "SCORE")
            return score.Count == 0 ? "No scores yet."
                : "Room scores: " + string.Join(", ", score.OrderByDescending(pair => pair.Value).Take(5).Select(pair => $"{pair.Key} {pair.Value}"));
        if (command == "GAMESTOP")
        {
            if (game is null) return "There's no game running.";
            game = null;
            return "Game stopped.";
        }

        // A running round blocks starting another one, including the same game.
        if (command is "TRIVIA" or "HANGMAN" or "SCRAMBLE" or "NUMBER" or "LINGO" or "MASTERMIND")
        {
            if (game is not null) return game + " is already running. Use ANSWER for trivia or GUESS for the other games.";
            game = command;
            expires = DateTimeOffset.UtcNow.AddMinutes(3);
            letters.Clear();
            attempts = 0;
            switch (command)
            {
                case "TRIVIA":
                    var item = trivia[triviaIndex = NextIndex(trivia.Length, triviaIndex)];
                    answer = item.Answer; return item.Question + " Reply with ANSWER followed by your answer.";
                case "NUMBER":
                    answer = Random.Shared.Next(1, 51).ToString();
                    return "I'm thinking of a number from 1 to 50. Type GUESS followed by a number.";
                case "MASTERMIND":
                    // This builds four digits, each from 1 to 6, for example "3516".
                    answer = string.Concat(Enumerable.Range(0, 4).Select(_ => Random.Shared.Next(1, 7)));
                    return "Guess the four-digit code using digits 1 to 6. Digits can repeat. Example: GUESS 1234.";
                case "LINGO":
                {
                    // The filter keeps only five-letter words, so BRIDGE is never chosen for
                    // LINGO.
                    var words = Words.Where(word => word.Length == 5).ToArray();
                    answer = words[Random.Shared.Next(words.Length)];
                    return $"Find the five-letter word. It starts with {answer[0]}. Type GUESS followed by a word.";
                }
                default:
                    answer = Words[Random.Shared.Next(Words.Length)];
                    return command == "SCRAMBLE" ? "Unscramble " + Shuffle(answer) + ". Type GUESS followed by the word."
                        : "Hangman: " + Mask() + ". Type GUESS followed by a letter or a word.";
            }
        }

        if (command is "ANSWER" or "GUESS")
        {
            if (game is null) return "No game is running. Type GAMES.";
            if (game == "TRIVIA" && command != "ANSWER") return "For trivia, use ANSWER.";
            if (game != "TRIVIA" && command != "GUESS") return "For this game, use GUESS.";
            if (argument.Length == 0) return "Type " + command + " followed by your answer.";
            // The guess is uppercased so that letter comparisons against the uppercase word list
            // in LINGO and HANGMAN line up. The full-answer check below ignores case anyway, so
            // "6" or "six" both win on "Six|6".
            var guess = argument.Trim().ToUpperInvariant();
            if (answer.Split('|').Any(value => value.Equals(guess, StringComparison.OrdinalIgnoreCase))) return Win(sender);
            switch (game)
            {
                case "NUMBER":
                    if (!int.TryParse(guess, out var number) || number is < 1 or > 50) return "Guess a number from 1 to 50.";
                    // Only a wrong guess reaches here. "Higher." means the secret number is above
                    // the guess.
                    return Attempt(number < int.Parse(answer) ? "Higher." : "Lower.", 10);
                case "MASTERMIND":
                    if (guess.Length != 4 || guess.Any(c => c is < '1' or > '6')) return "Use four digits from 1 to 6.";
                    // This is a worked example. With answer 1123 and guess 1312, only the first
                    // position is exact, so exact is 1. The per-digit minimum counts give 2 for
                    // digit 1, 1 for digit 2 and 1 for digit 3, so present is 4 and the reply is
                    // "1 exact, 3 correct digit(s) in another position."
                    var exact = guess.Zip(answer).Count(pair => pair.First == pair.Second);
                    var present = "123456".Sum(c => Math.Min(guess.Count(g => g == c), answer.Count(a => a == c)));
                    return Attempt($"{exact} exact, {present - exact} correct digit(s) in another position.", 8);
                case "LINGO":
                    if (guess.Length != 5 || !guess.All(char.IsAsciiLetter)) return "Use a five-letter word.";
                    var result = guess.Select((letter, i) => letter == answer[i] ? letter : answer.Contains(letter) ? char.ToLowerInvariant(letter) : '-');
                    return Attempt(new string(result.ToArray()) + " (capitals are exact, lowercase letters are misplaced).", 6);
                case "HANGMAN":
                    // A repeated letter and a correct new letter cost no attempt. Only a wrong
                    // letter, or a wrong whole word, falls through to Attempt.
                    if (guess.Length == 1 && char.IsAsciiLetter(guess[0]))
                    {
                        if (!letters.Add(guess[0])) return Mask() + " - that letter was already tried.";
                        if (answer.All(letters.Contains)) return Win(sender);
                        if (answer.Contains(guess[0])) return Mask();
                    }
                    return Attempt(Mask(), 7);
                default:
                    // SCRAMBLE is the only game left for this branch.
                    return Attempt("Try again.", 8);
            }
        }
        return null;
    }

    /// <summary>
    /// The name is normalised first, so "rock paper-scissors" becomes ROCKPAPERSCISSORS and "Game
    /// stop" becomes GAMESTOP.
    /// </summary>
    private static string Rules(string name) => name.Trim().Replace("-", "").Replace(" ", "").ToUpperInvariant() switch
    {
        "TRIVIA" => "TRIVIA starts a question. Type ANSWER followed by your answer. The first correct answer earns one point.",
        "HANGMAN" => "HANGMAN starts a hidden word. Type GUESS followed by a letter or the whole word. You get seven wrong guesses.",
        "SCRAMBLE" => "SCRAMBLE jumbles a word. Type GUESS followed by the original word. You get eight guesses.",
        "NUMBER" => "NUMBER picks a number from 1 to 50. Type GUESS followed by a number. AIMX says higher or lower. You get ten guesses.",
        "LINGO" => "LINGO gives the first letter of a five-letter word. Type GUESS followed by a five-letter word. Capitals are exact, lowercase letters are misplaced, and dashes mean absent. Six guesses.",
        "MASTERMIND" => "MASTERMIND picks four digits from 1 to 6, with repeats allowed. Type GUESS 1234, for example. AIMX reports exact digits and digits in the wrong place. Eight guesses.",
        "RPS" or "ROCKPAPERSCISSORS" => "Type RPS ROCK, RPS PAPER, or RPS SCISSORS. Rock beats scissors, scissors beat paper, and paper beats rock.",
        "DICE" => "Type DICE to roll one six-sided die.",
        "JOKE" => "Type JOKE for a joke.",
        "SCORE" => "Type SCORE to see the top scores for this room session.",
        "GAMESTOP" => "Type GAMESTOP to end the current group round.",
        _ => "I don't know that game. Type GAMES to see the names."
    };

    private string Win(string sender)
    {
        var name = Name(sender);
        if (score.ContainsKey(name) || score.Count < 200) score[name] = score.GetValueOrDefault(name) + 1;
        game = null;
        return $"Correct, {name}! The answer was {answer.Split('|')[0]}.";
    }

    private string Attempt(string hint, int limit) =>
        ++attempts < limit ? $"{hint} {limit - attempts} guesses left." : (game = null) ?? "Round over. The answer was " + answer.Split('|')[0] + ".";

    private string Mask() => string.Join(' ', answer.Select(c => letters.Contains(c) ? c : '_'));
    private static string Name(string sender) => ChatUsername.ScreenName(sender);

    /// <summary>
    /// Adding 1 to length-1 modulo length never returns the previous index. For example, with
    /// length 3 and previous 2, the result is 0 or 1.
    /// </summary>
    private static int NextIndex(int length, int previous) =>
        length == 1 ? 0 : previous < 0 ? Random.Shared.Next(length) : (previous + Random.Shared.Next(1, length)) % length;

    private static string Shuffle(string word)
    {
        var letters = word.ToCharArray();
        Random.Shared.Shuffle(letters);
        var shuffled = new string(letters);
        // If the shuffle happens to reproduce the word, the reversed letters are returned instead.
        return shuffled == word ? new string(letters.Reverse().ToArray()) : shuffled;
    }

    private static string RockPaperScissors(string argument)
    {
        var names = new[] { "rock", "paper", "scissors" };
        var playerIndex = Array.IndexOf(names, argument.ToLowerInvariant());
        if (playerIndex < 0)
            return "Type RPS ROCK, RPS PAPER or RPS SCISSORS.";
        var botIndex = Random.Shared.Next(3);
        var bot = names[botIndex];
        // The difference modulo 3 is 1 when the player's choice follows the bot's in the list. For
        // example, paper (1) against rock (0) gives 1 and the player wins, while scissors (2)
        // against rock (0) gives 2 and the bot wins.
        var result = ((playerIndex - botIndex + 3) % 3) switch { 0 => "Draw.", 1 => "You win!", _ => "I win!" };
        return "I picked " + bot + ". " + result;
    }
}
