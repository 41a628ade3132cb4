using System;

namespace Telderia.UI.Services
{
    /// <summary>
    /// Image URIs for the screen in use: each image is shipped once per screen class as
    /// /Images/{name}.screen-{wvga|720p|wxga}.png.
    /// </summary>
    public static class MultiResImageChooser
    {
        public static Uri LoginLogo { get { return Choose("login_logo"); } }
        public static Uri RamblerLogo { get { return Choose("rambler_logo"); } }
        public static Uri YandexLogo { get { return Choose("yandex_logo"); } }
        public static Uri ProfileNoAvatar { get { return Choose("profile_no_avatar"); } }
        public static Uri FoldersInbox { get { return Choose("folders_inbox"); } }
        public static Uri FoldersSent { get { return Choose("folders_sent"); } }
        public static Uri FoldersDraft { get { return Choose("folders_draft"); } }
        public static Uri FoldersSpam { get { return Choose("folders_spam"); } }
        public static Uri FoldersBin { get { return Choose("folders_bin"); } }
        public static Uri FoldersCustom { get { return Choose("folders_custom"); } }
        public static Uri FoldersLocked { get { return Choose("folders_locked"); } }

        private static Uri Choose(string name)
        {
            // Scale 1.0 is WVGA (480x800), 1.5 is 720p (720x1280) and 1.6 is WXGA (768x1280).
            double scale = PlatformHelper.ScreenScale;
            string screen = scale >= 1.6 ? "wxga" : (scale >= 1.5 ? "720p" : "wvga");
            return new Uri(string.Format("/Images/{0}.screen-{1}.png", name, screen), UriKind.Relative);
        }
    }
}
