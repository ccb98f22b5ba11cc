/*
 * JSON body of a summarize call: the skill name, the summary text and the length of the trimmed
 * input.
 */
using Dalsanix.Core.Object.Json;

namespace CupperStorm.Api.Models;

public class SummarizeResult : JsonObject
{
    public string Skill { get; set; } = "summarize";

    public string Summary { get; set; } = string.Empty;

    public int Length { get; set; }
}
