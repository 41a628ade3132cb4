using Telderia.Api;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Model;
using Telderia.UI.Localization;
using Telderia.UI.Services;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.UserData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Toolkit.Linq;
using Toolkit.Extensions;
using Contact = Telderia.Model.Contact;

namespace Telderia.UI.ViewModel.Page
{
    /// <summary>
    /// Loads the address book by merging server contacts with phone contacts, then checks avatars
    /// on a pool thread and saves the result to the cache.
    /// </summary>
    public class ContactsViewModel : BaseViewModel
    {
        private readonly ApiHandlersFabric _handlersFabric;

        public event Action ContactsLoaded;
        /// <summary>
        /// Shared by every instance and created signalled, so the first WaitOne passes; LoadAvatars
        /// and AddNewContacts take it in turn so they do not touch the list at the same moment.
        /// </summary>
        private static readonly AutoResetEvent ContactsLock = new AutoResetEvent(true);

        public ContactsViewModel(ApiHandlersFabric handlersFabric)
        {
            _handlersFabric = handlersFabric;
        }

        /// <summary>
        /// Static so that StopPreloadingAvatars cancels the run started by any instance; once
        /// cancelled it is set to null, and the next LoadAvatars builds a new source.
        /// </summary>
        private static CancellationTokenSource PreloadingCancelationTokenSource;

        public string Account { get; set; }

        public List<Contact> Contacts { get; set; }

        /// <summary>
        /// A negated key gives descending priority; OrderBy is stable, so contacts with equal
        /// priority keep their alphabetical order. With no contacts it returns an empty list, never
        /// null.
        /// </summary>
        public List<Contact> ContactsByPriority
        {
            get
            {
                if (Contacts == null)
                    return new List<Contact>();

                return Contacts.OrderBy(x => -x.Priority).ToList();
            }
        }

        /// <summary>
        /// Загрузить контакты
        /// </summary>
        /// <param name="context">контекст запроса</param>
        /// <param name="fromcache">значение определяет нужно ли подгружать список контактов из кэша или послать новый запрос</param>
        public void LoadContacts(RequestContext context, bool? fromcache = null)
        {
            // The whole load runs on a pool thread; anything that touches bound properties has to
            // go back through the dispatcher.
            ThreadPool.QueueUserWorkItem(x =>
                                             {
                                                 var accountInfo = _handlersFabric.AccountService.AccountInfo;

                                                 // With no explicit choice, the server is asked on
                                                 // Ethernet or Wi-Fi every time, and on other links
                                                 // only when the last update is more than 24 hours
                                                 // old. For example, an update 25 hours ago on a
                                                 // cellular link gives a server request.
                                                 if (!fromcache.HasValue)
                                                 {
                                                     fromcache = true;

                                                     // определить нужно ли обновлять список контактов с сервера, если после последнего обновления прошло менее 24 часов то не нужно
                                                     if (NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                                                         NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                                                         (accountInfo != null && DateTime.Now - accountInfo.LastABUpdate > TimeSpan.FromHours(24)))
                                                     {
                                                         fromcache = false;
                                                     }
                                                 }
                                                 // The value is always set by this point, either by
                                                 // the caller or by the block above.
                                                 GetContacts(context, accountInfo, fromcache.Value);
                                             });
        }

        /// <summary>
        /// Получить контакты
        /// </summary>
        /// <param name="context">контекст запроса контактов</param>
        /// <param name="accountInfo">информация об аккаунте</param>
        /// <param name="isfromcache">значение определяет нужно ли подгружать список контактов из кэша или послать новый запрос</param>
        private void GetContacts(RequestContext context, AccountInfo accountInfo, bool isfromcache)
        {
            // если есть авторизованный аккаунт
            if (accountInfo != null && Contacts == null || !isfromcache)
            {
                // Account and InProgress are bound to the UI, so they are set on the dispatcher.
                // The null check sits inside this lambda because the condition above lets a null
                // account through when the cache is bypassed.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                          {
                                                              if (accountInfo == null)
                                                                  return;

                                                              Account = accountInfo.Account;
                                                              RaisePropertyChanged("Account");
                                                              InProgress = true;

                                                          });

