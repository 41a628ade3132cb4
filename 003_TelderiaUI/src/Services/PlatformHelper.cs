/*
 * Reports which phone OS level the device runs by comparing Environment.OSVersion with two fixed
 * versions. Also gives the screen scale factor as a ratio, computed on first use and cached in a
 * static field.
 */
using System;

namespace Telderia.UI.Services
{
    class PlatformHelper
    {
        static readonly Version WinPhone78Version = new Version(7, 10, 8858);
        static readonly Version WinPhone8Version = new Version(8, 0, 0);
        static double? _screenScale;

        /// <summary>
        /// Uses &gt;=, so it is also true on any device where IsWinPhone8 is true.
        /// </summary>
        public static bool IsWinPhone78 { get { return (Environment.OSVersion.Version >= WinPhone78Version); } }

        public static bool IsWinPhone8 { get { return (Environment.OSVersion.Version >= WinPhone8Version); } }

        public static double ScreenScale
        {
            get
            {
                // _screenScale stays null until the first read; later reads return the cached
                // value.
                if (!_screenScale.HasValue)
                {
                    if (PlatformHelper.IsWinPhone8)
                    {
                        try
                        {
                            // ScaleFactor is read through reflection on the host content. Any
                            // failure, such as a missing property or a value that is not a boxed
                            // int, is caught below and gives 1.0.
                            var scaleFactor = System.Windows.Application.Current.Host.Content.GetType().GetProperty("ScaleFactor").GetGetMethod()
                                                       .Invoke(System.Windows.Application.Current.Host.Content, null);
                            // The percentage becomes a ratio, e.g. 150 gives 1.5.
                            _screenScale = (int)scaleFactor / 100.0;
                        }
                        catch
                        {
                            _screenScale = 1.0;
                        }
                    }
                    else
                    {
                        // Devices below the IsWinPhone8 version always get 1.0.
                        _screenScale = 1.0;
                    }
                }

                return _screenScale.Value;
            }
        }
    }
}
