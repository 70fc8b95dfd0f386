/*
 * Declares parameterless Check and Install update steps that return nothing.
 */
namespace GarreDex.interfaces
{
    public interface IProductUpdateService
    {
        void Check();

        void Install();
    }
}
