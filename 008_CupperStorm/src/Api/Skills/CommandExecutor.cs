/*
 * Maps skill names to ICupperSkill instances and runs one by name, passing the string arguments
 * through unchanged.
 */
using System;
using System.Collections.Generic;

namespace CupperStorm.Api.Skills;

public sealed class CommandExecutor
{
    /// <summary>
    /// Lookup ignores case, so "Summarize" finds the skill registered as "summarize"; Register
    /// replaces any skill already stored under the same name.
    /// </summary>
    private readonly Dictionary<string, ICupperSkill> _skills = new(StringComparer.OrdinalIgnoreCase);

    public void Register(ICupperSkill skill) => _skills[skill.Name] = skill;

    public IReadOnlyCollection<string> Commands => _skills.Keys;

    public bool TryGet(string name, out ICupperSkill skill) => _skills.TryGetValue(name, out skill!);

    public Dalsanix.Core.Object.Json.JsonObject Execute(string name, IReadOnlyDictionary<string, string> args)
    {
        // Unknown names throw KeyNotFoundException, which the summarize handler catches and
        // reports as a failure.
        if (!_skills.TryGetValue(name, out var skill)) {
            throw new KeyNotFoundException($"未知のコマンドです: {name}");
        }

        return skill.Execute(args);
    }
}
