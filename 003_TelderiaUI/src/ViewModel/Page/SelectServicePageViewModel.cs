/*
 * Exposes account provider names for selection and a command that parses the chosen name back into
 * its provider type and opens the login page for it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Telderia.UI.Services;
using Telderia.Model;

namespace Telderia.UI.ViewModel.Page
{
	public class SelectServicePageViewModel : BaseViewModel
	{
		public IList<string> Services { get; set; }
		public ICommand NavigateToLoginPage { get; set; }

		public SelectServicePageViewModel()
		{
			NavigateToLoginPage = new DelegateCommand<string>(serviceName =>
			{
				// Parsing ignores case; a name matching no provider makes Enum.Parse throw.
				PageNavigationHelper.ShowLoginPage((AccountProviderType)Enum.Parse(typeof(AccountProviderType), serviceName, true));
			});

			// Names come from the enum's own ToString, so each entry parses back.
			Services = new List<string>
			{ 
				AccountProviderType.Other.ToString(),
				AccountProviderType.TeldeRia.ToString(),
				AccountProviderType.Google.ToString(),
				AccountProviderType.Outlook.ToString()
			};
		}
	}
}
