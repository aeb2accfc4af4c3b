using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace App
{
    public static class Metadata
    {
        /// <summary>
        /// The name of the method that reads this.
        /// </summary>
        public static string MethodName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return new StackFrame(1).GetMethod().Name; }
        }

        public static class Application
        {
            // With the version line, the tray text must stay under 64 characters.
            public const string NAME = "Updater";
            public const string MINOR_VERSION = "1.0";
        }

        public static class Icon
        {
            public const string UpdaterLogo = "pack://application:,,,/Updater;component/Resources/Updater.ico";
        }

        public static class Window
        {
            public static class Updater
            {
                public const int MINIMUM_WIDTH = 300;
                public const int MINIMUM_HEIGHT = 300;

                // Top: half the area less half the window, so it is vertically centered.
                public const double VERTICALLY_CENTER = 2;
                public const double VERTICALLY_CENTER_DIVIDER = 2;

                // Left: the window's middle at 3/4 of the area's width.
                public const double HORIZONTALLY_CENTER = 4.0 / 3.0;
                public const double HORIZONTALLY_CENTER_DIVIDER = 2;
            }
        }
    }
}
