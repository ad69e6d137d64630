/*
 * Each test calls RequestReview's static entry points against StoreContext, which answers from
 * catalogue.json. Results are read either from the lines the callback collects or by polling a
 * *Status function. The constructor and Dispose both call ResetForTest, so every test starts with
 * nothing owned and payments failing. WaitFor is the only waiting mechanism, and it gives up after
 * 10 seconds. Tests run serially because both the library and StoreContext keep static state.
 */
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.Services.Store;
using Xunit;

// The library keeps its state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClassLibrary1.Tests;

public class StoreJobsTests : IDisposable
{
    // Entries of stubs/catalogue.json.
    const string RemoveAds = "9NDURABLE001", Themes = "9NDURABLE002", Coins = "9NCONSUMABL1", TipJar = "9NUNMANAGED1";
    const string AcquiredDate = "2026-11-02T10:15:00Z";
    /// <summary>
    /// These separators split the productsStatus text into sections, and split a section into
    /// items.
    /// </summary>
    const string Section = "_SEPARATOR_SH3D_", Item = "_SEPARATOR_SH3DITEM_";

    /// <summary>
    /// The callback may run on another thread, so both writers and readers take a lock on this
    /// list.
    /// </summary>
    readonly List<(string value, bool hasData)> calls = new();

    public StoreJobsTests() => StoreContext.ResetForTest();

    public void Dispose() => StoreContext.ResetForTest();

    void Callback(string value, bool hasData) { lock (calls) calls.Add((value, hasData)); }

    static T WaitFor<T>(Func<T> read, Func<T, bool> done)
    {
        // On timeout WaitFor still returns the last value it read. The assertion then fails on
        // that value instead of hanging. For example, Poll returns "" when the status stays empty
        // for 10 s.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        T value;
        while (!done(value = read()) && DateTime.UtcNow < deadline) Thread.Sleep(20);
        return value;
    }

    static string Poll(Func<bool, string> status) => WaitFor(() => status(false), text => text != "");

    /// <summary>
    /// FirstOrDefault on a tuple list yields a default tuple whose value is null, so null means no
    /// matching callback has arrived yet.
    /// </summary>
    string CallbackLine(Func<(string value, bool hasData), bool> wanted) =>
        WaitFor(() => { lock (calls) return calls.FirstOrDefault(wanted).value; }, value => value != null);

    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    JsonElement Purchase(string id)
    {
        // Clearing the list first keeps an earlier data line from being taken as this purchase's
        // answer.
        lock (calls) calls.Clear();
        RequestReview.purchaseProduct(id, Callback);
        string result = CallbackLine(call => call.hasData);
        // The data line the callback receives is expected to match what purchaseStatus reports.
        Assert.Equal(result, RequestReview.purchaseStatus(false));
        return Json(result);
    }

    static JsonElement RestoreLicence(RequestReview.MyCallbackDelegate callback)
    {
        RequestReview.restoreLicense(callback);
        return Json(Poll(RequestReview.licenseStatus));
    }

    [Fact]
    public void ProductsGiveTheLicenceThenEachAddOnThenTheTrailingSections()
    {
        // Two IDs are joined with "|", and the second argument names "|" as their separator.
        RequestReview.getStoreProducts(RemoveAds + "|" + Coins, "|", Callback);
        var sections = Poll(RequestReview.productsStatus).Split(Section);

        // The four sections are the licence JSON, the product items, then "{}" and an empty tail.
        Assert.Equal(4, sections.Length);
        var licence = Json(sections[0]);
        Assert.Equal("False", licence.GetProperty("license_active").GetString());
        Assert.Equal("True", licence.GetProperty("license_is_trial").GetString());
        Assert.Equal(AcquiredDate, licence.GetProperty("license_acq_date").GetString());
        var items = sections[1].Split(Item);
        // Each item is followed by the Item separator, so the last split piece is empty and is
        // dropped with ..^1.
        Assert.Equal(new[] { RemoveAds, Coins }, items[..^1].Select(item => Json(item).GetProperty("StoreId").GetString()));
        Assert.Equal("", items[^1]);
        Assert.Equal(new[] { "{}", "" }, sections[2..]);
        // After the status has been read once, the test expects both kinds of read to come back
        // empty.
        Assert.Equal("", RequestReview.productsStatus(true));
        Assert.Equal("", RequestReview.productsStatus(false));
    }

    [Fact]
    public void ProductsAnswerBadInputAndLeaveOutOtherKinds()
    {
        RequestReview.getStoreProducts("", "|", Callback);
        Assert.Equal("ERROR: product_ids_was_empty", Poll(RequestReview.productsStatus));

        RequestReview.getStoreProducts(TipJar + "|" + Themes, "|", Callback);
        var items = Poll(RequestReview.productsStatus).Split(Section)[1];
        Assert.Contains(Themes, items);
        // Only Themes is expected back, even though TipJar's ID was requested too.
        Assert.DoesNotContain(TipJar, items);

        var package = Package.Current;
        // Package.Current is static, so the finally block must restore it or later tests would run
        // without an identity.
        Package.Current = null;
        try
        {
            RequestReview.getStoreProducts(Themes, "|", Callback);
            Assert.Equal("Package has not Identity. Terminating store query...", Poll(RequestReview.productsStatus));
        }
        finally
        {
            Package.Current = package;
        }
    }

