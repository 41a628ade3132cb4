/*
 * Carries the Error and ShowSecurityImage strings from a mail send attempt.
 */
namespace Telderia.Model
{
    public class MailSendResult
    {
        public string Error { get; set; }
        public string ShowSecurityImage { get; set; }
    }
}
