/*
 * States of a signed-in account: active, or with its session expired.
 */
namespace Telderia.Model
{
    public enum AccountStatus
    {
        Active,
        SessionExpired
    }
}
