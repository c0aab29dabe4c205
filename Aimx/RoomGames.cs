/*
 * Runs the chat-room games and jokes for one room session. Each command gets a reply string, or
 * null when the command isn't one of its own. Only one round runs at a time, held in shared
 * fields: the game name, its answer, guessed letters, an attempt count and a three-minute expiry.
 * Start commands set the answer, ANSWER and GUESS are checked against it, and Win or Attempt end
 * the round by clearing the game. Scores and the joke deck outlast rounds.
 */
using WinMX.Core;

namespace Aimx;

internal sealed class RoomGames(string[] questions, string[] customJokes) {
    internal const string Commands = "TRIVIA, HANGMAN, SCRAMBLE, NUMBER, LINGO, MASTERMIND, RPS, DICE, JOKE, SCORE, GAMESTOP";
    /// <summary>
    /// Each line is split at the first '|' only, so later '|' characters stay in the answer as
    /// alternatives: a line "Q|Six|6" accepts SIX or 6. Lines missing either side are dropped, and
    /// if none survive the three built-in questions are used.
    /// </summary>
    private readonly (string Question, string Answer)[] trivia = questions.Select(line => line.Split(['|'], 2).Select(part => part.Trim()).ToArray()).Where(parts => parts.Length == 2 && parts.All(part => part.Length > 0)).Select(parts => (parts[0], parts[1])).ToArray() is { Length: > 0 } parsed ? parsed : [("Which planet is known as the Red Planet?", "Mars"), ("How many strings does a standard guitar have?", "Six|6"), ("Which instrument has 88 keys on a standard full-size model?", "Piano")];
    /// <summary>
    /// Custom jokes replace the built-in list entirely, with case-insensitive duplicates removed.
    /// </summary>
    private readonly string[] jokes = customJokes.Length == 0 ? ["My password manager asked if I wanted to remember this device. I said yes. It's the only one that knows what I'm doing.", "I called tech support about my printer. They asked what the error said. I said I'd tell them if it would print.", "My router said we needed space. I gave it a subnet.", "I put my download on hold. Now it's humming elevator music.", "I told my computer I needed a break. It said it could fit me in during the next Windows update.", "My keyboard started a band. It had plenty of keys and no space to rehearse.", "My computer asked me to prove I'm human. I forgot why I'd opened the browser. It let me straight in.", "I asked the WinMX queue for an estimated wait time. It recommended a good book. Then it recommended the sequel.", "Someone told me to touch grass. I right-clicked it. Nothing happened. Terrible interface.", "I bought a book on how to stop procrastinating. I'll tell you if it's any good.", "I asked the chat room for a moment of silence. Three people asked how to turn it off.", "I've got two monitors now. I can forget what I was doing on twice as many screens."] : [.. customJokes.Distinct(StringComparer.OrdinalIgnoreCase)];
    /// <summary>
    /// Names compare case-insensitively, and Win caps the board at 200 different names.
    /// </summary>
    private readonly Dictionary<string, int> score = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<char> letters = [];
    private readonly Stack<string> remainingJokes = [];
    private string? game;
    private string answer = "";
    private int attempts;
    /// <summary>
    /// A value of -1 means no question has been asked yet, so NextIndex picks freely.
    /// </summary>
    private int triviaIndex = -1;
    private string? lastJoke;
    private DateTimeOffset expires;

    internal bool IsJoke(string text) => Array.IndexOf(jokes, text) >= 0;
    /// <summary>
    /// Deals jokes from a shuffled deck, so none repeats until all have been told. The last
    /// shuffled item is pushed last and popped first, so if it is the joke just told it is swapped
    /// to the bottom.
    /// </summary>
    internal string NextJoke() {
        if (remainingJokes.Count == 0) {
            var shuffled = (string[])jokes.Clone();
            Random.Shared.Shuffle(shuffled);
            if (shuffled.Length > 1 && shuffled[^1] == lastJoke) (shuffled[0], shuffled[^1]) = (shuffled[^1], shuffled[0]);
            foreach (var joke in shuffled) remainingJokes.Push(joke);
        }
        return lastJoke = remainingJokes.Pop();
    }

