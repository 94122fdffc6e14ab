/*
 * Tests how the Distributor starts up against the backend that Host serves. Each test calls
 * Host.Reset, which empties the local files, the settings and the recorded calls, and sets the
 * data the backend answers with. It then runs InitializeAsync and checks the HTTP calls recorded
 * by Host.CallsTo and the files and settings left behind. The tests share the Distributor.Instance
 * singleton, so a second successful start within one test first goes through ClearInitialize,
 * either directly or through Host.NewModules.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PromotionService.DataAccess;
using PromotionService.Extensions;
using PromotionService.Models.EventArgs;
using Windows.Storage;
using Xunit;

namespace PromotionService.Tests
{
    public class DistributorTests
    {
        [Fact]
        public async Task FirstInitializationRegistersTheDeviceAndSavesTheConfiguration()
        {
            Host.Reset();
            var distributor = Distributor.Instance;
            // Both flags are read before the backend data is set, so the backend can answer with
            // their negations. That way both change events fire, whatever values earlier tests
            // left on the singleton.
            var wasPurchaseEnabled = distributor.IsPurchaseEnabled;
            var wasDirectNavigation = distributor.IsDirectNavigationToStore;
            // 99 stands for a service that this version of the SDK doesn't know: it is skipped.
            Host.Backend.Data = JObject.FromObject(new { services = new[] { 99 }, settings = new { is_purchase_enabled = !wasPurchaseEnabled, is_direct_navigation_to_store = !wasDirectNavigation } });
            // These stay null unless the events fire. If an event never fires, the later reads of
            // OldValue throw and the test fails.
            GenericPromotionEventArgs<bool> purchaseChange = null;
            GenericPromotionEventArgs<bool> navigationChange = null;
            EventHandler<GenericPromotionEventArgs<bool>> onPurchase = (sender, e) => purchaseChange = e;
            EventHandler<GenericPromotionEventArgs<bool>> onNavigation = (sender, e) => navigationChange = e;
            distributor.PurchaseEnabledChanged += onPurchase;
            distributor.IsDirectNavigationToStoreChanged += onNavigation;
            try
            {
                await distributor.InitializeAsync(Host.Configuration());
            }
            finally
            {
                // The handlers are removed so that later starts of the shared singleton don't
                // write into this test's locals.
                distributor.PurchaseEnabledChanged -= onPurchase;
                distributor.IsDirectNavigationToStoreChanged -= onNavigation;
            }

            // Assert.Single checks that registration happened exactly once and returns that call
            // for the header checks.
            var register = Assert.Single(Host.CallsTo("v1/RegisterUser/"));
            Assert.Equal(("POST", 200), (register.Method, register.StatusCode));
            // The id sent at registration must be the same DeviceId the SDK then stored in local
            // settings.
            Assert.Equal(ApplicationData.Current.LocalSettings.Values["DeviceId"].ToString(), register.Headers["X-User-Id"]);
            Assert.Equal(Host.PackageFamilyName, register.Headers["X-Package-Family-Name"]);
            Assert.Equal("desktop-wpf", register.Headers["X-Platform"]);
            Assert.StartsWith("hmac key:", register.Headers["Authorization"]);
            Assert.Single(Host.CallsTo("v1/GetAvailableServices/"));
            Assert.Equal((wasPurchaseEnabled, !wasPurchaseEnabled), (purchaseChange.OldValue, purchaseChange.NewValue));
            Assert.Equal((wasDirectNavigation, !wasDirectNavigation), (navigationChange.OldValue, navigationChange.NewValue));
            // The configuration is written to the local folder as JSON. Only its api_key field is
            // checked, in serialized form.
            Assert.Contains("\"api_key\":\"a2V5\"", Host.ReadLocalFile("PromotionService.Configuration"));

            // After ClearInitialize, the saved DeviceId makes the second start skip registration.
            // RegisterUser stays at one call while GetAvailableServices rises to two.
            distributor.ClearInitialize();
            await distributor.InitializeAsync(Host.Configuration());
            Assert.Single(Host.CallsTo("v1/RegisterUser/"));
            Assert.Equal(2, Host.CallsTo("v1/GetAvailableServices/").Count);
        }

        [Fact]
        public async Task PostParametersAreSentAsAFormBody()
        {
            Host.Reset();
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            // The collection initializer fills Parameters, and a POST sends them as a form body.
            var request = new PromotionRequest<bool> { Method = HttpMethod.Post, Parameters = { ["rating"] = "5", ["comment"] = "very good" } };
            // The route is given without a prefix, yet the backend records it as
            // "promote/v1/SaveTeaserActionExecuted".
            Assert.True((await request.ExecuteWithLinkCheckerAsync("v1/SaveTeaserActionExecuted")).IsSuccess);

            var call = Assert.Single(Host.CallsTo("promote/v1/SaveTeaserActionExecuted"));
            // Parameters keep their insertion order, and the space in "very good" is encoded as
            // %20.
            Assert.Equal("rating=5&comment=very%20good", call.Body);
            Assert.StartsWith("application/x-www-form-urlencoded", call.Headers["Content-Type"]);
        }

        [Fact]
        public async Task RefusedRegistrationLeavesTheDistributorUninitialized()
        {
            Host.Reset();
            // Host's backend was built with the secret "secret", so "wrong secret" makes it refuse
            // registration with 401.
            await Distributor.Instance.InitializeAsync(Host.Configuration("wrong secret"));

            Assert.Equal(401, Assert.Single(Host.CallsTo("v1/RegisterUser/")).StatusCode);
            Assert.Empty(Host.CallsTo("v1/GetAvailableServices/"));
            // A refused registration stores no DeviceId, so the next start registers again.
            Assert.False(ApplicationData.Current.LocalSettings.Values.ContainsKey("DeviceId"));

            await Distributor.Instance.InitializeAsync(Host.Configuration());
            // Last picks the second of the two registration calls, the one made with the right
            // secret.
            Assert.Equal(200, Host.CallsTo("v1/RegisterUser/").Last().StatusCode);
        }

        [Fact]
        public async Task OfflineTheServicesAndMessagesComeFromTheirCache()
        {
            // The backend serves one rate message. Data.Message asks for it to be cached.
            Host.Reset(new { services = new[] { "RateMessage" }, rateMessages = Data.Messages(1, new[] { Data.Message(1, "Cached") }) });
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => Host.MessageBox.Shown.Count == 1, "the message");

            // Fresh modules and a stopped backend act as a new application start with no network.
            Host.NewModules();
            Host.Backend.Stop();
            try
            {
                await Distributor.Instance.InitializeAsync(Host.Configuration());
                await Host.WaitUntilAsync(() => Host.MessageBox.Shown.Count == 2, "the cached message");
            }
            finally
            {
                // The backend is restarted even if the wait fails, because every later test in the
                // process uses it.
                Host.Backend.Start();
            }

            // The second box can only have come from the cache, since the backend was stopped.
            Assert.Equal("Cached", Host.MessageBox.Shown[1].Title);
        }
    }
}
