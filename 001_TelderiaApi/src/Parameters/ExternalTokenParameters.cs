/*
 * Wraps the account information needed to request an external token.
 */
using Telderia.Model;

namespace Telderia.Api.Parameters
{
    public class ExternalTokenParameters
    {
        public AccountInfo AccountInfo { get; set; }         
    }
}
