// Stand-in for the engine's in-app purchasing types (UnityEngine.Purchasing), which are not
// rebuilt: the product and failure reasons that the game reads from StoreManager.
namespace UnityEngine.Purchasing
{
    public enum PurchaseFailureReason
    {
        PurchasingUnavailable,
        ExistingPurchasePending,
        UserCancelled,
        PaymentDeclined,
        DuplicateTransaction,
        Unknown
    }

    public class ProductDefinition
    {
        public string id { get; set; }
    }

    public class ProductMetadata
    {
        public decimal localizedPrice { get; set; }
        public string isoCurrencyCode { get; set; }
    }

    public class Product
    {
        public ProductDefinition definition { get; set; }
        public ProductMetadata metadata { get; set; }
    }
}
