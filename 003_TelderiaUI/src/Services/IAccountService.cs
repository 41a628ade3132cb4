/*
 * Account service contract with a single LoginAsync member that returns nothing to the caller.
 */
using System.Windows;
using System.Windows.Controls;

using Microsoft.Phone.Controls;
using Telderia.UI.Localization;
using Telderia.Api;
using Telderia.Model;
using Telderia.UI.Model;

namespace Telderia.UI.Services
{
    public interface IAccountService
    {
        void LoginAsync();
    }
}
