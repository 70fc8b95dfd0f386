/*
 * Plain settings holders: ProductInfoSettings is bound from the "ProductInfo" section and
 * Identifiers from "Identifiers", neither with unknown-key checks, and CCTRestClient sends
 * TenantId as a request header.
 */
namespace ATCore.Components.Licensing
{
    public class ProductInfoSettings
    {
        public int PMVID { get; set; }
        public int XSKU { get; set; }
        public string SKUm { get; set; }
        public string SKUp { get; set; }
        public int PID { get; set; }
        public int PUID { get; set; }
        public string SchCat { get; set; }
        public string SchVer { get; set; }
        public string ClientData { get; set; }
        public string TenantId { get; set; }
    }

    public class Identifiers
    {
        public string MID { get; set; }
    }
}
