/*
 * Plain holder for an account's name, avatar and unread counter text.
 */
namespace Telderia.Model
{
    public class Account
    {   
        public string Name { get; set; }
        public string Avatar { get; set; }
        public string UnreadCounter { get; set; }     
    }
}
