/*
 * Groups the data kept for a signed-in profile: the user's email record, a Google token, session
 * and form tokens, plus Mpop, password and account strings. GoogleToken uses the field names of an
 * OAuth 2.0 token response, and UserEmail maps snake_case wire names onto its properties. Tokens
 * bundles a cookie token with SignTokens, whose fields pair a token and a signature for each of
 * the sent, move and bounce message forms. SearchSuggest and CaptchaTokens are plain holders
 * outside the data contracts.
 */
using System;
using System.Runtime.Serialization;

namespace Telderia.Model
{
    public class ProfileInfo 
    {
        public UserEmail UserEmail { get; set; }
        public GoogleToken GoogleToken { get; set; }
        /// <summary>
        /// Holds the cookie token together with the signed form tokens.
        /// </summary>
        public Tokens Tokens { get; set; }
        public string Mpop { get; set; }
        public string Password { get; set; }
        public string Account { get; set; }
    }

    [DataContract]
    public class GoogleToken 
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }
        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }
        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }
    }

    [DataContract]
    public class UserEmail
    {
        [DataMember(Name = "email")]
        public string Email { get; set; }
        [DataMember(Name = "emails")]
        public Emails Emails { get; set; }
    }

    public class Emails
    {
        [DataMember(Name = "account")]
        public string Account { get; set; }
    }

    public class SearchSuggest
    {
        public string Freq { get; set; }
        public string Word { get; set; }
        public string Cm { get; set; }
    }

    [DataContract]
    public class SignTokens
    {
        [DataMember]
        public string Form_Token_Sentmsg { get; set; }
        [DataMember]
        public string Form_Sign_Sentmsg { get; set; }
        [DataMember]
        public string Form_Token_Movemsg { get; set; }
        [DataMember]
        public string Form_Sign_Movemsg { get; set; }
        [DataMember]
        public string Form_Token_Bouncemsg { get; set; }
        [DataMember]
        public string Form_Sign_Bouncemsg { get; set; }
    }

    /// <summary>
    /// Identifies a captcha challenge and the link to its image.
    /// </summary>
    public class CaptchaTokens
    {
        public string Id { get; set; }
        public Uri ImageLink { get; set; }
        public string ImageId { get; set; }
    }

    [DataContract]
    public class Tokens
    {
        [DataMember]
        public string CookieToken { get; set; }
        [DataMember]
        public SignTokens SignTokens { get; set; }
    }
}
