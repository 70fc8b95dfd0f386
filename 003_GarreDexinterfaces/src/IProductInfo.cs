/*
 * Declares read-only product name, version string, language, SKU and MID, all strings.
 */
namespace GarreDex.interfaces
{
    public interface IProductInfo
    {
        public string ProductName { get; }

        public string ProductVersionString { get; }

        public string ProductLanguage { get; }

        public string Sku { get; }

        public string MID { get; }
    }
}
