/*
 * Builds the API's request handlers around one CacheHandler created per instance, so every handler
 * that takes a cache shares it with the AccountService built here. Most properties return a new
 * handler on each read, while CacheHandler and AccountService return the same stored objects every
 * time.
 */
using Telderia.Api.Getters;
using Telderia.Api.Senders;
using Telderia.Api.Service;

namespace Telderia.Api
{
    public class ApiHandlersFabric
    {
        private readonly CacheHandler _cacheHandler;
        private readonly AccountService _accountService;
        private readonly string _userAgent;

        /// <summary>
        /// The user agent is kept only for AvatarGetter. The cache is created first because
        /// AccountService is constructed with it.
        /// </summary>
        public ApiHandlersFabric(string userAgent)
        {
            _userAgent = userAgent;
            _cacheHandler = new CacheHandler();
            _accountService = new AccountService(_cacheHandler);
        }

        public MailListGetter MailListGetter
        {
            // Each read builds a fresh getter, so a caller that needs one instance across calls
            // must keep its own reference.
            get { return new MailListGetter(_cacheHandler); }
        }

        public MailGetter MailGetter
        {
            get { return new MailGetter(_cacheHandler); }
        }

        public ContactsGetter ContactsGetter
        {
            get { return new ContactsGetter(_cacheHandler); }
        }

        public CacheHandler CacheHandler
        {
            get { return _cacheHandler; }
        }

        public AccountService AccountService
        {
            get { return _accountService; }
        }

        public AttachGetter AttachGetter
        {
            get { return new AttachGetter(_cacheHandler); }
        }

        public AvatarGetter AvatarGetter
        {
            get { return new AvatarGetter(_cacheHandler, _userAgent); }
        }

        public PushNotificationSubscriber PushNotificationSubscriber
        {
            get { return new PushNotificationSubscriber(); }
        }

        public ExternalTokenGetter ExternalTokenGetter
        {
            get { return new ExternalTokenGetter(); }
        }

        public SearchGetter SearchGetter
        {
            get { return new SearchGetter(); }
        }

        public LogoutSender LogoutSender
        {
            get { return new LogoutSender(); }
        }
    }
}
