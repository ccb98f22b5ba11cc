/*
 * Produces a placeholder summary from the trimmed input, cut to at most 40 characters and marked
 * as a dummy.
 */
using CupperStorm.Api.Models;
using System;
using System.Collections.Generic;

namespace CupperStorm.Api.Skills;

public sealed class SummarizeSkill : ICupperSkill
{
    public string Name => "summarize";

    public Dalsanix.Core.Object.Json.JsonObject Execute(IReadOnlyDictionary<string, string> args)
    {
        // A missing or null "text" argument becomes empty, which yields the no-body message and a
        // Length of 0.
        var text = (args.TryGetValue("text", out var v) ? v : null) ?? string.Empty;
        var trimmed = text.Trim();
        // For example, 100 trimmed characters give the first 40 plus "…" and a Length of 100; 40
        // or fewer characters are kept whole.
        var head = trimmed.Length <= 40 ? trimmed : trimmed[..40] + "…";
        return new SummarizeResult
        {
            Skill = Name
            , Summary = trimmed.Length == 0 ? "(本文がありません)" : $"{head}（ダミー要約）"
            , Length = trimmed.Length
        };
    }
}
