using System;
using Intel.DSA.CrossCommonCore.Rules.Enums;

namespace Intel.DSA.CrossCommonCore.Controllers
{
    public class BaseLocalizationController
    {
        /// <summary>
        /// The culture name of the language, as the data URIs name it.
        /// </summary>
        public static string GetLanguageString(UserLanguage lang)
        {
            return lang switch
            {
                UserLanguage.English => "en-US",
                UserLanguage.French => "fr-FR",
                UserLanguage.German => "de-DE",
                UserLanguage.Spanish => "es-ES",
                UserLanguage.Japanese => "ja-JP",
                _ => throw new ArgumentOutOfRangeException(nameof(lang))
            };
        }
    }
}