    internal string? Handle(string command, string argument, string sender) {
        // An expired round is dropped here, so the command sees no game rather than a stale
        // answer.
        if (game != null && DateTimeOffset.UtcNow >= expires) game = null;
        if (command is "GAME" or "GAMES") return argument.Length == 0 ? "Games and fun: " + Commands + ". Type GAME followed by a game name for rules." : Rules(argument);
        if (command == "JOKE") return NextJoke();
        if (command == "DICE") return Name(sender) + " rolled " + Random.Shared.Next(1, 7) + " on a six-sided die.";
        if (command == "RPS") return RockPaperScissors(argument);
        if (command == "SCORE") return score.Count == 0 ? "No scores yet." : "Room scores: " + string.Join(", ", score.OrderByDescending(pair => pair.Value).Take(5).Select(pair => $"{pair.Key} {pair.Value}"));
        if (command == "GAMESTOP") return game == null ? "There's no game running." : (game = null, "Game stopped.").Item2;
        if (command is "TRIVIA" or "HANGMAN" or "SCRAMBLE" or "NUMBER" or "LINGO" or "MASTERMIND") {
            if (game != null) return game + " is already running. Use ANSWER for trivia or GUESS for the other games.";
            // Starting a round resets the hangman letters and the attempt counter that every game
            // shares.
            game = command; expires = DateTimeOffset.UtcNow.AddMinutes(3); letters.Clear(); attempts = 0;
            switch (command) {
                // With two or more questions the previous one is never repeated: with 3 questions
                // and previous 1, the offset is 1 or 2, giving 2 or 0.
                case "TRIVIA": var pair = trivia[triviaIndex = NextIndex(trivia.Length, triviaIndex)]; answer = pair.Answer; return pair.Question + " Reply with ANSWER followed by your answer.";
                case "NUMBER": answer = Random.Shared.Next(1, 51).ToString(); return "I'm thinking of a number from 1 to 50. Type GUESS followed by a number.";
                case "MASTERMIND": answer = string.Concat(Enumerable.Range(0, 4).Select(_ => Random.Shared.Next(1, 7))); return "Guess the four-digit code using digits 1 to 6. Digits can repeat. Example: GUESS 1234.";
                // LINGO draws only from the five-letter words, leaving out BRIDGE. HANGMAN and
                // SCRAMBLE use the whole list.
                default: var words = command == "LINGO" ? [.. Words.Where(word => word.Length == 5)] : Words; answer = words[Random.Shared.Next(words.Length)];
                    return command == "SCRAMBLE" ? "Unscramble " + Shuffle(answer) + ". Type GUESS followed by the word." : command == "LINGO" ? $"Find the five-letter word. It starts with {answer[0]}. Type GUESS followed by a word." : "Hangman: " + Mask() + ". Type GUESS followed by a letter or a word.";
            }
        }
        if (command is not ("ANSWER" or "GUESS")) return null;
        if (game == null) return "No game is running. Type GAMES.";
        if (game == "TRIVIA" && command != "ANSWER") return "For trivia, use ANSWER.";
        if (game != "TRIVIA" && command != "GUESS") return "For this game, use GUESS.";
        if (argument.Length == 0) return "Type " + command + " followed by your answer.";
        var guess = argument.Trim().ToUpperInvariant();
        // Any '|'-separated alternative matches case-insensitively and wins at once, so a
        // whole-word hangman guess is settled here.
        if (answer.Split('|').Any(value => value.Equals(guess, StringComparison.OrdinalIgnoreCase))) return Win(sender);
        switch (game) {
            // An unparsable or out-of-range number is rejected without using a guess.
            case "NUMBER": if (!int.TryParse(guess, out var number) || number is < 1 or > 50) return "Guess a number from 1 to 50."; return Attempt(number < int.Parse(answer) ? "Higher." : "Lower.", 10);
            case "MASTERMIND":
                if (guess.Length != 4 || guess.Any(c => c is < '1' or > '6')) return "Use four digits from 1 to 6.";
                var exact = guess.Zip(answer).Count(pair => pair.First == pair.Second);
                // Exact counts matching positions. Shared counts, for each digit, the smaller of
                // its counts in guess and answer. For answer 1123 and guess 1312 that is one exact
                // and shared 2+1+1=4, so 3 misplaced.
                var shared = "123456".Sum(c => Math.Min(guess.Count(g => g == c), answer.Count(a => a == c)));
                return Attempt($"{exact} exact, {shared - exact} correct digit(s) in another position.", 8);
            case "LINGO":
                if (guess.Length != 5 || !guess.All(char.IsAsciiLetter)) return "Use a five-letter word.";
                // Exact letters stay uppercase, letters found elsewhere in the answer become
                // lowercase, and others become a dash. Answer TIGER with guess TREES gives TreE-.
                var display = guess.Select((letter, i) => letter == answer[i] ? letter : answer.Contains(letter) ? char.ToLowerInvariant(letter) : '-');
                return Attempt(new string(display.ToArray()) + " (capitals are exact, lowercase letters are misplaced).", 6);
            case "HANGMAN":
                if (guess.Length == 1 && char.IsAsciiLetter(guess[0])) {
                    // A repeated letter or a correct letter costs no guess. Only a new wrong
                    // letter counts toward the seven, and revealing every letter wins.
                    if (!letters.Add(guess[0])) return Mask() + " - that letter was already tried.";
                    if (answer.All(letters.Contains)) return Win(sender);
                    return answer.Contains(guess[0]) ? Mask() : Attempt(Mask(), 7);
                }
                // A wrong whole word or any non-letter input uses one of the seven guesses.
                return Attempt(Mask(), 7);
            // TRIVIA and SCRAMBLE end up here, so a wrong answer costs one of eight tries.
            default: return Attempt("Try again.", 8);
        }
    }

