using System;
using System.Windows;
using App;
using LoggerLibrary;

namespace Updater
{
    /// <summary>
    /// Message boxes whose text also goes to the log when a logger is given.
    /// </summary>
    public static class CustomMessageBox
    {
        public static void ShowExclamation(string message)
        {
            Show(null, Metadata.Application.NAME, message, MessageBoxImage.Exclamation, null);
        }

        public static void ShowExclamation(Logger logger, string title)
        {
            Show(logger, title, title, MessageBoxImage.Exclamation, null);
        }

        public static void ShowExclamation(Logger logger, string title, string message)
        {
            Show(logger, title, message, MessageBoxImage.Exclamation, null);
        }

        /// <summary>
        /// message and details, when given, stand before the exception; owner, when given, owns
        /// the box.
        /// </summary>
        public static void ShowError(Logger logger, string title, Exception exception, string message, string details, Window owner)
        {
            string text = String.Join(Environment.NewLine, new[] { message, details, exception.ToString() });
            Show(logger, title, text.Trim(), MessageBoxImage.Error, owner);
        }

        private static void Show(Logger logger, string title, string message, MessageBoxImage image, Window owner)
        {
            if (logger != null)
            {
                logger.LogError(title, message);
            }
            if (owner != null)
            {
                MessageBox.Show(owner, message, title, MessageBoxButton.OK, image);
            }
            else
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, image);
            }
        }
    }
}
