// The host's part, for trying the library: it reads one call a line from standard input and
// makes them all in one process, as a host does, until input ends. It sets nothing in the
// stand-in Store, which answers unpaid.
using System;
using System.Threading;
using ClassLibrary1;
using Windows.Services.Store;

RequestReview.MyCallbackDelegate callback = (value, hasData) => Console.WriteLine((hasData ? "result: " : "log: ") + value);

// Polls the call's *Status until it is not empty, for 15 s at most, and prints it.
static void PrintStatus(Func<bool, string> status)
{
    var deadline = DateTime.UtcNow.AddSeconds(15);
    string text;
    while ((text = status(false)) == "" && DateTime.UtcNow < deadline) Thread.Sleep(50);
    Console.WriteLine("status: " + (text == "" ? "(none within 15 s)" : text));
}

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // A missing argument goes on as an empty string, for the library's own checks to answer.
    string Arg(int i) => i < words.Length ? words[i] : "";
    Console.WriteLine("> " + line);
    switch (words[0])
    {
        case "products": RequestReview.getStoreProducts(Arg(1), Arg(2), callback); PrintStatus(RequestReview.productsStatus); break;
        case "purchase": RequestReview.purchaseProduct(Arg(1), callback); PrintStatus(RequestReview.purchaseStatus); break;
        case "purchase-id": RequestReview.getPurchaseId(Arg(1), callback); PrintStatus(RequestReview.purchaseIdStatus); break;
        case "collections-id": RequestReview.getCollectionId(Arg(1), callback); PrintStatus(RequestReview.collectionIdStatus); break;
        case "license": RequestReview.restoreLicense(callback); PrintStatus(RequestReview.licenseStatus); break;
        case "app-product":
            var appProduct = RequestReview.getAppStoreProduct(StoreContext.GetDefault(), callback).Result;
            Console.WriteLine("app product: " + (appProduct?.Product?.ExtendedJsonData ?? "null"));
            break;
        case "review": RequestReview.requestReviewMethod(Arg(1) == "api", callback); break;
        case "details": RequestReview.openAppDetailsMethod(); break;
        default: Console.WriteLine("unknown call: " + words[0]); break;
    }
}
