/*
 * Adds no members, so it is a distinct type with exactly the IStorage contract.
 */
namespace GarreDex.interfaces
{
    public interface IGlobalStorage : IStorage
    {
    }
}
