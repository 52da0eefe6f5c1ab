/*
 * Shows the application's modal message boxes for errors, information and Yes/No questions, all
 * under one caption.
 */
using System.Windows;

namespace TalkMail
{
    public class MessageShowHelper
    {
        const string caption = "TalkMail 2.0";

        public static void MessageError(string message)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void MessageInfo(string message)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// True only when the user answers Yes.
        /// </summary>
        public static bool ConfirmAction(string message)
        {
            // Any answer other than Yes gives false.
            return MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }
}
