/*
 * Implements IAccountService with a login method whose body is empty.
 */
using Telderia.Model;
using Microsoft.Practices.Prism.Commands;

namespace Telderia.UI.Services
{
    public class AccountService : IAccountService
    {
        public void LoginAsync() { }
    }
}
