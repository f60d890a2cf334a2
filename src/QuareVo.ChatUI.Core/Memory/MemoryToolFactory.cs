/*
 * Wraps an IUserMemoryStore in three functions the model can call by name: remember_fact,
 * recall_facts and forget_fact. Each lambda captures the same store and returns a plain string,
 * which the model reads as the tool result. A fact the store rejects as sensitive comes back to
 * the model as an explanatory reply instead of an exception, so the conversation can go on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Memory;

/// <summary>
/// Builds the AI tools ("function calls") that let the model query and write to
/// local memory. The model decides when to call them based on the conversation —
/// see <c>SystemPrompts</c> for the instructions that tell it *when* to
/// remember and *what never* to store.
/// </summary>
public static class MemoryToolFactory
{
    /// <summary>
    /// Each call builds a new list of three tools bound to the given store; the name strings are
    /// how the model refers to them.
    /// </summary>
    public static IReadOnlyList<AITool> Create(IUserMemoryStore store)
    {
        var tools = new List<AITool>();

        tools.Add(AIFunctionFactory.Create(
            async ([Description("The fact to remember about the user, phrased as a standalone statement (e.g. 'Prefers dark mode').")] string fact,
                   [Description("Optional short category/tag to group the fact, e.g. 'preferences' or 'profile'.")] string? category = null,
                   CancellationToken cancellationToken = default) =>
            {
                // Only SensitiveDataException is caught here; any other failure from the store
                // propagates out of the function call.
                try
                {
                    var id = await store.AddFactAsync(fact, category, cancellationToken);
                    return $"Remembered (id {id}).";
                }
                catch (SensitiveDataException ex)
                {
                    // The reply tells the model what was rejected and what to say to the user, so
                    // it doesn't retry with the same text.
                    return $"Not stored — that looks like {ex.Reason}, and credentials are never saved to memory. " +
                           "Tell the user you won't remember secrets like passwords or API keys.";
                }
            },
            name: "remember_fact",
            description: "Persist a fact about the user to long-term memory so you can recall it in future conversations. " +
                         "Use when the user shares a durable preference, detail, or instruction. " +
                         "Never use this for passwords, API keys, or other secrets."));

        tools.Add(AIFunctionFactory.Create(
            async ([Description("Optional search text; omit to list everything currently remembered.")] string? query = null,
                   CancellationToken cancellationToken = default) =>
            {
                // A null query goes straight to the store; the SQLite store treats null or blank
                // as list everything.
                var facts = await store.SearchAsync(query, cancellationToken);
                if (facts.Count == 0)
                    return "No matching facts are stored.";

                // One line per fact, joined with newlines; for example id 3, category
                // "preferences", content "Prefers dark mode" gives "- (id 3, preferences) Prefers
                // dark mode", and a blank category drops the ", preferences" part.
                return string.Join("\n", facts.Select(f =>
                    $"- (id {f.Id}{(string.IsNullOrWhiteSpace(f.Category) ? "" : ", " + f.Category)}) {f.Content}"));
            },
            name: "recall_facts",
            description: "Look up facts previously remembered about the user. Optionally filter by a search term."));

        // The bool from DeleteFactAsync picks the reply: true when a row with that id was removed,
        // false when none matched.
        tools.Add(AIFunctionFactory.Create(
            async ([Description("The id of the fact to delete (from recall_facts).")] long id,
                   CancellationToken cancellationToken) =>
                await store.DeleteFactAsync(id, cancellationToken)
                    ? $"Forgot fact id {id}."
                    : $"No fact with id {id}.",
            name: "forget_fact",
            description: "Delete a previously remembered fact by its id. Use when the user asks you to forget something or a fact becomes outdated."));

        return tools;
    }
}
