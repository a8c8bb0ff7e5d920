/*
 * Returns the user's preferred UI language as a culture-style name on each platform. Windows asks
 * GetUserPreferredUILanguages for names and keeps the first. Linux reads the locale environment
 * variables. macOS delegates to Cocoa.
 */
using System;
using System.Runtime.InteropServices;

namespace Core.CoreOS.System
{
    public static class SystemLanguage
    {
        // https://blogs.msdn.microsoft.com/junfeng/2007/03/20/getuserpreferreduilanguages-native-and-managed-version-for-vista-ez-mui/
        internal enum Language :uint
        {
            /// <summary>
            /// MUI_LANGUAGE_NAME asks for names such as "en-US" instead of numeric ids.
            /// </summary>
            MUI_LANGUAGE_ID =            0x4,             // Use traditional language ID convention
            MUI_LANGUAGE_NAME =          0x8              // Use ISO language (culture) name convention
        }

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool GetUserPreferredUILanguages(
            UInt32 dwFlags,
            ref UInt32 pulNumLanguages,
            [Out]
            char[] pwszLanguagesBuffer,
            ref UInt32 pcchLanguagesBuffer);

        public static string GetUserLanguage()
        {
            switch (Platform.OSType)
            {
                case Platform.Windows:
                    return WindowsGetUserLanguage();
                case Platform.Linux:
                    return LinuxGetUserLanguage();
                case Platform.macOS:
                    return MacGetUserLanguage();
            }

            // Reached only for an OSType outside the three platform constants.
            return "";
        }

        private static string LinuxGetUserLanguage()
        {
            var language = Environment.GetEnvironmentVariable("LANGUAGE");

            if (string.IsNullOrEmpty(language))
                language = Environment.GetEnvironmentVariable("LC_ALL");

            if (string.IsNullOrEmpty(language))
                language = Environment.GetEnvironmentVariable("LANG");

            // Only a null value is replaced, so a LANG that is set but empty yields an empty
            // result.
            if (language == null)
                language = "en-US";

            // Drops the encoding suffix: "en_US.UTF-8" becomes "en_US", and the replace below then
            // gives "en-US".
            var pieces = language.Split('.');

            if (pieces.Length > 1)
                language = pieces[0];

            return language.Replace('_', '-');
        }

        private static string MacGetUserLanguage()
        {
            return Core.CoreOS.System.MacOS.Cocoa.GetUserLanguage();
        }

        private static string WindowsGetUserLanguage()
        {

            UInt32 pulNumLanguages = 0;

            UInt32 BufLength = 0;

            // The first call passes a null buffer only to learn the required length in characters,
            // terminators included.
            if (GetUserPreferredUILanguages((UInt32)Language.MUI_LANGUAGE_NAME, ref pulNumLanguages, null, ref BufLength))
            {

                char[] pwszLanguagesBuffer = new char[BufLength];
                if (GetUserPreferredUILanguages((UInt32)Language.MUI_LANGUAGE_NAME, ref pulNumLanguages, pwszLanguagesBuffer, ref BufLength))
                {
                    string returnValue = new string(pwszLanguagesBuffer);
                    // The buffer holds NUL-separated names ending in an extra NUL, most preferred
                    // first, so "en-US\0fr-FR\0\0" returns "en-US".
                    return returnValue.Split(new Char[] { '\0' })[0];
                }

            }

            return "";


        }

    }

}
