/*
 * Holds the process-wide executor, built once on first use with SummarizeSkill as its only
 * registered command.
 */
namespace CupperStorm.Api.Skills;

public static class ServiceSkills
{
    private static CommandExecutor Build()
    {
        var exec = new CommandExecutor();
        exec.Register(new SummarizeSkill());
        return exec;
    }

    public static CommandExecutor Executor { get; } = Build();
}
