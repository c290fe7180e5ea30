using System;

namespace Pomocnicze
{
    /// <summary>
    /// Klasa układająca metody często wywoływane, wykorzystujące uniwersalne parsowanie wartości w tekście
    /// </summary>
    class tryParse
    {
        //konwersja wartosci
        #region --KONWERSJA / WARTOSCI--
        /// <summary>
        /// Zwraca NaN jeżeli nie konwersja wartosci na float nie powiedzie się
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static float toFloat(string text)
        {
            try
            {
                // Invariant culture: "1.5" parses on any device locale, while "1,5" does not and
                // yields NaN.
                return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return float.NaN;
        }
        /// <summary>
        /// Zwraca defaultValue, jeżeli nie konwersja wartosci na float nie powiedzie się
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static float toFloat(string text, float defaultValue)
        {
            try
            {
                return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return defaultValue;
        }

        /// <summary>
        /// Zwraca NaN jeżeli nie konwersja wartosci na float nie powiedzie się
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static float toFloat(object text)
        {
            // Only a string is parsed; any other object, including a boxed float, returns NaN.
            try
            {
                if (text is string) return float.Parse((string)text, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return float.NaN;
        }

        /// <summary>
        /// Zwraca null jeżeli nie konwersja wartosci na decimal nie powiedzie się
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static decimal? toDecimal(string text)
        {
            try
            {
                // Invariant culture, as in toFloat. Failure gives null, so a caller can tell it
                // apart from zero.
                return decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Zwraca defaultValue, jeżeli nie konwersja wartosci na decimal nie powiedzie się
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static decimal toDecimal(string text, decimal defaultValue)
        {
            try
            {
                return decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return defaultValue;
        }

        /// <summary>
        /// Zwraca null jeżeli nie konwersja wartosci na decimal nie powiedzie się
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static decimal? toDecimal(object text)
        {
            try
            {
                // Only a string is parsed; any other object, including a boxed decimal, returns
                // null.
                if (text is string) return decimal.Parse((string)text, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Zwraca null jeżeli nie konwersja wartosci na datetime nie powiedzie się
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static DateTime? toDateTime(string text)
        {
            try
            {
                // No culture is given, so the text is read with the current culture's date format.
                // Null or unparsable text returns null.
                return DateTime.Parse(text);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Zwraca 0 jeżeli nie mozliwe jest przekonwertowanie tekstu typu int do int
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static int toInt(string text)
        {
            try
            {
                // Uses the current culture, unlike the float and decimal parsers. Overflow counts
                // as failure: "3000000000" returns 0, the same as the text "0".
                return int.Parse(text);
            }
            catch
            {
            }
            return (0);
        }

        /// <summary>
        /// Zwraca lub defaultValue jeżeli nie mozliwe jest przekonwertowanie tekstu typu int do int
        /// jeżeli defaultValue nie zostanie dopisane zostanie wtedy 0
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static int toInt(string text, int defaultValue)
        {
            try
            {
                return int.Parse(text);
            }
            catch
            {
            }
            return (defaultValue);
        }

        /// <summary>
        /// Zwraca 0 jeżeli nie mozliwe jest przekonwertowanie tekstu typu long do long
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static long toLong(string text)
        {
            try
            {
                // Overflow counts as failure here too and gives 0.
                return long.Parse(text);
            }
            catch
            {
            }
            return (0);
        }

        /// <summary>
        /// Zwraca lub defaultValue jeżeli nie mozliwe jest przekonwertowanie tekstu typu long do long
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static long toLong(string text, long defaultValue)
        {
            try
            {
                return long.Parse(text);
            }
            catch
            {
            }
            return (defaultValue);
        }
        #endregion
        //wartosci bool
        #region --WARTOSCI / BOOL--
        /// <summary>
        /// Zwraca false lub przekonwertowany string do bool (0: false; 1: true)
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static bool toBool(string text)
        {
            // Failure gives false, so an unparsable value cannot be told apart from "0".
            return tryParse.toBool(text, false);
        }

        /// <summary>
        /// Zwraca defaultValue lub przekonwertowany string do bool (0: false; 1: true)
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static bool toBool(string text, bool defaultValue)
        {
            try
            {
                // Null returns defaultValue without throwing.
                if (text != null)
                {
                    // "1" and "0" are checked before bool.Parse, which accepts only "True" or
                    // "False" in any letter case. Values such as "yes" or "2" fall back to
                    // defaultValue.
                    if (text == "1") return true;
                    else if (text == "0") return false;
                    else return bool.Parse(text);
                }
            }
            catch
            {
            }
            return (defaultValue);
        }
        #endregion
    }
}
