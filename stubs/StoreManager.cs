// Stand-in for the app store's billing, which is not rebuilt. It answers unpaid: a purchase is
// declined and a restore finds nothing. Every product is listed at the one price below. Only a
// test's own call (GrantForTest) can make it answer paid.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

public class StoreManager : MonoBehaviour
{
    const decimal Price = 4.99m;
    readonly HashSet<string> _paid = new HashSet<string>();

    public static StoreManager Instance { get; private set; }

    public bool Initialized { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        Initialize();
    }

    public void Initialize()
    {
        if (!Initialized)
        {
            Initialized = true;
            Debug.Log("Store initialized");
        }
    }

    internal void GrantForTest(string productId)
    {
        _paid.Add(productId);
    }

    public bool ProducAvailable(string productId)
    {
        return Initialized;
    }

    public string GetPrice(string productId)
    {
        return "$" + Price;
    }

    public void Purchase(string productId, Action<bool, Product, PurchaseFailureReason> callback)
    {
        Debug.Log("Purchase " + productId);
        if (_paid.Contains(productId))
            callback(true, Find(productId), PurchaseFailureReason.Unknown);
        else
            callback(false, Find(productId), PurchaseFailureReason.PaymentDeclined);
    }

    public void RestorePurchases(Action<bool, Product, PurchaseFailureReason> callback)
    {
        Debug.Log("Restore purchases");
        if (_paid.Count == 0)
            callback(false, null, PurchaseFailureReason.Unknown);
        foreach (var productId in _paid)
            callback(true, Find(productId), PurchaseFailureReason.Unknown);
    }

    public bool isSubscriptionActive(string productId)
    {
        return _paid.Contains(productId);
    }

    static Product Find(string productId)
    {
        return new Product
        {
            definition = new ProductDefinition { id = productId },
            metadata = new ProductMetadata { localizedPrice = Price, isoCurrencyCode = "USD" }
        };
    }
}
