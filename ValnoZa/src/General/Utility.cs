namespace ValnoZa.General
{
    public class Utility
    {
        /// <summary>
        /// Pluralise a number string based
        /// Put "{0}" in the format string to be replaced with an "s" if plural
        /// </summary>
        public static string PluraliseNumString(string format, int number)
        {
            var numberString = string.Empty;
            // Only exactly 1 is singular; 0 and negative numbers get "s". The number itself is
            // never inserted.
            if (number == 1)
            {
                numberString = string.Format(format, "");
            }
            else
            {
                numberString = string.Format(format, "s");
            }

            return numberString;
        }
    }
}
