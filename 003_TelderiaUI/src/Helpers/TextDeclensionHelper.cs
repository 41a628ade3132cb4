/*
 * Chooses the noun form that agrees with a count from three forms, ordered for one, for a few, and
 * for many. Each public method builds its three words, either as literal Russian text or as
 * localized strings, and passes them with the count to DefineDeclension.
 */
using Telderia.UI.Localization;

namespace Telderia.UI.Helpers
{
    public class TextDeclensionHelper
    {
        public static string GetFileTextDeclension(int number)
        {
            string[] words = { "файл", "файла", "файлов" };
            return DefineDeclension(number, words);
        }

        public static string GetPictureTextDeclension(int number)
        {
            string[] words = { "картинка", "картинки", "картинок" };
            return DefineDeclension(number, words);
        }

        public static string GetUnreadLetterDeclension(int number)
        {
            string declension1 = (Strings.UnreadMailTextDeclension1);
            string declension2 = (Strings.UnreadMailTextDeclension2);
            string declension3 = (Strings.UnreadMailTextDeclension3);
            string[] words = {declension1, declension2, declension3 };
            
            return DefineDeclension(number, words);
        }

        public static string GetAttachmentsCountDeclension(int number)
        {
            string word1 = (Strings.ReadMail_Link_Attachments1);
            string word2 = (Strings.ReadMail_Link_Attachments2);
            string word5 = (Strings.ReadMail_Link_Attachments5);
            string[] words = {word1,  word2, word5};
            return DefineDeclension(number, words);
        }

        public static string GetHiddenEmailsDeclension(int number)
        {
            string[] words = { " получатель", " получателя", " получателей" };
            return DefineDeclension(number,words);
        }

        /// <summary>
        /// For numbers below 10 or ending in 11–19 it uses the last two digits, otherwise only the
        /// last digit. For example, 21 gives dec 1 and words[0], 24 gives 4 and words[1], 112 gives
        /// 12 and words[2], 0 and 7 give words[2].
        /// </summary>
        private static string DefineDeclension(int number, string[] words)
        {
            var dec = 0;
            // A negative number leaves a negative dec that matches no branch, so the result is an
            // empty string.
            if (number < 10
                || (number % 100 >= 11 && number % 100 <= 19))
            {
                dec = number % 100;
            }
            else
            {
                dec = number%10;
            }
            if (dec == 1)
            {
                return words[0];
            }
            if (dec >= 2 && dec <= 4)
            {
                return words[1];
            }
            if (dec >= 5 && dec <= 19 || dec == 0)
            {
                return words[2];
            }
            return string.Empty;
        }
    }
}
