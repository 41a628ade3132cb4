/*
 * Holds the literal values the API layer shares: media type names, HTTP method names, paging and
 * size limits, folder identifiers and request address templates. Most templates are composite
 * format strings whose {n} placeholders are filled by string.Format. A caller must pass at least
 * one more argument than the highest index, or a FormatException follows. Paths starting with
 * /cgi-bin are relative and get a host elsewhere, while full https templates are complete
 * addresses.
 */
namespace Telderia.Api
{
    public class Constants
    {
        public const string Audio = @"audio";
        public const string Video = @"video";
        public const string Image = @"image";

        public const string GET_METHOD = "GET";
        public const string POST_METHOD = "POST";

        public const int PAGE_ITEMS_COUNT = 20;

        public const int MAX_ATTACHMENTS_SIZE = 25600;
        public const int MAX_ATTACHMENTSCACHE_SIZE = 25600;
        public const int MAX_MAILHEADERSCACHE_SIZE = 1048576;
        public const int MAX_MAILSCACHE_SIZE = 26214400;

        //Folders:
        public const string FOLDER_INBOX = "0";
        /// <summary>
        /// Folder identifiers are strings rather than numbers because they go straight into query
        /// parameters such as folder={0} in MAIL_LIST_NEW and FOLDER_LOGIN.
        /// </summary>
        public const string FOLDER_SEND = "500000";
        public const string FOLDER_DRAFT = "500001";
        public const string FOLDER_SPAM = "950";
        public const string FOLDER_BIN = "500002";
        public const string FOLDER_AGENT = "500003";

        //Urls:
        public const string REQUEST_USERAGENT = @"mobmail {0} {1}";
        public const string AUTH_REFERER = @"e.postbox.example";

        public const string STATISTICS_MP_WP7 = "wp7";
        public const string STATISTICS_MP_WP8 = "wp8";
        public const string STATISTICS_MMP = "mail";
        /// <summary>
        /// WebClientFabric.GetWebClient fills this with the mp value, STATISTICS_MMP, the app
        /// version, the request context name and DateTime.Now.Ticks, and the tick count as rnd
        /// makes each request address differ. It starts with neither ? nor &amp;, because
        /// GetWebClient picks the separator from the address it is appended to.
        /// </summary>
        public const string STATISTICS_SUFFIX = @"mobile=1&mp={0}&mmp={1}&ver={2}&request_context={3}&rnd={4}";
        public const string BASE_URI_SECURE = @"https://aj.postbox.example";
        public const string BASE_PORT_SECURE = @"443";

        /// <summary>
        /// Fragments that begin with &amp; are appended to an existing query string or form body
        /// rather than used alone. SignTokens takes the form token first and the form sign second.
        /// </summary>
        public const string SignTokens = @"&form_token={0}&form_sign={1}";
        public const string ID_PATTERN = @"&id={0}";
        /// <summary>
        /// With BASE_URI_SECURE as {0}, this gives the base address plus a trailing slash, which is
        /// the URI WebClientFabric scopes the session cookie to.
        /// </summary>
        public const string COOKIE_URI_TEMPLATE = @"{0}/";

        //Register urls:
        public const string REGISTER_INFO = @"https://signup.postbox.example/cgi-bin/signup?mobileagent&rnd={0}";
        public const string REGISTER_INFO_PICTURE = @"https://signup.postbox.example/cgi-bin/{0}";
        /// <summary>
        /// Takes fifteen arguments, {0} to {14}, in the order the query lists them. The B1 value at
        /// the end is fixed and already percent-encoded, so it is not one of the arguments.
        /// </summary>
        public const string REGISTER_URI =
            "https://signup.postbox.example/cgi-bin/reg?mobileagent=1&ID={0}&Count=1&Username={1}&RegistrationDomain={2}&Password={3}&Password_Verify={4}&Password_Question={5}&Password_Answer={6}&FirstName={7}&LastName={8}&BirthDay={9}&BirthMonth={10}&BirthYear={11}&Sex={12}&security_image_id={13}&security_image_answer={14}&B1=%d0%a0%d0%b5%d0%b3%d0%b8%d1%81%d1%82%d1%80%d0%b0%d1%86%d0%b8%d1%8f";

