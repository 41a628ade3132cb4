/*
 * Keeps the stored account list, per-account preferences, common preferences and the last used
 * email, each in its own ApplicationSettings entry. Accounts and the preference list are loaded
 * into fields on first use, changed in memory, and written back whole after each change.
 * IfAccountExist moves a single-account entry and its single preference entry into the list forms,
 * then deletes the single entries. The preference, common preference and last-email methods lock
 * the caller-supplied sync object and mostly swallow exceptions; the account methods take no lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telderia.Model;

namespace Telderia.Api.Service
{
    public class Settings
    {
        #region Const

        private static String _preferenceInfoKey = "PreferenceInfo";
        private const string AccountsKey = "accounts"; 
        private const string PreferncesKey = "preferences";
        private const string CommonPreferencesKey = "commonPreferences";
        private const string LastEmail = "lastEmail";
        #endregion Const

        #region variable
        /// <summary>
        /// Lock object supplied by the caller, so instances given the same object serialize their
        /// storage access.
        /// </summary>
        private readonly object _syncObj;
        private readonly string _accountInfoKey = string.Empty;
        /// <summary>
        /// This field and _preferenceSetting hold the single-account and single-preference entries,
        /// keyed by their types' full names; IfAccountExist is the only reader here and removes
        /// them after copying.
        /// </summary>
        private readonly ApplicationSettings<AccountInfo> _accountSetting;
        private readonly ApplicationSettings<List<AccountInfo>> _accountsSetting = new ApplicationSettings<List<AccountInfo>>(AccountsKey); 

        private AccountInfo _accountInfo;
        private readonly ApplicationSettings<PreferenceInfo> _preferenceSetting;
        private readonly ApplicationSettings<List<PreferenceInfo>> _preferenceListSetting = new ApplicationSettings<List<PreferenceInfo>>(PreferncesKey);
        
        private readonly ApplicationSettings<CommonPreference> _commonPreferenseSetting = new ApplicationSettings<CommonPreference>(CommonPreferencesKey);

        /// <summary>
        /// In-memory account list, loaded lazily by the Accounts getter and changed in place by the
        /// account methods before each write.
        /// </summary>
        private List<AccountInfo> _accounts;
        /// <summary>
        /// Cached common preferences; once set, GetCommonPreferences returns it without reading
        /// storage.
        /// </summary>
        private CommonPreference _commonPreference;

        private readonly ApplicationSettings<string> _lastEmailSetting = new ApplicationSettings<string>(LastEmail); 
        #endregion variable
        
        #region constructore

        public Settings(object syncObj)
        {
            _syncObj = syncObj;
            _accountInfoKey = typeof(AccountInfo).FullName;
            _preferenceInfoKey = typeof(PreferenceInfo).FullName;
            _accountSetting = new ApplicationSettings<AccountInfo>(_accountInfoKey);
            _preferenceSetting = new ApplicationSettings<PreferenceInfo>(_preferenceInfoKey);
        }
        #endregion constructore


        #region Public properties

        public AccountInfo AccountInfo
        {
            get
            {
                return _accountInfo;
            }
            set
            {
                _accountInfo = value;
            }
        }

        /// <summary>
        /// Never returns null: the stored list is used when present and non-null; otherwise an
        /// empty list is created, and it is not written until a change saves it.
        /// </summary>
        public List<AccountInfo> Accounts
        {
            get
            {
                if (_accounts == null)
                {
                    if (_accountsSetting.IsExist)
                    {
                        var settings = _accountsSetting.GetSettings();
                        if (settings != null)
                        { 
                            _accounts = settings;
                        }
                    }

                    if (_accounts == null)
                    {
                        _accounts = new List<AccountInfo>();                    
                    }
                }

                return _accounts;
            }

            // Setting null drops the cache and deletes the stored list, so the next get starts
            // from an empty list.
            private set
            {
                _accounts = value;
                if (_accounts != null)
                {
                    _accountsSetting.SetSettings(_accounts);
                }
                else if(_accountsSetting.IsExist)
                {
                    _accountsSetting.Remove();
                }

                SaveSettings();
            }
        }
        #endregion


        #region Public methods

        /// <summary>
        /// Accounts are matched by their Account value, and a match is replaced at the same index,
        /// keeping the old UnreadCounter. E.g. for [a, b, c], adding a new b puts it at index 1
        /// with b's old counter, and a new d goes to the end. Two stored entries with the same
        /// Account make SingleOrDefault throw.
        /// </summary>
        public void AddAccount(AccountInfo accountInfo)
        {
            var account = Accounts.SingleOrDefault(x => x.Account.Equals(accountInfo.Account));
            if (account != null)
            {
                var index = Accounts.IndexOf(account);
                accountInfo.UnreadCounter = account.UnreadCounter;
                Accounts.Remove(account);
                Accounts.Insert(index, accountInfo);
            }
            else
            { 
                Accounts.Add(accountInfo);
            }
            _accountsSetting.SetSettings(Accounts);
            SaveSettings();
        }

        /// <summary>
        /// An unknown account is ignored and nothing is written.
        /// </summary>
        public void RemoveAccount(string account)
        {
            var accountInfo = Accounts.SingleOrDefault(x => x.Account.Equals(account));
            if (accountInfo == null)
            {
                return;
            }
            Accounts.Remove(accountInfo);
            _accountsSetting.SetSettings(Accounts);
            SaveSettings();
        }


        /// <summary>
        /// The counter changes in place on the list entry, then the whole list is rewritten; an
        /// unknown account is ignored.
        /// </summary>
        public void UpdateAccountUnreadCounter(string account, int unreadCounter)
        {
            var accountInfo = Accounts.SingleOrDefault(x => x.Account.Equals(account));
            if (accountInfo != null)
            {
                accountInfo.UnreadCounter = unreadCounter;

                _accountsSetting.SetSettings(Accounts);
                SaveSettings();
            }
        }

        /// <summary>
        /// Очищает пароль на почтовом аккаунте
        /// </summary>
        /// <param name="account">Почта аккаунта</param>
        public void ClearPassword(string account)
        {
            var accountInfo = Accounts.SingleOrDefault(x => x.Account.Equals(account));
            if (accountInfo != null)
            {
                accountInfo.Password = string.Empty;
                _accountsSetting.SetSettings(Accounts);
                SaveSettings();
            }
        }

        /// <summary>
        /// Returns whether a current account could be set. If a single-account entry is stored, it
        /// is appended to the list and made current, and its single preference entry moves into the
        /// preference list under that account's name. Otherwise the first stored account becomes
        /// current, and false means the list is empty.
        /// </summary>
        public bool IfAccountExist()
        {
            if (_accountSetting.IsExist)
            {
                var info = _accountSetting.GetSettings();
                if (Accounts == null)
                {
                    Accounts = new List<AccountInfo>();
                }
                Accounts.Add(info);

               
                    AccountInfo = info;
                // The list is written before the single-account entry is deleted.
                _accountsSetting.SetSettings(Accounts);
                _accountSetting.Remove();
                if (_preferenceSetting.IsExist)
                {
                    // The preference list may not have been loaded yet; the stored one is read first.
                    if (PreferenceInfos == null && _preferenceListSetting.IsExist)
                    {
                        PreferenceInfos = _preferenceListSetting.GetSettings();
                    }
                    if( PreferenceInfos == null)
                    {
                        PreferenceInfos = new List<PreferenceInfo>();
                    }

                    PreferenceInfo preferenceInfo = _preferenceSetting.GetSettings();
                    if (preferenceInfo != null)
                    {
                        preferenceInfo.AccountName = info.Account;
                        PreferenceInfos.Add(preferenceInfo);
                        _preferenceListSetting.SetSettings(PreferenceInfos);

                        // Common preferences are seeded from the moved entry only when none is
                        // cached, but the cached or new value is written either way.
                        if (_commonPreference == null)
                        {
                            _commonPreference = new CommonPreference()
                                                    {
                                                        MailListShowAvatars = preferenceInfo.MailListShowAvatars,
                                                        MailListShowSnippets = preferenceInfo.MailListShowSnippets
                                                    };
                        }
                    
                        _commonPreferenseSetting.SetSettings(_commonPreference);
                    }
                    _preferenceSetting.Remove();
                }
               

                   SaveSettings();
                return true;
            }
                if (Accounts != null && Accounts.Count != 0)
                {
                    AccountInfo = Accounts[0];
                    return true;
                }
            return false;
        }

        private void SaveSettings()
        {
        }
        #endregion Public methods
        #region working with last email via settings

        /// <summary>
        /// Storage failures are swallowed, so the caller gets no sign that the email was not saved.
        /// </summary>
        public void SaveLastEmail(string email)
        {
            lock (_syncObj)
            {
                try
                {
                    _lastEmailSetting.SetSettings(email);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Removes the stored email only if one exists; exceptions are swallowed.
        /// </summary>
        public void ClearLastEmail()
        {
            lock (_syncObj)
            {
                try
                {
                    if (_lastEmailSetting.IsExist)
                    {
                        _lastEmailSetting.Remove();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Returns an empty string when nothing is stored or reading throws.
        /// </summary>
        public string GetLastEmail()
        {
            lock (_syncObj)
            {
                try
                {
                    return _lastEmailSetting.IsExist ? _lastEmailSetting.GetSettings() : string.Empty;
                }
                catch (Exception)
                {
                }
            }
            return string.Empty;
        }
        #endregion
        #region working with account preferences

        private List<PreferenceInfo> PreferenceInfos { get; set; }

        /// <summary>
        /// Returns the account's preferences, creating and saving defaults for an account not yet
        /// listed: notifications on, not depersonalized, not all day, from 09:00 to 22:00. Any
        /// exception inside the lock gives null.
        /// </summary>
        public PreferenceInfo GetPreferences(string accountName)
        {
            lock (_syncObj)
            {
                try
                {
                    if (PreferenceInfos == null)
                    {
                        if (_preferenceListSetting.IsExist)
                        {
                            PreferenceInfos = _preferenceListSetting.GetSettings();
                        }
                        if (PreferenceInfos == null)
                        {
                            PreferenceInfos = new List<PreferenceInfo>();
                        }
                    }
                    // The first entry with a matching account name wins.
                    var preferenceInfo = PreferenceInfos.FirstOrDefault(x => x.AccountName.Equals(accountName));
                    if (preferenceInfo == null)
                    {
                        preferenceInfo = new PreferenceInfo
                        {
                            AccountName = accountName,
                            IsNotificationEnabled = true,
                            IsDepersonalizeNotification = false,
                            IsNotificationAllday = false,
                            NotificationFrom = new DateTime(2000, 1, 1, 9, 0, 0),
                            NotificationTill = new DateTime(2000, 1, 1, 22, 0, 0)
                        };
                        PreferenceInfos.Add(preferenceInfo);
                        _preferenceListSetting.SetSettings(PreferenceInfos);
                        SaveSettings();
                    }
                    return preferenceInfo;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the account's entry by name or adds it; either way the entry goes to the end of
        /// the list. Unlike GetPreferences, exceptions here reach the caller.
        /// </summary>
        public void SavePreferences(PreferenceInfo preferenceInfo)
        {
            lock (_syncObj)
            {
                if (PreferenceInfos == null)
                {
                    if (_preferenceListSetting.IsExist)
                    {
                        PreferenceInfos = _preferenceListSetting.GetSettings();
                    }
                    if (PreferenceInfos == null)
                    {
                        PreferenceInfos = new List<PreferenceInfo>();
                    }
                }
                if (PreferenceInfos.Any(x => x.AccountName.Equals(preferenceInfo.AccountName)))
                {
                    PreferenceInfos.Remove(
                        PreferenceInfos.SingleOrDefault(x => x.AccountName.Equals(preferenceInfo.AccountName)));
                }
                PreferenceInfos.Add(preferenceInfo);
                _preferenceListSetting.SetSettings(PreferenceInfos);
                SaveSettings();
            }
        }

        /// <summary>
        /// The lazy load, the removal and the write all happen under the lock.
        /// </summary>
        public void RemovePrefernces(string accountName)
        {
            lock (_syncObj)
            {
                if (PreferenceInfos == null && _preferenceListSetting.IsExist)
                {
                    PreferenceInfos = _preferenceListSetting.GetSettings();
                }
                if (PreferenceInfos == null)
                {
                    PreferenceInfos = new List<PreferenceInfo>();
                }
                if (PreferenceInfos.Any(x => x.AccountName.Equals(accountName)))
                {
                    PreferenceInfos.Remove(PreferenceInfos.SingleOrDefault(x => x.AccountName.Equals(accountName)));
                }

                // The list is written even when no entry matched.
                _preferenceListSetting.SetSettings(PreferenceInfos);
                SaveSettings();
            }
        } 
        #endregion

        #region working with common preferences

        /// <summary>
        /// A cached value wins; otherwise the stored value is read on each call without being
        /// cached, and a missing entry or an exception gives null.
        /// </summary>
        public CommonPreference GetCommonPreferences()
        {
            lock (_syncObj)
            {
                try
                {
                    if (_commonPreference != null)
                        return _commonPreference;

                    return _commonPreferenseSetting.IsExist ? _commonPreferenseSetting.GetSettings() : null;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        public void SaveCommonPreferences(CommonPreference commonPreference)
        {
            // The cache is updated before the lock and outside the try, so it holds the new value
            // even when the store write fails and the failure is swallowed.
            _commonPreference = commonPreference;
            lock (_syncObj)
            {
                try
                {
                    _commonPreferenseSetting.SetSettings(commonPreference);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion
    }
}
