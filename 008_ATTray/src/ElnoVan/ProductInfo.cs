/*
 * Serves product details from injected configuration, looked up again on each property read, plus
 * the calling thread's two-letter culture language.
 */
using Microsoft.Extensions.Configuration;
using GarreDex.interfaces;

namespace ElnoVan
{
  public class ProductInfo : IProductInfo
  {
    private readonly IConfiguration _configuration;

    public ProductInfo(IConfiguration configuration)
    {
      _configuration = configuration;

    }

    public string ProductName { get { return _configuration["PRODUCTNAME"]; } }

    public string ProductVersionString{ get { return _configuration["PRODUCTVERSION"]; } }

    /// <summary>
    /// Nested key SKUm in section ProductInfo; a missing key returns null.
    /// </summary>
    public string Sku { get { return _configuration["ProductInfo:SKUm"]; } }

    /// <summary>
    /// Comes from the calling thread's culture, not configuration, so it may vary per thread.
    /// </summary>
    public string ProductLanguage { get { return System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName; } }

    public string MID => _configuration["Identifiers:MID"];
  }
}
