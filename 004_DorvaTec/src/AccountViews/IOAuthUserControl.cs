using System.Collections.Generic;
using System.Threading.Tasks;
using Telderia.Api.Network;
using Telderia.Model;

namespace DorvaTec.AccountViews
{
    /// <summary>
    /// The browser control of an OAuth2 sign-in: a provider sets its endpoints, loads it and waits
    /// for the profile it signs in.
    /// </summary>
    public interface IOAuthUserControl
    {
        string ClientId { get; set; }
        string ClientSecret { get; set; }
        string RedirectUrl { get; set; }
        string TokenUrl { get; set; }
        string UserProfileUrl { get; set; }
        string AuthorizationUrl { get; set; }
        string OAuthTokenUrl { get; set; }
        string MoreAuthParameters { get; set; }
        string LogoutUrl { get; set; }
        string LastEmail { get; set; }
        List<string> Scopes { get; set; }
        void Load();
        Task<ProfileInfo> Launch();
        Task<CallbackResult<GoogleToken>> RefreshAccessToken(string refreshToken);
    }
}
