using Microsoft.Xna.Framework;
using System;
using System.Linq;
using System.Text;

namespace BulletEngine
{
    /// <summary>
    /// Formats numbers into caller-supplied buffers so no temporary strings are allocated per call.
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// Indexed by digit + 9, so remainders from -9 to 9 all map to a valid slot. A negative
        /// remainder picks the matching digit from the left half.
        /// </summary>
        private static readonly char[] _itoa_digits = { 
                                               // символы для знака отрицательных чисел
                                               '9', '8', '7', '6', '5', '4', '3', '2', '1',
                                               '0', // сам ноль, стоит в середине массива
                                               // цифры
                                               '1', '2', '3', '4', '5', '6', '7', '8', '9' };


        /// <summary>
        /// tempBuffer must hold every digit plus a sign: 11 chars for any int. Padding zeros go
        /// before any minus sign, so -5 padded to 3 gives "0-5".
        /// </summary>
        public static void itoa(int val, int minLengthZeroPadded, char[] tempBuffer, StringBuilder outputString)
        {
            int idx = 0;
            // получаем знак числа 
            bool is_negative = (val < 0);

            // выводим цифры числа в порядке, обратном записи
            int digit = 0;
            char buff = '\0';
            do
            {
                // For a negative val, % and / truncate toward zero, giving a remainder from -9 to
                // 0. This avoids negating int.MinValue, which would overflow.
                digit = val % 10;
                val /= 10;
                buff = _itoa_digits[digit + 9];
                tempBuffer[idx] = buff;
                idx++;
            } while (val != 0);

            // если исходное число было отрицательным - ставим знак
            if (is_negative)
            {
                tempBuffer[idx] = '-';
                idx++;
            }

            // идем к началу строки, записывая в обратном порядке
            int numDigits = idx;
            // Digits were written least significant first. Reversing in place gives reading order,
            // e.g. 123 is stored "321" and then swapped to "123".
            idx--;
            for (int i = 0; idx > i; idx--, i++)
            {
                char tempC = tempBuffer[idx];
                tempBuffer[idx] = tempBuffer[i];
                tempBuffer[i] = tempC;
            }

            // Zero-Pad front of string if necessary
            for (int i = numDigits; i < minLengthZeroPadded; i++)
                outputString.Append('0');

            // write constructed digit array to the output string
            outputString.Append(tempBuffer, 0, numDigits);
        }

        /// <summary>
        /// Writes the fraction digits, the point, the integer digits and the sign in reverse, then
        /// flips them. tempBuffer must fit all of them. Values beyond the long range do not survive
        /// the casts.
        /// </summary>
        public static void ftoa(double val, int decimalDigits, char[] tempBuffer, StringBuilder outputString)
        {
            int idx = 0;

            // Round the last decimal place.
            val = Math.Round(val, decimalDigits);

            // Obtain sign of number
            bool is_negative = (val < 0);

            // Work on absolute value of number
            val = Math.Abs(val);

            // Split value into to two parts
            long intPart = (long)((decimalDigits == 0) ? val + .5 : val);   // integer part of the value
            // With decimalDigits = 2 and val = 3.14, intPart = 3 and fracPart = (0.14 * 100 + .5)
            // truncated to 14.
            double fractionMultiplier = Math.Pow(10, decimalDigits);
            long fracPart = (long)((val - intPart) * fractionMultiplier + .5);  // fractional part of the value

            // write constructed digit array for decimal part
            int i = 0;
            // Fraction digits are emitted least significant first, so leading zeros such as .05
            // are kept. The loop runs exactly decimalDigits times.
            for (; i < decimalDigits; i++)
            {
                long digit = fracPart % 10;
                fracPart /= 10;
                char buff = _itoa_digits[digit + 9];    // index cannot be negative so we add 9 to offset
                tempBuffer[idx] = buff;
                idx++;
            }

            if (decimalDigits > 0) // Zero width is the same as casting to int
            {
                tempBuffer[idx] = '.';
                idx++;
            }

            // extract and convert each digit of the integer part, at least one
            // writes in reverse order
            do
            {
                long digit = intPart % 10;
                intPart /= 10;
                char buff = _itoa_digits[digit + 9];    // index cannot be negative so we add 9 to offset
                tempBuffer[idx] = buff;
                idx++;
            } while (intPart != 0); // while digits remain

            if (is_negative) // add sign if number is negative
            {
                tempBuffer[idx] = '-';
                idx++;
            }

            // Note: we determine the number of numdigits (numDigits) while writing to the buffer
            int numDigits = idx;

            // correct the order of the digits in the number and
            // write the digit array in the correct order: from left to right
            idx--;
            for (i = 0; idx > i; idx--, i++)
            {
                // swap 
                char tempC = tempBuffer[idx];
                tempBuffer[idx] = tempBuffer[i];
                tempBuffer[i] = tempC;
            }

            outputString.Append(tempBuffer, 0, numDigits);
        }

        /// <summary>
        /// Clears outputString first, so the result holds only the label and the value.
        /// </summary>
        public static void PrintLabeledValue(string label, int val, StringBuilderNG outputString)
        {
            outputString.Clear();
            outputString.Append(label);
            outputString.AppendInt(val);
        }

        public static void PrintLabeledValue(string label, double val, int decimalDigits, StringBuilderNG outputString)
        {
            outputString.Clear();
            outputString.Append(label);
            outputString.AppendFloat(val, decimalDigits);
        }
    }
}