        //Mail folders urls:
        public const string FOLDER_LOGIN = @"/cgi-bin/folderlogin?ajax=1&folder={0}&password={1}";
        public const string MAIL_LIST_NEW = @"/cgi-bin/checknew?force=1&folder={0}&page={1}&count={2}&noF={3}&noMsg={4}&sortby=D";

        //Search Url:
        public const string SEARCH_MAILS = @"/cgi-bin/gosearch?q_query={0}&page={1}&json=Y&mobile=1&mp=w8&mmp=mail&count={2}{3}";
        public const string SEARCH_SUGGEST = @"/cgi-bin/gosearch_ajax?ajax_call=1&func_name=ajax_suggest&data=[%22{0}%22]&ajax_call=1";

        //Legal statement page url:
        public const string LEGAL_STATEMENT_URI = @"https://help.postbox.example/mail-help/UA";

        //Send mail urls:
        public const string SEND_MAIL_URI = @"/cgi-bin/sentmsg?ajax_call=1&func_name={0}&send=1";
        public const string SEND_MAIL_ATTACH_URI = @"/cgi-bin/sentmsg?ajax_upload=1&dataType=script&message={0}&ajax_call=1&func_name=upload";
        /// <summary>
        /// Takes body, subject, To and CC in that order. It begins with &amp; so it can follow
        /// other form fields.
        /// </summary>
        public const string SEND_MAIL_DATA = @"&Body={0}&Subject={1}&To={2}&CC={3}";

        //Get attach url
        public const string READ_ATTACH_URI = @"https://{0}/cgi-bin/readmsg/{1}?&id={2}&mode=attachment&notype&mp=wp7&mmp=mail";
        public const string READ_ATTACH_PREVIEW_URI = @"https://apf.postbox.example/cgi-bin/readmsg/_preview_{0}?preview=1&id={1}&mode=attachment&channel=&fx={2}&fy={3}&exif=1";
        public const string ATTACH_PREVIEW_COOKIE_URI = @"https://apf.postbox.example/";
        public const string READ_TNEF_ATTACH_URI = @"{0}/cgi-bin/get_tnef_part?id={1}&tnef_id={2}&filename={3}&mode=tnef_attach&notype=1";

        //Forward mail url
        public const string FORWARD_MAIL_PARAMS = @"/cgi-bin/sentmsg?ajax_call=1&func_name=get_params&jsb=1&first=1&drafts=&jsv=3&let_body_type=let_body_converted&id={0}";
        public const string FORWARD_DELETE_ATTACH = @"/cgi-bin/attach_upload2?ajax_call=1&func_name=cbHardDeleteFile&data=[%22{0}%22,%22message={1}%22]";

        //Move to another folder (GET) url with (POST) data 
        public const string MOVE_MAIL_URI = "/cgi-bin/movemsg?move=1&ajaxmode=1&noredir=1&folder={0}";
        public const string MOVE_MAIL_DATA = "ajax_call=1";

        //Remove to another folder (GET) url with (POST) data ajax
        public const string REMOVE_MAIL_DATA = "&remove=1&confirm=on";

        //Abuse spam data
        public const string SPAM_ABUSE_URI = "/cgi-bin/spamabuse?spam=1&spamabuse=1&ajaxmode=1&noredir=1&folder=500002";
        public const string SPAM_ABUSE_DATA = "&id={0}";

        //Flags operations:
        public const string MARK_MAIL_URI = @"/cgi-bin/movemsg?&mark=1&markmessage={0}&noredir=1";
        public const string MARK_NOTSPAM_URI = "/cgi-bin/movemsg?move=1&nospam=1&ajaxmode=1&noredir=1&folder=0";

