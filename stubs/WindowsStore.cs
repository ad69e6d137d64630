// Stand-in for the Microsoft Store (Windows.Services.Store) and the app's package identity, which
// exist only on Windows. It is not the Store: it answers from stubs/catalogue.json, and it answers
// unpaid (a trial licence, no active add-on, purchases not made). Only a test's own call to the
// *ForTest members marks a product owned or lets a payment go through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Windows.ApplicationModel
{
    public class Package
    {
        /// <summary>The running app's package; null takes the identity away.</summary>
        public static Package Current { get; set; } = new Package { DisplayName = Windows.Services.Store.StoreContext.AppEntry().GetProperty("Title").GetString() };

        public string DisplayName { get; set; }
    }
}

namespace Windows.Services.Store
{
    public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError }

    public class StoreLicense
    {
        public bool IsActive { get; internal set; }
        public string SkuStoreId { get; internal set; }
    }

    public class StoreAppLicense
    {
        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; internal set; }
        public string ExtendedJsonData { get; internal set; }
        public bool IsTrial { get; internal set; }
        public DateTimeOffset ExpirationDate { get; internal set; }
    }

    public class StoreProduct
    {
        public string Title { get; internal set; }
        public bool IsInUserCollection { get; internal set; }
        public string ExtendedJsonData { get; internal set; }
    }

    public class StoreProductResult
    {
        public StoreProduct Product { get; internal set; }
    }

    public class StoreProductQueryResult
    {
        public IReadOnlyDictionary<string, StoreProduct> Products { get; internal set; }
    }

    public class StorePurchaseResult
    {
        public StorePurchaseStatus Status { get; internal set; }
        public Exception ExtendedError { get; internal set; }
    }

    public class StoreRateAndReviewResult
    {
        public string ExtendedJsonData { get; internal set; }
    }

    public class StoreContext : ClassLibrary1.IInitializeWithWindow
    {
        private static readonly JsonElement[] catalogue = JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "catalogue.json"))).RootElement.EnumerateArray().ToArray();
        private static readonly HashSet<string> owned = new HashSet<string>();

        /// <summary>Test hook: the next purchases are paid.</summary>
        public static bool PaymentSucceedsForTest;

        /// <summary>Test hook: the customer owns this product.</summary>
        public static void MarkOwnedForTest(string storeId) { lock (owned) owned.Add(storeId); }

        /// <summary>Test hook: back to the unpaid Store.</summary>
        public static void ResetForTest() { lock (owned) owned.Clear(); PaymentSucceedsForTest = false; }

        public static StoreContext GetDefault() => new StoreContext();

        // The stand-in shows no dialog, so it needs no owner window.
        public void Initialize(nint hwnd) { }

        internal static JsonElement AppEntry() => catalogue.First(entry => Kind(entry) == "Application");

        private static string Kind(JsonElement entry) => entry.GetProperty("ProductKind").GetString();

        private static string Id(JsonElement entry) => entry.GetProperty("StoreId").GetString();

        private static bool Owns(string storeId) { lock (owned) return owned.Contains(storeId); }

        private static StoreProduct Product(JsonElement entry) => new StoreProduct { Title = entry.GetProperty("Title").GetString(), IsInUserCollection = Owns(Id(entry)), ExtendedJsonData = entry.GetRawText() };

        public Task<StoreProductResult> GetStoreProductForCurrentAppAsync() => Task.FromResult(new StoreProductResult { Product = Product(AppEntry()) });

        public Task<StoreAppLicense> GetAppLicenseAsync()
        {
            var addOns = catalogue.Where(entry => Kind(entry) != "Application").ToDictionary(Id, entry => new StoreLicense { SkuStoreId = Id(entry), IsActive = Owns(Id(entry)) });
            var app = AppEntry();
            bool trial = !Owns(Id(app));
            // A trial runs 30 days from the app's acquisition; a bought app does not expire.
            var expires = trial ? DateTimeOffset.Parse(app.GetProperty("AcquiredDate").GetString()).AddDays(30) : DateTimeOffset.MaxValue;
            string json = JsonSerializer.Serialize(new { IsTrial = trial, ExpirationDate = expires, ActiveAddOns = addOns.Values.Where(l => l.IsActive).Select(l => l.SkuStoreId) });
            return Task.FromResult(new StoreAppLicense { AddOnLicenses = addOns, IsTrial = trial, ExpirationDate = expires, ExtendedJsonData = json });
        }

        public Task<StoreProductQueryResult> GetStoreProductsAsync(IEnumerable<string> productKinds, IEnumerable<string> storeIds)
        {
            var found = catalogue.Where(entry => productKinds.Contains(Kind(entry)) && storeIds.Contains(Id(entry)));
            return Task.FromResult(new StoreProductQueryResult { Products = found.ToDictionary(Id, Product) });
        }

        public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            var result = new StorePurchaseResult { Status = StorePurchaseStatus.NotPurchased };
            if (!catalogue.Any(entry => Id(entry) == storeId))
            {
                result.Status = StorePurchaseStatus.ServerError;
                result.ExtendedError = new ArgumentException("product " + storeId + " is not in the Store catalogue");
            }
            else if (Owns(storeId))
            {
                result.Status = StorePurchaseStatus.AlreadyPurchased;
            }
            else if (PaymentSucceedsForTest)
            {
                MarkOwnedForTest(storeId);
                result.Status = StorePurchaseStatus.Succeeded;
            }
            return Task.FromResult(result);
        }

        // The customer IDs stand in for a sign-in service: they are derived from the ticket and user.
        public Task<string> GetCustomerPurchaseIdAsync(string serviceTicket, string publisherUserId) => CustomerId("purchase", serviceTicket, publisherUserId);

        public Task<string> GetCustomerCollectionsIdAsync(string serviceTicket, string publisherUserId) => CustomerId("collections", serviceTicket, publisherUserId);

        private static Task<string> CustomerId(string scope, string serviceTicket, string publisherUserId)
        {
            if (string.IsNullOrEmpty(serviceTicket))
                return Task.FromException<string>(new ArgumentException("the service ticket is empty"));
            return Task.FromResult(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope + "\n" + serviceTicket + "\n" + publisherUserId))));
        }

        // Nobody is there to rate the app, so the dialog is closed unrated.
        public Task<StoreRateAndReviewResult> RequestRateAndReviewAppAsync() => Task.FromResult(new StoreRateAndReviewResult { ExtendedJsonData = "{\"status\":\"closed\",\"rated\":false}" });
    }

    public static class StoreTaskExtensions
    {
        /// <summary>The stand-in's calls are tasks already.</summary>
        public static Task<T> AsTask<T>(this Task<T> task) => task;
    }
}
