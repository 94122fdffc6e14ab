/*
 * Reads and refreshes the signed-in user's Facebook session and profile through the Graph API. The
 * constructor starts one load of cached authentication details from storage, and every public
 * method awaits that same task before reading currentUser, so none of them sees the field before
 * the load finishes. A user counts as authenticated exactly when cached details were found.
 * Profile requests and the token exchange both build their URL from GraphApiPattern and send the
 * current access token as a query parameter. The token exchange changes only the in-memory
 * details.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Storage;
using PromotionService.DataAccess;
using PromotionService.Extensions;
using PromotionService.Interfaces;
using PromotionService.Models;
using PromotionService.Models.Facebook;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;
using System.Dynamic;
using System.Net.Http.Headers;


namespace PromotionService.Providers
{
    internal class FacebookProvider : IFacebookProvider
    {
        /// <summary>
        /// Comma-separated profile fields sent as the "fields" parameter of the "me" request, so
        /// the returned User is filled from these keys.
        /// </summary>
        private const string FieldsParameter= "id,name,about,age_range,birthday,context,cover,currency,devices,education,email,favorite_athletes,favorite_teams,first_name,gender,hometown,inspirational_people,install_type,installed,interested_in,is_shared_login,is_verified,link,last_name,languages,locale,location,meeting_for,middle_name,name_format,payment_pricepoints,political,public_key,quotes,relationship_status,religion,security_settings,shared_login_upgrade_required_by,significant_other,sports,test_group,third_party_id,timezone,updated_time,verified,video_upload_limits,viewer_can_send_gift,website,work";
        private const string AuthRedirectLink = "https://www.facebook.com/connect/login_success.html";
        /// <summary>
        /// The {0} placeholder takes the Graph path, for example "me" or "oauth/access_token",
        /// giving one fixed base URL for every call.
        /// </summary>
        private const string GraphApiPattern = "https://graph.facebook.com/v2.8/{0}";

        /// <summary>
        /// Storage key under which the authentication details are read during initialization.
        /// </summary>
        private const string AuthDataCacheKey = "FacebookAuthData";
        private const string SelfInformationCacheKey = "FacebookUser";

        /// <summary>
        /// Null when storage held no authentication details; every public method treats null as not
        /// signed in.
        /// </summary>
        private FacebookAuthenticateDetails currentUser;
        /// <summary>
        /// Created once in the constructor and awaited by each public method, so the storage read
        /// runs once and any failure it hits surfaces at each of those awaits.
        /// </summary>
        private Task initializeTask;

        /// <summary>
        /// Permissions joined with commas and URI-escaped into the scope parameter of the login
        /// dialog address.
        /// </summary>
        private readonly Collection<string> Scopes = new Collection<string>
        {
            "public_profile",
            "email",
            "user_about_me",
            "user_birthday",
            "user_education_history",
            "user_hometown",
            "user_likes",
            "user_location",
            "user_relationship_details",
            "user_relationships",
            "user_religion_politics",
            "user_website",
            "user_work_history"
        };

        private readonly IStorageProvider storageProvider = CommonFactory.GetInstance<IStorageProvider>();

        public FacebookProvider()
        {
            this.initializeTask = this.InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            var authenticateDetails = await this.storageProvider.ReadFromFileAsync<FacebookAuthenticateDetails>(AuthDataCacheKey).ConfigureAwait(false);
            this.currentUser = authenticateDetails;

            if (this.currentUser != null)
            {
                // ExipiredIn is read as a tick count in UTC, the same form
                // GetLongLiveAccessTokenAsync writes into it.
                var expiredTime = (new DateTime(this.currentUser.ExipiredIn, DateTimeKind.Utc));
            }
        }


        public async Task<bool> IsAuthenticatedAsync()
        {
            await this.initializeTask.ConfigureAwait(false);

            return this.currentUser != null;
        }

        public async Task<bool> TryAuthenticateAsync(FacebookAuthenticateParameters parameters)
        {
            await this.initializeTask.ConfigureAwait(false);

            // The result depends only on the cached details; a non-null currentUser returns true
            // without building any address.
            var isAuthenticated = this.currentUser != null;

            if (!isAuthenticated)
            {                 
                var redirectUri = Uri.EscapeDataString(AuthRedirectLink);
                // Escaping turns the commas between scopes into %2C, so the whole list travels as
                // a single query value.
                var extendedScopesUri = Uri.EscapeDataString(string.Join(",", this.Scopes));
                var authUriString = "https://www.facebook.com/v2.8/dialog/oauth?" +
                    $"client_id={parameters.ApplicationId}&" +
                    $"display=popup&" +
                    $"redirect_uri={redirectUri}&" +
                    $"response_type=token&" +
                    $"scope={extendedScopesUri}";
            }

            // Returns false whenever no cached details existed, whatever the address building
            // above produced.
            return isAuthenticated;
        }

        public async Task<User> GetUserInformationAsync()
        {
            await this.initializeTask.ConfigureAwait(false);

            // Stays null when nobody is signed in, so callers must handle a null user.
            User user = null;

            if (this.currentUser != null)
            {
                var request = new Request<User>();
                request.Parameters.Add("fields", FieldsParameter);
                request.Parameters.Add("access_token", this.currentUser.AccessToken);

                var url = string.Format(GraphApiPattern, "me");

                // Sends the cache key and a User cacher along with the URL, and the response's
                // Result becomes the return value.
                var response = await request.GetResponseAsync(url, SelfInformationCacheKey, new GenericCacher<User>()).ConfigureAwait(false);
                user = response.Result;
            }

            return user;
        }

        /// <summary>
        /// Requires currentUser to be non-null, since its AccessToken is read first; both the
        /// application id and secret go out as query parameters.
        /// </summary>
        private async Task GetLongLiveAccessTokenAsync(FacebookAuthenticateParameters parameters)
        {
            var url = string.Format(GraphApiPattern, "oauth/access_token");

            var request = new Request<FacebookAuthenticateDetails>
            {
                Parameters =
                {
                    { "fb_exchange_token", this.currentUser.AccessToken },
                    { "grant_type", "fb_exchange_token" },
                    { "client_id", parameters.ApplicationId },
                    { "client_secret", parameters.ApplicationSecret }
                }
            };

            var response = await request.ExecuteAsync(url).ConfigureAwait(false);

            if (response.IsSuccess)
            {
                this.currentUser.AccessToken = response.Result.AccessToken;
                // The response gives a lifetime in seconds, stored as absolute UTC ticks: a
                // lifetime of 3600 read at 12:00 UTC becomes the tick count for 13:00 UTC.
                this.currentUser.ExipiredIn = (DateTime.UtcNow.AddSeconds(response.Result.ExipiredIn)).Ticks;
            }
        }
    }
}
