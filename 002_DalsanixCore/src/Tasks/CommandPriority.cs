/*
 * Two command priority levels; High is declared first and so has the value 0.
 */
namespace Dalsanix.Core.Tasks;
public enum CommandPriority
{
    High,
    Normal,
}
