// Stand-in for Microsoft.Phone.UserData (the phone's contacts, filled by the host in PhoneHost.Contacts) and Microsoft.Xna.Framework.Media.MediaLibrary (saved pictures recorded in PhoneHost.SavedPictures).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Microsoft.Phone.UserData
{
    public enum FilterKind { None, DisplayName, EmailAddress, PhoneNumber, PinnedToStart, Identifier }

    public class ContactEmailAddress
    {
        public ContactEmailAddress(string emailAddress) { EmailAddress = emailAddress; }
        public string EmailAddress { get; private set; }
    }

    /// <summary>A phone contact; the host creates them (stand-in constructor) and adds them to PhoneHost.Contacts.</summary>
    public class Contact
    {
        public Contact(string displayName, params string[] emailAddresses)
        {
            DisplayName = displayName;
            EmailAddresses = (emailAddresses ?? new string[0]).Select(e => new ContactEmailAddress(e)).ToList();
        }
        public string DisplayName { get; private set; }
        public IEnumerable<ContactEmailAddress> EmailAddresses { get; private set; }
    }

    public class ContactsSearchEventArgs : EventArgs
    {
        internal ContactsSearchEventArgs(string filter, FilterKind kind, IEnumerable<Contact> results, object state)
        {
            Filter = filter;
            FilterKind = kind;
            Results = results;
            State = state;
        }
        public string Filter { get; private set; }
        public FilterKind FilterKind { get; private set; }
        public IEnumerable<Contact> Results { get; private set; }
        public object State { get; private set; }
    }

    /// <summary>Searches PhoneHost.Contacts on a pool thread and raises SearchCompleted there, as the phone does.</summary>
    public sealed class Contacts
    {
        public event EventHandler<ContactsSearchEventArgs> SearchCompleted;

        public void SearchAsync(string filter, FilterKind filterKind, object state)
        {
            List<Contact> all;
            lock (PhoneHost.Contacts) all = PhoneHost.Contacts.ToList();
            var f = filter ?? "";
            IEnumerable<Contact> found;
            switch (filterKind)
            {
                case FilterKind.None: found = all; break;
                case FilterKind.DisplayName:
                    found = all.Where(c => (c.DisplayName ?? "").Split(' ').Any(w => w.StartsWith(f, StringComparison.OrdinalIgnoreCase))); break;
                case FilterKind.EmailAddress:
                    found = all.Where(c => c.EmailAddresses.Any(e => string.Equals(e.EmailAddress, f, StringComparison.OrdinalIgnoreCase))); break;
                // PhoneNumber, PinnedToStart and Identifier searches give no contacts in this
                // stub, unlike the phone, which filters its contacts by them.
                default: found = new Contact[0]; break;
            }
            var results = found.ToList();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var h = SearchCompleted;
                if (h != null) h(this, new ContactsSearchEventArgs(filter, filterKind, results, state));
            });
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public sealed class Picture
    {
        internal Picture(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>The media library: SavePicture records into PhoneHost.SavedPictures (throws InvalidOperationException while PhoneHost.MediaLibraryBusy).</summary>
    public sealed class MediaLibrary
    {
        public Picture SavePicture(string name, Stream source)
        {
            if (source == null) throw new ArgumentNullException("source");
            var ms = new MemoryStream();
            source.CopyTo(ms);
            return SavePicture(name, ms.ToArray());
        }

        public Picture SavePicture(string name, byte[] imageBuffer)
        {
            if (imageBuffer == null) throw new ArgumentNullException("imageBuffer");
            if (PhoneHost.MediaLibraryBusy) throw new InvalidOperationException("The media library is in use by the desktop sync client.");
            lock (PhoneHost.SavedPictures) PhoneHost.SavedPictures.Add(new SavedPicture { Name = name, Data = imageBuffer });
            return new Picture(name);
        }
    }
}