    [Fact]
    public void PurchaseInTheUnpaidStoreIsNotMade()
    {
        Assert.Equal("not_purchased", Purchase(RemoveAds).GetProperty("error").GetString());
    }

    [Fact]
    public void PurchaseAnswersOwnedUnknownAndPaidProducts()
    {
        StoreContext.MarkOwnedForTest(RemoveAds);
        Assert.Equal("alreadypurchased", Purchase(RemoveAds).GetProperty("status").GetString());

        // The ArgumentException is never thrown, so its ToString is just the type name and the
        // message, with no stack trace.
        Assert.Equal("System.ArgumentException: product 9NNOTINSTORE is not in the Store catalogue", Purchase("9NNOTINSTORE").GetProperty("error").GetString());

        // With this flag set, RequestPurchaseAsync marks Themes owned and answers Succeeded.
        StoreContext.PaymentSucceedsForTest = true;
        Assert.Equal("success", Purchase(Themes).GetProperty("status").GetString());
    }

    static void CustomerIdComesFromTheTicket(Action<string, RequestReview.MyCallbackDelegate> request, Func<bool, string> status, string field)
    {
        request("ticket-1", (value, hasData) => { });
        var answer = Json(Poll(status));
        Assert.Equal("success", answer.GetProperty("status").GetString());
        // SHA256.HashData returns 32 bytes, and Convert.ToHexString writes them as 64 uppercase
        // hex characters.
        Assert.Matches("^[0-9A-F]{64}$", answer.GetProperty(field).GetString());

        request("", (value, hasData) => { });
        // CustomerId returns a faulted task for an empty ticket, and the status is expected to
        // report "error".
        Assert.Equal("error", Json(Poll(status)).GetProperty("status").GetString());
    }

    [Fact]
    public void PurchaseIdComesFromTheTicketAndAnEmptyTicketFails() =>
        CustomerIdComesFromTheTicket(RequestReview.getPurchaseId, RequestReview.purchaseIdStatus, "purchase_id");

    [Fact]
    public void CollectionsIdComesFromTheTicketAndAnEmptyTicketFails() =>
        CustomerIdComesFromTheTicket(RequestReview.getCollectionId, RequestReview.collectionIdStatus, "collection_id");

    [Fact]
    public void RestoredLicenceIsUnpaidUntilAnAddOnIsOwned()
    {
        var licence = RestoreLicence(Callback);
        Assert.Equal("False", licence.GetProperty("license_active").GetString());
        Assert.Equal(0, licence.GetProperty("license_product_ids").GetArrayLength());
        Assert.Equal(AcquiredDate, licence.GetProperty("license_acq_date").GetString());
        Assert.True(licence.GetProperty("HAS_DATA").GetBoolean());

        // A paid purchase drops the pending restore; the restore after it still answers.
        StoreContext.PaymentSucceedsForTest = true;
        Purchase(Themes);
        // The purchase left Themes owned, so the licence is now active and lists Themes first.
        licence = RestoreLicence(Callback);
        Assert.Equal("True", licence.GetProperty("license_active").GetString());
        Assert.Equal(Themes, licence.GetProperty("license_product_ids")[0].GetString());
    }

    [Fact]
    public async Task AppProductIsTheApplication()
    {
        // WaitAsync limits the wait to 10 s, so a task that never finishes fails the test instead
        // of blocking it.
        var result = await RequestReview.getAppStoreProduct(StoreContext.GetDefault(), Callback).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Application", Json(result.Product.ExtendedJsonData).GetProperty("ProductKind").GetString());
    }

    [Fact]
    public void RatingThroughTheApiReportsTheStoreAnswer()
    {
        RestoreLicence(Callback); // a call that makes the shared context
        RequestReview.requestReviewMethod(true, Callback);
        string rating = CallbackLine(call => call.value.StartsWith("Rating result: "));
        // The JSON starts after the prefix, and RequestRateAndReviewAppAsync always answers with
        // status "closed".
        Assert.Equal("closed", Json(rating["Rating result: ".Length..]).GetProperty("status").GetString());
    }

    static string LinkHandedToTheStoreApp(Action launch)
    {
        // A handler of the test's own, first on PATH, records the link it is handed.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var handler = Path.Combine(folder, "xdg-open");
        // The script writes the link to link.tmp and then renames it. WaitFor therefore sees
        // either no file or the whole link, never a partly written one.
        File.WriteAllText(handler, "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/link.tmp\" && mv \"$(dirname \"$0\")/link.tmp\" \"$(dirname \"$0\")/link\"\n");
        File.SetUnixFileMode(handler, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The folder goes first on PATH, with the Unix ":" separator, so this handler is found
        // before any installed one.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            launch();
            var link = Path.Combine(folder, "link");
            return WaitFor(() => File.Exists(link) ? File.ReadAllText(link).Trim() : null, text => text != null);
        }
        finally
        {
            // PATH is restored and the folder deleted even when launch or the wait fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ReviewByLinkOpensTheStoreReviewPage()
    {
        Assert.Equal("ms-windows-store://review/?ProductId=STORE_PRODUCT_ID", LinkHandedToTheStoreApp(() => RequestReview.requestReviewMethod(false, Callback)));
    }

    [Fact]
    public void AppDetailsOpenTheStoreProductPage()
    {
        Assert.Equal("ms-windows-store://pdp/?ProductId=STORE_PRODUCT_ID", LinkHandedToTheStoreApp(RequestReview.openAppDetailsMethod));
    }
}