        //Reply messages:
        public const string BOUNCE_MESSAGE_URI = @"/cgi-bin/bouncemsg?form_token={0}&form_sign={1}";
        /// <summary>
        /// BOUNCE_MESSAGE_URI carries the form token and sign in its query. This body takes the
        /// redirect address as {0} and the message id as {1}.
        /// </summary>
        public const string BOUNCE_MESSAGE_DATA = @"func_name=ajax_bounce_msg&ajax_call=1&RedirectTo={0}&ab=1&id={1}";

        //Read mail:
        public const string READ_MAIL = @"/cgi-bin/readmsg?ajax_call=1&func_name=get_messages_by_id&no_banner=Y&id={0}&multi_msg_prev=0&multi_msg_past=0&let_body_type=let_body,let_body_fw_plain,let_body_re_plain,let_body_converted";

        //Contact list url
        public const string ADDRESS_BOOK = @"/cgi-bin/addressbook?ajax_call=1&func_name=get_list&result=nick,email,name,priority&count=10000&page=1&viewmode=l&mobile=1";

        //Get avatar url
        public const string Avatar_URI = @"https://avt.foto.postbox.example/{0}/{1}/_avatar180";
        /// <summary>
        /// Avatar_URI and AVATAR_URI differ only in letter case but are separate constants with
        /// different hosts and arguments, so a reference must use the exact spelling.
        /// </summary>
        public const string AVATAR_URI = @"https://mpwp7-filin.postbox.example/pic?width=90&height=90&email={0}&version=4&name={1}&pref=unread";

        //Get attachments url and redirect url for next tnef part
        public const string ATTACH_EXTERNAL_URI = @"/cgi-bin/getattach?id={0}&ct={1}&notype=1&mode=attachment&channel";
        public const string ATTACH_EXTERNAL_TNEF_URI = @"/cgi-bin/get_tnef_part?id={0}&ct={1}&notype=1&tnef_id={2}&mode=tnef_attach&channel";
        /// <summary>
        /// Adds a page parameter to an address already built from ATTACH_EXTERNAL_URI or
        /// ATTACH_EXTERNAL_TNEF_URI. Because only &amp; is added, {0} must already contain a query.
        /// </summary>
        public const string ATTACH_EXTERNAL_REDIRECT = @"{0}&page={1}";

        //Get access token url/data
        public const string OAUTH_GET_ACCESS_TOKEN_URI = @"https://aj-https.postbox.example/token";
        /// <summary>
        /// Takes username, password and client id as {0} to {2}. string.Format inserts them
        /// unescaped, so any escaping has to happen before formatting.
        /// </summary>
        public const string OAUTH_GET_ACCESS_TOKEN_CONTENT = @"grant_type=password&username={0}&password={1}&client_id={2}";

        //Get redirect url with access token
        public const string OAUTH_GET_REDIRECT_URI = @"https://aj-https.postbox.example/oauth2";
        public const string OAUTH_GET_REDIRECT_CONTENT = @"access_token={0}&client_id={1}";

        public const string LOGOUT = @"/cgi-bin/logout";

        public const string LOCKFOLDERLOGOUT = @"/cgi-bin/folderlogin?ajax=1&logout_folder={0}";

        public const string LOCKFOLDERSLOGOUT = @"/cgi-bin/folderlogin?ajax=1&logout_all_folders=1";

        public const string UnknownDomenUri = @"/api/v1/user/signup/external/unknown";

        public const string CaptchaUri = @"https://swa.postbox.example/c/2";

        public const string ClearBinUri = @"/cgi-bin/clearfolder";
        /// <summary>
        /// ClearBinUri, ClearBinData and ClearBinRefer form one set: the path, a body that takes
        /// the folder identifier as {0}, and a fixed absolute referrer page.
        /// </summary>
        public const string ClearBinData = @"ajax_call=1&func_name=clear_folder&folder={0}";
        public const string ClearBinRefer = @"https://e.postbox.example/cgi-bin/msglist?back=1";
    }
}
