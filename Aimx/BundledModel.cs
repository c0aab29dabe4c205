/*
 * Gives offline answers by building a plain-text chat prompt from the past turns and an optional
 * guide excerpt, then running it through a LLamaSharp stateless executor. Callers use
 * BundledModel.AnswerAsync, which forwards to Runtime. SelfTestAsync checks that the model file
 * exists, asks one fixed question and fails on a blank answer. Runtime loads the weights once, on
 * first use, under a one-slot semaphore, so concurrent questions wait their turn instead of
 * running side by side.
 */
using System.Text;
using LLama;
using LLama.Common;

namespace Aimx;

/// <summary>
/// Answers with the offline open model that ModelDownload installs, running it on LLamaSharp. Only
/// the nested Runtime class touches LLamaSharp, so checking Available never loads that library.
/// </summary>
internal static class BundledModel
{
    /// <summary>
    /// Only checks that the file exists; it does not prove that the file loads.
    /// </summary>
    internal static bool Available => File.Exists(ModelDownload.ModelPath);

    internal static Task<string> AnswerAsync(string question, IReadOnlyList<Turn> history, Guide? guide, CancellationToken token) =>
        Runtime.AnswerAsync(question, history, guide, token);

    internal static async Task SelfTestAsync()
    {
        if (!Available) throw new FileNotFoundException("The offline AI is not installed.", ModelDownload.ModelPath);
        // With no history and no guide, the prompt is just the system line and one User line.
        var answer = await AnswerAsync("What is WinMX?", [], null, CancellationToken.None).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(answer)) throw new InvalidDataException("The offline AI gave no answer.");
        Console.WriteLine("PASS offline AI answered: " + answer);
    }

    private static class Runtime
    {
        /// <summary>
        /// A count of 1 serializes both the lazy load and inference, so the weights are never
        /// loaded twice.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static readonly ModelParams Parameters = new(ModelDownload.ModelPath) { ContextSize = 2048 };
        private static LLamaWeights? weights;

        /// <summary>
        /// The model loads on the first question and answers one question at a time.
        /// </summary>
        internal static async Task<string> AnswerAsync(string question, IReadOnlyList<Turn> history, Guide? guide, CancellationToken token)
        {
            await Gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // If LoadFromFile throws, weights stays null and the next question tries the load
                // again.
                weights ??= LLamaWeights.LoadFromFile(Parameters);
                var prompt = new StringBuilder("System: You are AIMX, a public WinMX chat helper. Respond in 2 short sentences. Use the supplied excerpt for WinMX support. Do not invent links.\n");
                // Any role other than "user" is labelled AIMX, so "assistant" turns read as the
                // bot's own lines.
                foreach (var turn in history) prompt.Append(turn.Role == "user" ? "User: " : "AIMX: ").Append(turn.Content).Append('\n');
                prompt.Append("User: ").Append(guide is null ? question : "Approved excerpt: " + guide.Summary + "\nQuestion: " + question).Append("\nAIMX:");
                var answer = new StringBuilder();
                // A new executor per question carries no state between calls. MaxTokens caps the
                // answer at 150 tokens, and the "User:" anti-prompt stops the model once it starts
                // writing the next user turn.
                await foreach (var text in new StatelessExecutor(weights, Parameters).InferAsync(prompt.ToString(), new InferenceParams { MaxTokens = 150, AntiPrompts = ["User:"] }, token).ConfigureAwait(false))
                    answer.Append(text);
                // Any "User:" left in the streamed text is removed. A whitespace-only result
                // becomes empty, which SelfTestAsync treats as a failure.
                return answer.ToString().Replace("User:", "").Trim();
            }
            finally { Gate.Release(); }
        }
    }
}
