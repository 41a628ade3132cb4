/*
 * Manages stored accounts and preferences by forwarding each call to a Settings object. Removing
 * an account also clears that account's cached data and avatar through the shared CacheHandler.
 * Changes to the current account or to the account list are announced by two parameterless events,
 * raised synchronously after the settings update.
 */
using System;
using System.Collections.Generic;
using Telderia.Model;

namespace Telderia.Api.Service
{
    public class AccountService
    {
        private readonly CacheHandler _cacheHandler;
        private readonly Settings _settings;
        private bool _isChanged;

        public event Action CurrentAccountChanged;
        public event Action AccountsCollectionChanged;

        public AccountService(CacheHandler cacheHandler)
        {
            _cacheHandler = cacheHandler;
            _settings = new Settings(new object());
        }

        public AccountInfo AccountInfo
        {
            get
            {
                return _settings.AccountInfo;
            }
            set
            {
                // The != test compares references unless AccountInfo overloads it. The new value
                // is stored either way, but CurrentAccountChanged fires only when the value
                // differs.
                _isChanged = _settings.AccountInfo != value;

                _settings.AccountInfo = value;

                if (_isChanged && CurrentAccountChanged != null)
                    CurrentAccountChanged();
            }
        }

        public List<AccountInfo> Accounts
        {
            get
            {
                return _settings.Accounts;
            }
        }

        public void ClearLastEmailInfo()
        {
            // The name is read before ClearLastEmail runs so it can still be passed to
            // RemoveAccount, which then removes it like any other account.
            string lastEmail = _settings.GetLastEmail();
            _settings.ClearLastEmail();
            RemoveAccount(lastEmail);
        }

        public void AddAccount(AccountInfo accountInfo)
        {
            // The event is raised after Settings.AddAccount returns, whether or not the account
            // was new.
            _settings.AddAccount(accountInfo);
            if (AccountsCollectionChanged != null)
                AccountsCollectionChanged();
        }

        public void RemoveAccount(string account)
        {
            // The settings entry, cached mail data, avatar and preferences are removed in turn,
            // and only then is the event raised. An exception in any step stops the remaining
            // steps and skips the event.
            _settings.RemoveAccount(account);
            _cacheHandler.RemoveAccountData(account);
            _cacheHandler.RemoveAccountAvatar(account);
            _settings.RemovePrefernces(account);
            if (AccountsCollectionChanged != null)
                AccountsCollectionChanged();
        }

        public void SaveLastEmail(string email)
        {
            _settings.SaveLastEmail(email);
        }

        public string GetLastEmail()
        {
            return _settings.GetLastEmail();
        }

        public List<PreferenceInfo> PreferenceInfos { get; set; }

        public PreferenceInfo GetPreferences(string accountName)
        {
            return _settings.GetPreferences(accountName);
        }

        public void SavePreferences(PreferenceInfo preferenceInfo)
        {
            _settings.SavePreferences(preferenceInfo);
        }

        public CommonPreference GetCommonPreferences()
        {
            return _settings.GetCommonPreferences();
        }

        public void SaveCommonPreferences(CommonPreference preferenceInfo)
        {
            _settings.SaveCommonPreferences(preferenceInfo);
        }

        public bool IfAccountExist()
        {
            return _settings.IfAccountExist();
        }

        public void UpdateAccountUnreadCounter(string account, int unreadCounter)
        {
            _settings.UpdateAccountUnreadCounter(account, unreadCounter);
        }

        public void ClearPassword(string account)
        {
            _settings.ClearPassword(account);
        }
    }
}
