/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Dalsanix.Core.DI;

public class Service
{
    public Service() { }
}
