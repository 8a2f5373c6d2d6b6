using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace SQLBackupMaster.Data {
    /// <summary>
    /// The Enums class provides easy access to additional functionality of the enum data type
    /// </summary>
    /// <remarks>
    /// The listed methods in the class require to be stored in a class as they are not extensions to the Enums but rather
    /// static operations performed on enums. As such, they are stored within the Enums class.
    /// </remarks>
    public static class Enums {
        /// <summary>
        /// Returns the Description assigned to the enum value provided for parsing. If no such value is assigned, returns the string value of the enum
        /// </summary>
        /// <param name="value">The enum value for which the matching Description should be returned</param>
        /// <param name="makeLower">If true lowercase the entire string befor returning it</param>
        /// <returns>A string containing the description</returns>
        public static string GetEnumDescription(Enum value, bool makeLower = false) {
            // Falls back to the enum name when no DescriptionAttribute exists, so the result is
            // never null.
            string returnedString = GetAttribute<DescriptionAttribute>(value)?.Description ?? value.ToString();
            if (makeLower)
                return returnedString.ToLower();
            return returnedString;
        }


        /// <summary>
        /// Returns the attribute of the given type assigned to the enum value, or the default value if there is none
        /// </summary>
        /// <typeparam name="TAttribute">Any type of attribute</typeparam>
        /// <param name="enum">The enum value to inspect</param>
        /// <returns>The attribute found, or the default value</returns>
        public static TAttribute GetAttribute<TAttribute>(IConvertible @enum) {
            TAttribute attribute = default;
            if (@enum != null) {
                // The field is looked up by the value's name; a combined flags value or an
                // undefined number has no such field and gives the default.
                var fieldInfo = @enum.GetType().GetField(@enum.ToString(CultureInfo.InvariantCulture));
                // DefaultIfEmpty(null) makes the cast see null when there is no attribute; only
                // the first attribute of the type is returned.
                attribute = fieldInfo == null ? attribute : (TAttribute)(fieldInfo.GetCustomAttributes(typeof(TAttribute), false).DefaultIfEmpty(null).FirstOrDefault());
            }
            return attribute;
        }
        /// <summary>
        /// Returns the dictionary where the Key is the enum value and the Value holds the attribute of the given type assigned to it. Enum values without such an attribute are left out.
        /// </summary>
        /// <typeparam name="TEnum">The enum type for which to extract the values from.</typeparam>
        /// <typeparam name="RAttribute">The attribute to look for in each enum value</typeparam>
        public static Dictionary<Enum, RAttribute> GetEnumObjReference<TEnum, RAttribute>() {
            var result = new Dictionary<Enum, RAttribute>();

            // Every defined value is read, so aliases with the same number can give a duplicate
            // key and make Add throw.
            foreach (Enum value in Enum.GetValues(typeof(TEnum))) {
                RAttribute text = GetAttribute<RAttribute>(value);
                if (text != null)
                    result.Add(value, text);
            }
            return result;
        }
    }
}