    /// <summary>
    /// Hyphens and spaces are removed before matching, so "rock-paper-scissors" finds the RPS
    /// rules.
    /// </summary>
    private static string Rules(string name) => name.Trim().Replace("-", "").Replace(" ", "").ToUpperInvariant() switch {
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
    /// <summary>
    /// A name already on the board always scores, and a new one is added only while fewer than 200
    /// are held. Only the first alternative of the answer is shown.
    /// </summary>
    private string Win(string sender) { var name = Name(sender); if (score.ContainsKey(name) || score.Count < 200) score[name] = score.GetValueOrDefault(name) + 1; game = null; return $"Correct, {name}! The answer was {answer.Split('|')[0]}."; }
    /// <summary>
    /// The limit includes the last guess: with limit 7, the seventh counted miss makes attempts 7
    /// and ends the round.
    /// </summary>
    private string Attempt(string hint, int limit) => ++attempts < limit ? $"{hint} {limit - attempts} guesses left." : (game = null, "Round over. The answer was " + answer.Split('|')[0] + ".").Item2;
    /// <summary>
    /// Unguessed letters show as underscores, so PIANO with P and A tried gives "P _ A _ _".
    /// </summary>
    private string Mask() => string.Join(' ', answer.Select(c => letters.Contains(c) ? c : '_'));
    private static string Name(string sender) => ChatUsername.ScreenName(sender);
    private static int NextIndex(int length, int previous) => length == 1 ? 0 : previous >= 0 ? (previous + Random.Shared.Next(1, length)) % length : Random.Shared.Next(length);
    /// <summary>
    /// If shuffling leaves the word unchanged, its reversed letters are used instead.
    /// </summary>
    private static string Shuffle(string word) { var letters = word.ToCharArray(); Random.Shared.Shuffle(letters); var shuffled = new string(letters); return shuffled == word ? new string(letters.Reverse().ToArray()) : shuffled; }
    /// <summary>
    /// With rock 0, paper 1 and scissors 2, (player - bot + 3) % 3 is 0 for a draw and 1 when the
    /// player wins. Paper against rock gives 1.
    /// </summary>
    private static string RockPaperScissors(string argument) { string[] choices = ["rock", "paper", "scissors"]; int player = Array.IndexOf(choices, argument.ToLowerInvariant()); if (player < 0) return "Type RPS ROCK, RPS PAPER or RPS SCISSORS."; int bot = Random.Shared.Next(3); return "I picked " + choices[bot] + ". " + ((player - bot + 3) % 3 == 0 ? "Draw." : (player - bot + 3) % 3 == 1 ? "You win!" : "I win!"); }

    private static readonly string[] Words = ["BRIDGE", "CLOUD", "COMET", "DANCE", "FLUTE", "PIANO", "RADIO", "TIGER", "WATER"];
}
