namespace GarreDex.interfaces
{
    public interface ILocalStorage : IStorage
    {
    }
}
