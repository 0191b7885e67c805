using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace NorsaNo.Foundation
{
    /// <summary>
    /// A profile property of the current profile that holds a list of texts (an object[] of
    /// strings, e.g. one JSON text per fingerprint or token).
    /// </summary>
    internal static class ProfileTexts
    {
        public static IEnumerable<string> Read(string property)
        {
            return (HttpContext.Current.Profile.GetPropertyValue(property) as object[] ?? new object[0]).OfType<string>();
        }

        /// <summary>
        /// Pass callSave false to batch with other profile changes before one Save.
        /// </summary>
        public static void Write(string property, IEnumerable<string> texts, bool callSave)
        {
            HttpContext.Current.Profile.SetPropertyValue(property, texts.Cast<object>().ToArray());
            if (callSave)
                HttpContext.Current.Profile.Save();
        }
    }
}
