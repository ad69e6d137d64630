/*
 * Wraps Windows Store StoreContext calls for a native host: reading the app license and its
 * add-ons, querying add-on products, purchasing, getting customer purchase and collection IDs, and
 * opening review or product pages. Each operation sends progress text through callback(text,
 * false) and its final payload through callback(text, true). It also stores that payload in a
 * static string, which the matching *Status(reset) method returns, so the host can poll instead of
 * waiting for the callback. Every operation except the review and details methods gets a new
 * StoreContext, initializes it with the process's main window handle and stores it in
 * globalStoreContext. requestReviewMethod only reuses that stored context. Purchase, license,
 * purchase-ID and collection-ID requests each keep a CancellationTokenSource, and starting a newer
 * request of the same kind cancels the older one's continuation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Windows.Services.Store;


namespace ClassLibrary1
{
    
    
    /// <summary>
    /// All members are static, so every caller in the process shares one set of contexts, tasks,
    /// cached results and cancellation sources.
    /// </summary>
    public class RequestReview
    {
        /// <summary>
        /// Replaced by each operation that creates a context; requestReviewMethod with useApi reads
        /// it without assigning it, so it depends on an earlier operation having set it.
        /// </summary>
        public static StoreContext globalStoreContext;
        /// <summary>
        /// Each of these task fields holds the most recently started request of its kind and is
        /// overwritten when another request of that kind starts.
        /// </summary>
        public static Task<StoreAppLicense> licenseTask;
        public static Task<StorePurchaseResult> purchaseTask;
        public static Task<string> purchaseIdTask;
        public static Task<string> collectionIdTask;

        /// <summary>
        /// Each cached result is set to "" when its operation starts and to the final payload when
        /// it ends, so "" means the result is still pending or was cleared by reset.
        /// </summary>
        public static string oldPurchaseResult = ""; //must cache cannot reload from same scope twice
        public static string oldLicenseResult = ""; //must cache cannot reload from same scope twice
        public static string oldProductsResult = ""; //must cache cannot reload from same scope twice
        public static string oldPurchaseIdResult = ""; //must cache cannot reload from same scope twice
        public static string oldCollectionIdResult = ""; //must cache cannot reload from same scope twice

        /// <summary>
        /// One source per asynchronous operation kind; its token is checked by that kind's
        /// continuation to drop results from a superseded request.
        /// </summary>
        private static CancellationTokenSource purchaseCTS;
        private static CancellationTokenSource licenseCTS;
        private static CancellationTokenSource purchaseIdCTS;
        private static CancellationTokenSource collectionIdCTS;

        /// <summary>
        /// Races the current-app product request against a 5000 ms delay and returns the
        /// StoreProductResult, or null on timeout or error; both callers treat null as "no
        /// acquisition date".
        /// </summary>
        public static async Task<StoreProductResult> getAppStoreProduct(StoreContext storeContext, MyCallbackDelegate callback)
        {
            int ms = 5000;
            Task<StoreProductResult> task = storeContext.GetStoreProductForCurrentAppAsync().AsTask();
            try
            {
                // WhenAny completes with whichever finishes first: a store reply after 1200 ms
                // returns the product, while one still pending at 5000 ms makes the delay win and
                // the method falls through to return null without cancelling the store request.
                var completedTask = await Task.WhenAny(task, Task.Delay(ms));
                if (completedTask == task)
                {
                    // Awaiting the finished task rethrows a store failure here, which the catch
                    // below reports.
                    await task;
                    if (task.IsCompleted)
                    {
                        callback("C# app product request completed: "+task.Result.Product, false);
                        return task.Result;
                    }
                    else
                    {
                        callback("C# app product was not fetched while timeout!", false);
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                // After an exception the method continues past the catch, so the host receives
                // both this message and the generic null message below.
                callback("C# app product request exception: " + e.Message, false);
            }
            // Reached on timeout or after an exception.
            callback("C# app product error while getting, returning null!", false);
            return null;
        }

        /// <summary>
        /// Returns the cached products payload; with reset true it clears the cache first and
        /// therefore returns "".
        /// </summary>
        public static string productsStatus(bool reset)
        {
            if (reset)
            {
                oldProductsResult = "";
            }
            
            return oldProductsResult;
        }

        /// <summary>
        /// async void, so the caller cannot await it; the outcome arrives only through callback and
        /// oldProductsResult, and any exception thrown inside the try, even after an await, is
        /// caught and reported as "ERROR: ...".
        /// </summary>
        public static async void getStoreProducts(string splittedProductsIds, string idsDelimiter, MyCallbackDelegate callback)
        {
            // Cleared at the start so a poller sees "" while the query is running.
            oldProductsResult = "";

            try
            {

                // Reports the package display name, or stores a message and stops; that early exit
                // calls back with hasData false even though the message is cached.
                if (Windows.ApplicationModel.Package.Current != null)
                {
                    callback("Package has Identity: " + Windows.ApplicationModel.Package.Current.DisplayName, false);
                }
                else
                {
                    oldProductsResult = "Package has not Identity. Terminating store query...";
                    callback(oldProductsResult, false);
                    return;
                }

                // An empty ID string is rejected before any store call is made.
                if (splittedProductsIds.Length == 0)
                {
                    oldProductsResult = "ERROR: product_ids_was_empty";
                    callback(oldProductsResult, true);
                    return;
                }

                // StringSplitOptions.None keeps empty entries: "a||b" split on "|" gives "a", "",
                // "b".
                var productIds = splittedProductsIds.Split(new[] { idsDelimiter }, StringSplitOptions.None).ToList();
                if (productIds.Count == 0)
                {
                    oldProductsResult = "ERROR: cannot_split_product_ids";
                    callback(oldProductsResult, true);
                    return;
                }


                // A fresh default context is bound to the main window handle through
                // IInitializeWithWindow, which gives store UI an owner window in a desktop
                // process.
                globalStoreContext = StoreContext.GetDefault();
                ((IInitializeWithWindow)(object)globalStoreContext).Initialize(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
                callback("C# storecontext init done...", false);
                // These delimiters separate the top-level sections and the individual product
                // entries in the string returned to the host.
                string sectionDelimiter = "_SEPARATOR_SH3D_";
                string itemDelimiter = "_SEPARATOR_SH3DITEM_";
                string returnString = "";

                // A timeout or error only means no acquisition date is added; the license and
                // product sections are still built.
                StoreProductResult appProduct = await getAppStoreProduct(globalStoreContext, callback);
                if (appProduct == null || appProduct.Product == null)
                {
                    callback("C# app product == null or linked == null", false);
                }

                // The license is awaited directly, without the 5-second limit used for the
                // product.
                var license = await globalStoreContext.GetAppLicenseAsync();
                callback("C# app license AddOns for store -> " + license.AddOnLicenses.Count, false);

                if (license != null)
                {
                    callback("C# app license != null " + license.ExtendedJsonData, false);
                    //store license active add-ons
                    bool isAnyAddOnActive = false;
                    var activeAddOnsList = new List<string>();
                    // Collects the SkuStoreId of each active add-on license; isAnyAddOnActive is
                    // true if at least one is active.
                    foreach (var item in license.AddOnLicenses.Values)
                    {
                        callback("C# app ADD-ON -> " + item.IsActive + " storeId: " + item.SkuStoreId, false);
                        if (item.IsActive)
                        {
                            isAnyAddOnActive = true;
                            activeAddOnsList.Add(item.SkuStoreId);
                        }
                    }

                    //concat result
                    string concatAddOns = "";
                    if (activeAddOnsList.Count > 0)
                    {
                        // Builds the body of a JSON array: ids a and b become "a","b", and an
                        // empty list leaves "" so the output is [].
                        concatAddOns = "\"" + string.Join("\",\"", activeAddOnsList) + "\"";
                    }

                    //build license product info
                    string acquisitionDate = "";
                    string target = "AcquiredDate";
                    if (appProduct != null)    
                    { 
                        if (appProduct.Product != null)
                        {
                            if (appProduct.Product.ExtendedJsonData != null)
                            {
                                callback("C# app product != null " + appProduct.Product.ExtendedJsonData, false);
                                if (appProduct.Product.ExtendedJsonData.Contains(target))
                                {
                                    callback("C# app product found acquistion date " + acquisitionDate, false);
                                    // Matches "AcquiredDate" followed by a colon and then either a
                                    // quoted value, taken lazily up to the next quote, or a bare
                                    // token ending at a comma, brace or whitespace:
                                    // "AcquiredDate": "x" gives x and "AcquiredDate":123, gives
                                    // 123.
                                    string pattern = "\"" + System.Text.RegularExpressions.Regex.Escape(target) + "\"\\s*:\\s*(\"(?<value>.*?)\"|(?<value>[^,}\\s]+))";
                                    var match = System.Text.RegularExpressions.Regex.Match(appProduct.Product.ExtendedJsonData, pattern);
                                    if (match.Success)
                                        acquisitionDate = match.Groups["value"].Value;
                                }
                            }
                        }
                    }

                    // Booleans are written through bool.ToString inside quotes, giving "True" or
                    // "False"; ExpirationDate uses default DateTimeOffset formatting;
                    // license_acq_date appears only when the regex found a value; the section ends
                    // with sectionDelimiter.
                    returnString += "{\"license_active\":\"" + isAnyAddOnActive + "\", \"license_is_trial\":\"" + license.IsTrial + "\", \"license_product_ids\": [" + concatAddOns + "], \"license_exp_date\":\"" + license.ExpirationDate + "\"" + ((acquisitionDate != "")?", \"license_acq_date\":\"" + acquisitionDate+ "\"": "")+"}" + sectionDelimiter;
                }
                else
                {
                    callback("C# not found app license! ", false);
                    returnString += license.ExtendedJsonData + sectionDelimiter;
                }

                callback("C# fetching store products ", false);

                // Only products of these two kinds are returned, and only those whose IDs are in
                // productIds.
                List<string> productKinds = new List<string> { "Durable","Consumable"};

                callback("C# store products kinds -> " + productKinds, false);

                StoreProductQueryResult queryResult = await globalStoreContext.GetStoreProductsAsync(productKinds, productIds);

                callback("C# app store products -> " + queryResult.Products.Count, false);

                foreach (var item in queryResult.Products.Values)
                {

                    callback("C# available product title -> " + item.Title, false);
                    callback("C# available product is in user collection -> " + item.IsInUserCollection, false);
                    callback("C# available product json -> " + item.ExtendedJsonData, false);
                    // Each product's ExtendedJsonData is followed by itemDelimiter, so the last
                    // item also ends with one.
                    returnString += item.ExtendedJsonData + itemDelimiter;
                }

                //fallback seguro para o JS (quando não houver nenhum produto por algum motivo), o JS estava a crashar
                returnString += sectionDelimiter;
                returnString += "{}" + sectionDelimiter; //fallback seguro para o JS (quando não houver nenhum produto por algum motivo), o JS estava a crashar


                // With one product P, license section L, section delimiter S and item delimiter I,
                // the final string is L S P I S {} S.
                oldProductsResult = returnString;
                // hasData true marks this as the final payload for the host.
                callback(returnString, true);

            }
            catch (Exception e)
            {
                // Any exception replaces the cached result with "ERROR: " plus the message and
                // sends it as the final payload.
                oldProductsResult = "ERROR: " + e.Message;
                callback(oldProductsResult, true);
            }
        }

        /// <summary>
        /// Returns the cached purchase payload; with reset true it clears the cache first and
        /// returns "".
        /// </summary>
        public static string purchaseStatus(bool reset)
        {
            if (reset)
            {
                oldPurchaseResult = "";
            }
            return oldPurchaseResult;
        }

        /// <summary>
        /// Returns immediately after starting RequestPurchaseAsync; the outcome is handled in a
        /// thread-pool continuation that writes oldPurchaseResult and calls back with hasData true.
        /// </summary>
        public static void purchaseProduct(string id, MyCallbackDelegate callback)
        {
            oldPurchaseResult = "";
            callback("C# purchasingProduct...", false);
            try
            {
                // Cancelling the old source cancels its continuation if it has not started yet, so
                // an earlier purchase's outcome is dropped; the earlier store request itself is
                // not given the token.
                if (purchaseCTS != null)
                {
                    purchaseCTS.Cancel();
                    purchaseCTS.Dispose();
                }
                // A license restore in flight is also cancelled and its source cleared, so
                // restoreLicense's later check skips a disposed source.
                if (licenseCTS != null)
                {
                    licenseCTS.Cancel();
                    licenseCTS.Dispose();
                    licenseCTS = null;
                }


                purchaseCTS = new CancellationTokenSource();
                var token = purchaseCTS.Token;

                globalStoreContext = StoreContext.GetDefault();
                ((IInitializeWithWindow)(object)globalStoreContext).Initialize(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
                // AsTask turns the WinRT async operation into a Task so ContinueWith can be
                // attached.
                purchaseTask = globalStoreContext.RequestPurchaseAsync(id).AsTask();

                purchaseTask.ContinueWith(task =>
                {

                    // This is written before the cancellation check, so a superseded continuation
                    // that has already started still leaves this text in the cache.
                    oldPurchaseResult = "task terminated";

                    // A newer purchase request has replaced this one, so its result is not
                    // reported.
                    if (token.IsCancellationRequested) return;

                    if (task.IsFaulted)
                    {
                        // GetBaseException takes the innermost exception's message, prefixed with
                        // task_fail_.
                        oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"task_fail_" + task.Exception?.GetBaseException().Message + "\" , \"HAS_DATA\" : true }";
                        callback(oldPurchaseResult, true);
                        return;
                    }
                    if (task.IsCanceled)
                    {
                        oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"task_purchase_canceled\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }


                    // Reading Result is reached only after the faulted and cancelled cases have
                    // returned.
                    var purchaseResult = task.Result;

                    if (token.IsCancellationRequested) return;

                    if (purchaseResult == null)
                    {
                        oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"dialog_canceled\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    callback("C# requestPurchase completed: " + purchaseResult + " status: " + purchaseResult.Status, false);

                    // Status mapping: Succeeded gives success, AlreadyPurchased gives
                    // alreadypurchased, NotPurchased and NetworkError give named errors; any other
                    // status uses ExtendedError's text if present, otherwise generic_error.
                    if (purchaseResult.Status == StorePurchaseStatus.Succeeded)
                    {

                        oldPurchaseResult = "{ \"status\" : \"success\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }
                    if (purchaseResult.Status == StorePurchaseStatus.AlreadyPurchased)
                    {

                        oldPurchaseResult = "{ \"status\" : \"alreadypurchased\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }
                    if (purchaseResult.Status == StorePurchaseStatus.NotPurchased)
                    {
                        // When ExtendedError is null, ?.ToString() yields null, which concatenates
                        // as "", so error_extended is empty.
                        oldPurchaseResult = "{ \"status\" : \"error\", \"error\" : \"not_purchased\" ,\"error_extended\":\"" + purchaseResult.ExtendedError?.ToString() + "\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }
                    if (purchaseResult.Status == StorePurchaseStatus.NetworkError)
                    {

                        oldPurchaseResult = "{ \"status\" : \"error\", \"error\" : \"network_error\" , \"error_extended\":\"" + purchaseResult.ExtendedError?.ToString() + "\" , \"HAS_DATA\" : true}";
                        callback(oldPurchaseResult, true);
                        return;
                    }
                    if (purchaseResult.ExtendedError != null)
                    {

                        oldPurchaseResult = "{ \"status\": \"error\", \"error\":\"" + purchaseResult.ExtendedError?.ToString() + "\" , \"HAS_DATA\" : true }";
                        callback(oldPurchaseResult, true);
                        return;
                    }

                    oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"generic_error\" , \"HAS_DATA\" : true}";
                    callback(oldPurchaseResult, true);
                    return;



                }, token);
            }
            catch (Exception e)
            {
                // Catches only failures raised before the continuation is attached, such as
                // context creation, window initialization or starting the request.
                oldPurchaseResult = "{ \"status\" : \"error\" , \"error\":\"" + e.Message + "\" , \"HAS_DATA\" : true}";
                callback(oldPurchaseResult, true);
            }
        }

        /// <summary>
        /// Returns the cached purchase-ID payload; reset true clears it first.
        /// </summary>
        public static string purchaseIdStatus(bool reset)
        {
            if (reset)
            {
                oldPurchaseIdResult = "";
            }
            return oldPurchaseIdResult;
        }

        /// <summary>
        /// Passes accessToken as the service ticket and the literal "STORE_PRODUCT_ID" as the
        /// publisher user ID argument, then reports the ID from a continuation.
        /// </summary>
        public static void getPurchaseId(string accessToken, MyCallbackDelegate callback)
        {
            oldPurchaseIdResult = "";
            callback("C# getting purchase id...", false);
            try
            {
                // A still-pending continuation of the earlier purchase-ID request is cancelled so
                // it cannot overwrite this request's result.
                if (purchaseIdCTS != null)
                {
                    purchaseIdCTS.Cancel();
                    purchaseIdCTS.Dispose();
                }


                purchaseIdCTS = new CancellationTokenSource();
                var token = purchaseIdCTS.Token;

                globalStoreContext = StoreContext.GetDefault();
                ((IInitializeWithWindow)(object)globalStoreContext).Initialize(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
                purchaseIdTask = globalStoreContext.GetCustomerPurchaseIdAsync(accessToken, "STORE_PRODUCT_ID").AsTask();

                purchaseIdTask.ContinueWith(task =>
                {

                    if (token.IsCancellationRequested) return;
                    if (task.IsFaulted)
                    {
                        // The cached copy includes HAS_DATA while the callback payload omits it;
                        // the two strings differ in every branch of this method.
                        oldPurchaseIdResult = "{ \"status\" : \"error\" , \"error\":\"" + task.Exception.Message + "\", \"HAS_DATA\" : true}";
                        callback("{ \"status\" : \"error\" , \"error\":\"" + task.Exception.Message + "\"}", true);
                        return;
                    }
                    if (task.IsCanceled)
                    {
                        oldPurchaseIdResult = "{ \"status\" : \"error\" , \"error\":\"canceled\", \"HAS_DATA\" : true}";
                        callback("{ \"status\" : \"error\" , \"error\":\"canceled\"}", true);
                        return;
                    }

                    var purchaseId = task.Result;

                    // The returned ID is concatenated directly into purchase_id.
                    oldPurchaseIdResult = "{ \"status\" : \"success\" , \"purchase_id\":\"" + purchaseId + "\", \"HAS_DATA\" : true}";
                    callback("{ \"status\" : \"success\" , \"purchase_id\":\"" + purchaseId + "\"}", true);
                    return;

                }, token);
            }
            catch (Exception e)
            {
                // The cache keeps the exception message, but the callback sends only
                // generic_error.
                oldPurchaseIdResult = "{ \"status\" : \"error\" , \"error\":\"" + e.Message + "\" , \"HAS_DATA\" : true}";
                callback("{ \"status\" : \"error\" , \"error\":\"generic_error\"}", true);
            }
        }

        /// <summary>
        /// Returns the cached collection-ID payload; reset true clears it first.
        /// </summary>
        public static string collectionIdStatus(bool reset)
        {
            if (reset)
            {
                oldCollectionIdResult = "";
            }
            return oldCollectionIdResult;
        }

        /// <summary>
        /// Works like getPurchaseId, but calls GetCustomerCollectionsIdAsync and reports
        /// collection_id.
        /// </summary>
        public static void getCollectionId(string accessToken, MyCallbackDelegate callback)
        {
            oldCollectionIdResult = "";
            callback("C# getting collection id...", false);
            try
            {
                // Supersedes an earlier collection-ID continuation that has not run yet.
                if (collectionIdCTS != null)
                {
                    collectionIdCTS.Cancel();
                    collectionIdCTS.Dispose();
                }


                collectionIdCTS = new CancellationTokenSource();
                var token = collectionIdCTS.Token;

                globalStoreContext = StoreContext.GetDefault();
                ((IInitializeWithWindow)(object)globalStoreContext).Initialize(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
                collectionIdTask = globalStoreContext.GetCustomerCollectionsIdAsync(accessToken, "STORE_PRODUCT_ID").AsTask();

                collectionIdTask.ContinueWith(task =>
                {

                    if (token.IsCancellationRequested) return;
                    if (task.IsFaulted)
                    {
                        oldCollectionIdResult = "{ \"status\" : \"error\" , \"error\":\"" + task.Exception.Message + "\", \"HAS_DATA\" : true}";
                        callback("{ \"status\" : \"error\" , \"error\":\"" + task.Exception.Message + "\"}", true);
                        return;
                    }
                    if (task.IsCanceled)
                    {
                        oldCollectionIdResult = "{ \"status\" : \"error\" , \"error\":\"canceled\", \"HAS_DATA\" : true}";
                        callback("{ \"status\" : \"error\" , \"error\":\"canceled\"}", true);
                        return;
                    }

                    var collectionId = task.Result;

                    // The returned ID is concatenated directly into collection_id.
                    oldCollectionIdResult = "{ \"status\" : \"success\" , \"collection_id\":\"" + collectionId + "\", \"HAS_DATA\" : true}";
                    callback("{ \"status\" : \"success\" , \"collection_id\":\"" + collectionId + "\"}", true);
                    return;

                }, token);
            }
            catch (Exception e)
            {
                // As in getPurchaseId, the cache keeps e.Message while the host is sent
                // generic_error.
                oldCollectionIdResult = "{ \"status\" : \"error\" , \"error\":\"" + e.Message + "\" , \"HAS_DATA\" : true}";
                callback("{ \"status\" : \"error\" , \"error\":\"generic_error\"}", true);
            }
        }

        /// <summary>
        /// Returns the cached license payload; reset true clears it first.
        /// </summary>
        public static string licenseStatus(bool reset)
        {
            if (reset)
            {
                oldLicenseResult = "";
            }
            return oldLicenseResult;
        }

        /// <summary>
        /// Reads the app license asynchronously, builds the same license fields as getStoreProducts
        /// plus HAS_DATA, and reports them from the continuation.
        /// </summary>
        public static void restoreLicense(MyCallbackDelegate callback)
        {
            oldLicenseResult = "";
            callback("C# restoring License...", false);
            try
            {

                if (licenseCTS != null)
                {
                    licenseCTS.Cancel();
                    licenseCTS.Dispose();
                }
                // purchaseProduct may cancel this source while the restore is in flight.
                licenseCTS = new CancellationTokenSource();
                var token = licenseCTS.Token;

                globalStoreContext = StoreContext.GetDefault();
                ((IInitializeWithWindow)(object)globalStoreContext).Initialize(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
                licenseTask = globalStoreContext.GetAppLicenseAsync().AsTask();

                // No token is passed to ContinueWith, so this continuation always starts;
                // cancellation is checked only at its top, before the product lookup that can take
                // up to 5 seconds.
                licenseTask.ContinueWith(async task =>
                {

                    // A newer restore, or a purchase, has superseded this one.
                    if (token.IsCancellationRequested) return;
                    if (task.IsFaulted)
                    {
                        oldLicenseResult = "{ \"status\" : \"error\" , \"error\":\"" + task.Exception.Message + "\", \"HAS_DATA\" : true}";
                        callback("{ \"status\" : \"error\" , \"error\":\"" + task.Exception.Message + "\"}", true);
                        return;
                    }
                    if (task.IsCanceled)
                    {
                        oldLicenseResult = "{ \"status\" : \"error\" , \"error\":\"canceled\", \"HAS_DATA\" : true}";
                        callback("{ \"status\" : \"error\" , \"error\":\"canceled\"}", true);
                        return;
                    }
                    var license = task.Result;

                    callback("C# app license for store -> " + license.AddOnLicenses.Count, false);

                    if (license != null)
                    {
                        //store license active add-ons
                        bool isAnyAddOnActive = false;
                        var activeAddOnsList = new List<string>();
                        // Same active add-on collection as in getStoreProducts.
                        foreach (var item in license.AddOnLicenses.Values)
                        {
                            callback("C# app ADD-ON -> " + item.IsActive + " storeId: " + item.SkuStoreId, false);
                            if (item.IsActive)
                            {
                                isAnyAddOnActive = true;
                                activeAddOnsList.Add(item.SkuStoreId);
                            }
                        }

                        //concat result
                        string concatAddOns = "";
                        if (activeAddOnsList.Count > 0)
                        {
                            concatAddOns = "\"" + string.Join("\",\"", activeAddOnsList) + "\"";
                        }

                        //build license product info
                        StoreProductResult appProduct = await getAppStoreProduct(globalStoreContext, callback);
                        // Uses the same AcquiredDate regex extraction as getStoreProducts.
                        string acquisitionDate = "";
                        string target = "AcquiredDate";
                        if (appProduct != null)
                        {
                            if (appProduct.Product != null)
                            {
                                if (appProduct.Product.ExtendedJsonData != null)
                                {
                                    callback("C# app product != null " + appProduct.Product.ExtendedJsonData, false);
                                    if (appProduct.Product.ExtendedJsonData.Contains(target))
                                    {
                                        callback("C# app product found acquistion date " + acquisitionDate, false);
                                        string pattern = "\"" + System.Text.RegularExpressions.Regex.Escape(target) + "\"\\s*:\\s*(\"(?<value>.*?)\"|(?<value>[^,}\\s]+))";
                                        var match = System.Text.RegularExpressions.Regex.Match(appProduct.Product.ExtendedJsonData, pattern);
                                        if (match.Success)
                                            acquisitionDate = match.Groups["value"].Value;
                                    }
                                }
                            }
                        }
                        callback("C# app license != null ", false);
                        // Unlike the getStoreProducts section, this object has no trailing
                        // delimiter, puts license_exp_date before license_product_ids, and adds
                        // HAS_DATA; it has no status field.
                        string returnObj = "{\"license_active\":\"" + isAnyAddOnActive + "\", \"license_is_trial\":\"" + license.IsTrial + "\", \"license_exp_date\":\"" + license.ExpirationDate + "\", \"license_product_ids\": [" + concatAddOns + "]"+(acquisitionDate != "" ? ", \"license_acq_date\":\"" + acquisitionDate + "\"": "") + ", \"HAS_DATA\" : true}";
                        oldLicenseResult = returnObj;
                        callback(returnObj, true);
                    }

                    return;

                });


            }
            catch (Exception)
            {
                oldLicenseResult = "{ \"status\" : \"error\" , \"error\":\"generic_error\", \"HAS_DATA\" : true}";
                callback("{ \"status\" : \"error\" , \"error\":\"generic_error\"}", true);
            }
        }

        /// <summary>
        /// With useApi true it shows the Store rating dialog through globalStoreContext; otherwise
        /// it opens the Store review page by URI. Only errors and the rating JSON return through
        /// the callback, always with hasData false.
        /// </summary>
        public static async void requestReviewMethod(bool useApi,MyCallbackDelegate callback)
        {
            try
            {
                if (useApi)
                {
                    // If no earlier operation has set globalStoreContext, this throws and the
                    // catch reports the message.
                    var result = await globalStoreContext.RequestRateAndReviewAppAsync();
                    callback("Rating result: " + result.ExtendedJsonData, false);
                }
                else
                {
                    string productId = "STORE_PRODUCT_ID";
                    // The review URI uses the literal "STORE_PRODUCT_ID" as its ProductId.
                    string url = "ms-windows-store://review/?ProductId=" + productId;

                    Console.WriteLine("Review launched for URI " + url);
                    // UseShellExecute true makes the OS pass the URI to its registered protocol
                    // handler instead of treating it as an executable path.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
            catch (Exception e)
            {
                callback("ERROR: " + e.Message, false);
            }
        }

        /// <summary>
        /// Opens the Store product details page by URI; failures are written only to the console
        /// and are not reported to the host.
        /// </summary>
        public static void openAppDetailsMethod()
        {
            string productId = "STORE_PRODUCT_ID";
            string url = "ms-windows-store://pdp/?ProductId=" + productId;

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to launch URI: " + ex.Message);
            }
        }

        /// <summary>
        /// Marshalled as a stdcall function pointer, so a native host can pass its own function;
        /// hasData false carries log text and true carries a final payload.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void MyCallbackDelegate(string value,bool hasData);
        
        
    }
    
    /// <summary>
    /// COM interface identified by its interface ID; casting a StoreContext to it gives the context
    /// an owner window before store UI is shown.
    /// </summary>
    [ComImport]
    [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitializeWithWindow
    {
        /// <summary>
        /// Receives the native window handle; the code passes Process.MainWindowHandle, which is
        /// zero when the process has no main window.
        /// </summary>
        void Initialize(nint hwnd);
    }
}
