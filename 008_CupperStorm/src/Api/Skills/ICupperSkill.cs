/*
 * Contract for a named skill that turns string arguments into a JSON result object.
 */
using System.Collections.Generic;

namespace CupperStorm.Api.Skills;

public interface ICupperSkill
{
    string Name { get; }
    Dalsanix.Core.Object.Json.JsonObject Execute(IReadOnlyDictionary<string, string> args);
}