                // Загрузить контакты из телефона
                var contacts = new Microsoft.Phone.UserData.Contacts();
                // Each call makes a new Contacts object and subscribes once, so the handler is
                // never attached twice to the same searcher.
                contacts.SearchCompleted += ContactsSearchCallback;
                // An empty filter with FilterKind.None returns every phone contact. The state
                // object carries the cache choice and the request context to the callback.
                contacts.SearchAsync("", FilterKind.None, new ContactsSearchState() { IsFromCache = isfromcache, Context = context});
            }
        }

        /// <summary>
        /// Обработчик результата загрузки списка контактов из телефона
        /// </summary>
        private void ContactsSearchCallback(object sender, ContactsSearchEventArgs e)
        {
            // The account is read again here because it may have changed or been removed while the
            // phone search was running.
            var accountInfo = _handlersFabric.AccountService.AccountInfo;
            if (accountInfo == null)
                return;

            // If the state is missing, the defaults are a view context and a cache read.
            var state = e.State as ContactsSearchState ?? new ContactsSearchState {Context = RequestContext.UiAddressbook, IsFromCache = true};
            // запрос на получение списка контактов с сервера асинхронно
            _handlersFabric.ContactsGetter.GetContactsListAsync(state.Context, accountInfo.Tokens,
                                                          result =>
            {
                // список контактов, запоминаем его для дальнейшего сравнения с новыми
                var oldContacts = Contacts;
                // список контаков; a failed request keeps the list as it was
                Contacts = result.Result == CallbackResults.Successful || result.Result == CallbackResults.FromCache ? new List<Contact>() : oldContacts;

                // метод добавления в список контактов
                Action<Contact> addToEmailItems =
                    contact =>
                    {
                        Contacts.Add(contact);
                    };

                // When authorisation has failed, Contacts is left as it was and no change
                // notification is raised.
                if (AuthChecker.CheckNoAuth(result))
                    return;

                // обработка если контакты с сервера успешно загружены
                if (result.Result == CallbackResults.Successful ||
                    result.Result == CallbackResults.FromCache)
                {
                    // список контактов с сервера
                    var serverContacts = result.ResultObject.Result;

                    // если есть контакты с сервера

                    if (!serverContacts.IsEmpty())
                    {
                        // Заполнить список контакта контактами с адресом из списка контактов с сервера
                        serverContacts.Where(x => !string.IsNullOrEmpty(x.Email)).
                            Each(c => addToEmailItems(new Contact()
                            {
                                Email = c.Email,
                                Name = c.Name,
                                Nick = !string.IsNullOrEmpty(c.Nick) ? c.Nick : c.Email,
                                Priority = c.Priority,
                                HasAvatar = c.HasAvatar
                            }));
                    }

                    // Server contacts are added first, so a phone address that matches a server
                    // address is skipped. This lets the server's name, nick, priority and avatar
                    // flag win.
                    var serverEmails = serverContacts.Select(y => y.Email);
                    // Заполнить список контактов контактами с адресом не из списка контактов с сервера
                    e.Results.Where(x => x.EmailAddresses.Any()).
                        Each(x => x.EmailAddresses.Where(i => !serverEmails.Contains(i.EmailAddress)).
                                    Each(y => addToEmailItems(new Contact()
                                                          {
                                                              Email = y.EmailAddress,
                                                              Name = x.DisplayName,
                                                              Nick = y.EmailAddress,
                                                              Priority = 0,
                                                              HasAvatar = false
                                                          })));

                    // Sorting by lower-case DisplayName with an ordinal comparison gives a stable
                    // A-Z order that does not depend on culture.
                    Contacts.Sort(ContactComparison);

                    // Only a real server reply moves LastABUpdate forward; a cached reply leaves
                    // the 24-hour timer as it was.
                    if (result.Result != CallbackResults.FromCache)
                    {
                        var acc = _handlersFabric.AccountService.AccountInfo;

                        if (acc != null)
                        {
                            acc.LastABUpdate = DateTime.Now;
                            // Assigning the info back to the property is what saves the changed
                            // timestamp.
                            _handlersFabric.AccountService.AccountInfo = acc;
                        }
                    }

                    // заполнить аватарами
                    ThreadPool.QueueUserWorkItem(newcontacts => LoadAvatars(oldContacts, newcontacts as List<Contact>),
                                                 Contacts.ToList());

                    // Raised on the callback thread, not the dispatcher, so subscribers must
                    // marshal to the UI themselves.
                    if (ContactsLoaded != null)
                        ContactsLoaded();

                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                              {
                                                                  InProgress = false;
                                                                  RaisePropertyChanged("Contacts");
                                                              });
                }
            }, state.IsFromCache);
        }

        /// <summary>
        /// Orders contacts by DisplayName, ignoring case with lower-invariant folding and an
        /// ordinal comparison.
        /// </summary>
        private static int ContactComparison(Contact contact1, Contact contact2)
        {
            return string.Compare(contact1.DisplayName.ToLowerInvariant(),
                                  contact2.DisplayName.ToLowerInvariant(),
                                  StringComparison.Ordinal);
        }

        /// <summary>
        /// Загрузить аватарки для контактов
        /// </summary>
        /// <param name="oldContacts">список старых контактов</param>
        /// <param name="newContacts">список новых контактов</param>
        private async void LoadAvatars(List<Contact> oldContacts, List<Contact> newContacts)
        {
            // Reuses the current source, so a cancel stops every run that started before it.
            if (PreloadingCancelationTokenSource == null)
                PreloadingCancelationTokenSource = new CancellationTokenSource();

            // The token is taken before waiting on the lock, so a cancel issued while this run is
            // queued still stops it.
            var cancelationToken = PreloadingCancelationTokenSource.Token;

            // Serialises avatar passes so that two loads do not probe and save the same list at
            // the same time.
            ContactsLock.WaitOne();

            try
            {               
                // если есть старый список контактов
                if (oldContacts != null && oldContacts.Count > 0)
                {
                    // перперосмотреть новый список контактов и найти в нем контакт из старого списка
                    newContacts.Each(newContact =>
                                         {
                                             // если есть контакт
                                             var contact = oldContacts.FirstOrDefault(c => c.Email.Equals(newContact.Email));
                                             // Carries over avatar flags already known from the
                                             // previous list, so those addresses are not probed
                                             // again.
                                             if (contact != null)
                                             {
                                                 // запомнить у контакта из нового списка есть аватар или нет
                                                 newContact.HasAvatar = contact.HasAvatar;
                                             }
                                         });
                }

                // проверка на интернет
                if (NetworkInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                    NetworkInterface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                {
                    // Off Ethernet and Wi-Fi no probing is done; the list is saved as is, and the
                    // finally block still releases the lock.
                    _handlersFabric.CacheHandler.SaveContacts(newContacts);
                    return;
                }

                // перперосмотреть новый список контактов и найти для них аватары, если их нет
                foreach (var contact in newContacts)
                {
                    // A cancel stops probing, but the list probed so far is still saved below.
                    if (cancelationToken.IsCancellationRequested)
                        break;

                    // Only a null flag is unknown; true and false are answers already obtained and
                    // are not probed again.
                    if (contact.HasAvatar == null)
                    {
                        // запомнить у контакта из нового списка есть аватар или нет
                        contact.HasAvatar = (await App.Locator.ApiHandlersFabric.AvatarGetter.GetAvatarDataAsync(contact.Email, contact.DisplayName)) != null;
                    }
                }

                _handlersFabric.CacheHandler.SaveContacts(newContacts);
            }
            finally
            {
                // This is released in finally, so an exception while probing cannot leave the lock
                // held and block later loads and AddNewContacts.
                ContactsLock.Set();
            }
        }

        /// <summary>
        /// Called when leaving the current account so that probing stops between contacts.
        /// </summary>
        public void StopPreloadingAvatars()
        {
            if (PreloadingCancelationTokenSource != null)
            {
                PreloadingCancelationTokenSource.Cancel();
                PreloadingCancelationTokenSource = null;
            }
        }

        // добавить новые контакты из адресной книги
        public void AddNewContacts(List<string> addresses)
        {
            // Waits for any avatar pass to finish, so the shared list is not changed while it is
            // being saved.
            ContactsLock.WaitOne();

            foreach (var emailnickpair in addresses.Select(address=>address.ExtractEmailNickPair(true)))
            {
                // The first address that fails to parse ends the whole loop; addresses after it
                // are not added.
                if (emailnickpair == null)
                    break;

                // Only an exact, case-sensitive email match counts as a duplicate.
                if (!Contacts.Any(c => c != null && c.Email != null && c.Email.Equals(emailnickpair[0])))
                    Contacts.Add(new Contact { Email = emailnickpair[0], Name = emailnickpair[1] });
            }

            ContactsLock.Set();
        }


        /// <summary>
        /// The state passed through the phone search to ContactsSearchCallback.
        /// </summary>
        private class ContactsSearchState
        {
            public bool IsFromCache { get; set; }
            public RequestContext Context { get; set; }
        }
    }
}
