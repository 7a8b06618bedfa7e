/*
 * Validates and parses numeric text typed by the user. Validate and ValidateAritmetic share
 * DoValidation, which returns null when the text is acceptable and otherwise an error message
 * ready to show. Parsing accepts a comma or a dot as decimal separator, and a trailing "!" marks a
 * forced value that skips the range check. The arithmetic parsers also accept one binary plus or
 * minus between two numbers, such as "10+2.5".
 */
using System;
using System.Globalization;

namespace MicroscopeCommon.Utilities
{
    public static class Number
    {
        public static string Validate(string value, string unit, int precision, int min, int max, bool zero = false)
        {
            return DoValidation(value, unit, precision, min, max, zero, false);
        }

        /// <summary>
        /// Same checks as Validate, but the text may be a sum or difference of two numbers, which
        /// is evaluated before precision and range are checked.
        /// </summary>
        public static string ValidateAritmetic(string value, string unit, int precision, int min, int max, bool zero = false)
        {
            return DoValidation(value, unit, precision, min, max, zero, true);
        }

        private static string DoValidation(string value, string unit, int precision, int min, int max, bool zero, bool arithmetic)
        {
            if (value == null || value == "")
            {
                return "Required value.";
            }

            bool forceSet = false;
            // TrimEnd removes every trailing '!', so "5!!" is handled as "5" with forceSet on.
            if (value.EndsWith("!"))
            {
                value = value.TrimEnd('!');
                forceSet = true;
            }

            double convertedValue = 0;

            if (arithmetic)
            {
                if (!TryParseDoubleArtmetic(value, out convertedValue))
                {
                    return "Value must be numeric or include plus/minus operators.";
                }
            }
            else
            {
                if (!TryParseDouble(value, out convertedValue))
                {
                    return "Value must be numeric.";
                }
            }

            int convertedIntValue;
            // With precision 0 the text itself must also parse as an int, so "5.0" is rejected as
            // non-numeric even though its value is whole.
            if (precision == 0 && !int.TryParse(value, out convertedIntValue))
            {
                return "Value must be numeric.";
            }

            // Precision is checked by rounding: with precision 1, 1.23 rounds to 1.2, which
            // differs from 1.23, so the one-digit message is returned.
            if (Math.Round(convertedValue, precision) != convertedValue)
            {
                if (precision == 0)
                {
                    return "Value must be a whole number.";
                }
                else if (precision == 1)
                {
                    return "Maximum precision of value is one digit after decimal point.";
                }
                else
                {
                    return "Maximum precision of value is " + precision.ToString() + " digits after decimal point.";
                }
            }

            // A forced value skips only the range check; the numeric and precision checks above
            // still apply.
            if (!forceSet)
            {
                if (convertedValue < min || convertedValue > max)
                {
                    // With zero set, exactly 0 passes outside the range: for min 10, max 100 and
                    // unit "mm", "0" passes while "5" gets "Value must be between 10mm and 100mm
                    // or 0mm."
                    if (!(convertedValue == 0 && zero))
                    {
                        return "Value must be between " + min.ToString() + unit + " and " + max.ToString() + unit +
                               (zero ? " or 0" + unit + "." : ".");
                    }
                }
            }

            return null;
        }

        public static double ParseDouble(string value)
        {
            double convertedValue;
            if (!TryParseDouble(value, out convertedValue))
            {
                throw new ArgumentException(@"Value can not be converted to double.");
            }

            return convertedValue;
        }

        public static bool TryParseDouble(string value, out double convertedValue)
        {
            // The comma becomes a dot, so "1,5" parses as 1.5, and the invariant culture reads the
            // dot as the decimal point whatever the system locale is.
            value = value.Replace(',', '.').TrimEnd('!');

            return double.TryParse(
                value,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out convertedValue);
        }

        public static double ParseDoubleArtmetic(string value)
        {
            double convertedValue;
            if (!TryParseDoubleArtmetic(value, out convertedValue))
            {
                throw new ArgumentException(@"Value can not be converted to double.");
            }

            return convertedValue;
        }

        public static bool TryParseDoubleArtmetic(string value, out double convertedValue)
        {
            convertedValue = 0;

            int indPlus = value.LastIndexOf("+");
            int indMinus = value.LastIndexOf("-");

            // An operator must sit at index 1 or later, so a leading sign as in "-5" stays part of
            // a plain number and is not read as subtraction.
            bool plusOp = indPlus >= 1;
            bool minusOp = indMinus >= 1;

            // Text with both operators past its first character, such as "5+-2", is rejected.
            if (plusOp & minusOp)
            {
                return false;
            }
            else if (!plusOp && !minusOp)
            {
                return TryParseDouble(value, out convertedValue);
            }

            // The split is at the last operator, so "2-3-1" splits into "2-3" and "1", and the
            // first part then fails to parse.
            int opInd = plusOp ? indPlus : indMinus;

            double firstValue;
            if (!TryParseDouble(value.Substring(0, opInd), out firstValue))
            {
                return false;
            }

            double secondValue;
            if (!TryParseDouble(value.Substring(opInd + 1, value.Length - opInd - 1), out secondValue))
            {
                return false;
            }

            if (plusOp)
            {
                // The sum is computed in decimal, so "0.1+0.2" gives 0.3 rather than
                // 0.30000000000000004; operands too large for decimal make the cast throw
                // OverflowException.
                convertedValue = (double) ((decimal) firstValue + (decimal) secondValue);
            }
            else
            {
                convertedValue = (double) ((decimal) firstValue - (decimal) secondValue);
            }

            return true;
        }

        public static int ParseIntArtmetic(string value)
        {
            int convertedValue;
            if (!TryParseIntArtmetic(value, out convertedValue))
            {
                throw new ArgumentException(@"Value can not be converted to double.");
            }

            return convertedValue;
        }

        public static bool TryParseIntArtmetic(string value, out int convertedValue)
        {
            value = value.TrimEnd('!');

            convertedValue = 0;

            int indPlus = value.LastIndexOf("+");
            int indMinus = value.LastIndexOf("-");

            bool plusOp = indPlus >= 1;
            bool minusOp = indMinus >= 1;

            if (plusOp & minusOp)
            {
                return false;
            }
            else if (!plusOp && !minusOp)
            {
                // Integers are parsed with int.TryParse in the current culture, and unlike the
                // double path no comma is replaced.
                return int.TryParse(value, out convertedValue);
            }

            int opInd = plusOp ? indPlus : indMinus;

            int firstValue;
            if (!int.TryParse(value.Substring(0, opInd), out firstValue))
            {
                return false;
            }

            int secondValue;
            if (!int.TryParse(value.Substring(opInd + 1, value.Length - opInd - 1), out secondValue))
            {
                return false;
            }

            if (plusOp)
            {
                convertedValue = firstValue + secondValue;
            }
            else
            {
                convertedValue = firstValue - secondValue;
            }

            return true;
        }
    }
}
