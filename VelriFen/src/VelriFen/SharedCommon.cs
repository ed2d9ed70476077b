/*
 * Keeps process-wide updater state in static fields and supplies static helpers that read machine
 * facts from the registry, the disk and WMI, and that start, stop, move and delete processes and
 * files. Registry paths are built with Set64BitPath, which probes the disk again through
 * Is64BitSystem, so properties repeat their reads on every access unless they cache, as HPSAPath
 * and UpdaterPath do. Language and country lookups fall back in stages and end at en-US or US
 * rather than failing. The delete, move and run helpers catch exceptions and report failure as
 * false or as a StatusCodeEnum value cast to int.
 */
using System;

namespace VelriFen
{
    /// <summary>
    /// Every member is static, so one copy of each field and cached path is shared by the whole
    /// process and by every thread that uses the class; nothing here takes a lock.
    /// </summary>
    public static class SharedCommon
    {
        #region "Internal global variables"

        /// <summary>
        /// ErrorText and the flags below are only initialised here, to empty or false. Apart from
        /// ForceUpdate, which AutoInstall reads, this class neither reads nor writes them, so their
        /// meaning and the order in which they are set belong to the callers. They are plain static
        /// fields with no synchronisation.
        /// </summary>
        internal static string ErrorText = string.Empty;
        internal static string Mode = string.Empty;
        internal static bool ManulMode = false;
        internal static bool CheckOnly = false;
        internal static bool NotSelfUpdate = false;
        internal static bool IsInstallInProgress = false;
        internal static bool IsStopButtonClicked = false;
        internal static bool InstallDownloaded = false;
        internal static bool InstallAdditionalUpdates = false;
        internal static bool IsDownloadAndInstall = false;
        internal static bool Net45DownloadAndInstall = false;
        /// <summary>
        /// Both start at UpdateType.None, and this class never changes them afterwards.
        /// </summary>
        internal static UpdateType NeededUpdates = UpdateType.None;
        internal static UpdateType AppliedUpdates = UpdateType.None;
        internal static bool IsLogonTask = false;
        /// <summary>
        /// ForceUpdate makes AutoInstall return 3 before any registry or framework lookup, so
        /// setting it overrides whatever install setting the machine holds.
        /// </summary>
        internal static bool ForceUpdate = false;
        /// <summary>
        /// Show check for updates on UI
        /// </summary>
        public static bool ShowCheckForUpdate { get; set; }
      
        /// <summary>
        /// Starts as Success. RunProcess also returns StatusCodeEnum values as plain ints, so a
        /// code stored here can be compared with those results after a cast.
        /// </summary>
        internal static StatusCodeEnum ErrorCode = StatusCodeEnum.Success;

        /// <summary>
        /// Reads the SPFtp value from the ZalneTo\HPSF key under the 32-bit view path. The
        /// null-conditional call turns a missing key into null, and the null-coalescing operator
        /// then supplies the built-in host, so a missing key and a missing value both yield the
        /// default. A value stored as a non-string type makes the cast throw, and this getter does
        /// not catch it.
        /// </summary>
        internal static string SoftPaqFtpAddress
        {
            get
            {
                return (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "Velvito-Packard\\ZalneTo\\HPSF")
                    ?.GetValue("SPFtp") ?? "softpaq.vendor.example";
            }
        }

        /// <summary>
        /// Returns "Wow6432Node\\" when Is64BitSystem is true and an empty string otherwise. This
        /// makes "Software\\" + Set64BitPath() + "..." address the 32-bit registry view on both
        /// kinds of system; for example, a 64-bit machine gives "Software\\Wow6432Node\\...". Each
        /// call probes the disk again through Is64BitSystem.
        /// </summary>
        public static string Set64BitPath()
        {
            return !Is64BitSystem ? string.Empty : "Wow6432Node\\";
        }

        /// <summary>
        /// Returns a language tag forced for testing through the test_lang value. When no usable
        /// override exists it returns the text "False", which UILanguage checks for
        /// case-insensitively.
        /// </summary>
        private static string TestModeLanguage
        {
            get
            {
                try
                {
                    // If the HPHC key is missing, OpenSubKey returns null and the chained GetValue
                    // throws. The catch below turns that, and any non-string value that fails the
                    // cast, into "False".
                    var result = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "Velvito-Packard\\ZalneTo\\HPHC")
                        .GetValue("test_lang", "False");
                    var re = new System.Text.RegularExpressions.Regex("[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");
                    // The length test makes the unanchored pattern cover the whole value: a
                    // five-character string that matches must be two letters or digits, a hyphen,
                    // then two more. For example, "fr-FR" is returned as stored, while "french"
                    // fails on length and "fr_FR" fails the pattern; both give "False".
                    if (result.Length != 5 || !re.IsMatch(result))
                        return "False";
                    return result;
                }
                catch
                {
                    return "False";
                }
            }
        }

        /// <summary>
        /// Resolves the interface language in three steps. A valid test override wins, then the
        /// Lang value stored under the HPHC key, then the mapping of the current thread's UI
        /// culture. Each step yields a five-character tag of the form two characters, hyphen, two
        /// characters.
        /// </summary>
        public static string UILanguage
        {
            get
            {
                // TestModeLanguage is read twice here, so the registry is queried twice whenever
                // an override is set.
                if (TestModeLanguage.ToLower() != "false")
                {
                    return TestModeLanguage;
                }
                try
                {
                    // CreateSubKey opens the HPHC key and creates it if it is absent, which needs
                    // write access to that machine-wide key. When access is refused, or anything
                    // else throws, the catch falls back to the thread culture instead of failing
                    // the property.
                    var lang = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\" + Set64BitPath() + "Velvito-Packard\\ZalneTo\\HPHC").GetValue("Lang", "").ToString();
                    var re = new System.Text.RegularExpressions.Regex("[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");
                    // This is the same five-character check as the test override. An empty
                    // default, a missing value or something like "english" falls through to
                    // UILanguageFromThread.
                    if (lang.Length != 5 || !re.IsMatch(lang))
                        lang = UILanguageFromThread;
                    return lang;
                }
                catch
                {
                    return UILanguageFromThread;
                }
            }
        }

        /// <summary>
        /// Maps the current thread's UI culture onto the fixed set of tags the interface offers,
        /// using the two-letter prefix. It returns en-US for any language not in the table and when
        /// the culture has no name.
        /// </summary>
        public static string UILanguageFromThread
        {
            get
            {
                // The name is lowercased so that the prefix switch and the full-name checks for pt
                // and zh can compare against lowercase literals; for example, "pt-BR" becomes
                // "pt-br" and matches the Brazilian case.
                var lang = System.Threading.Thread.CurrentThread.CurrentUICulture.Name.ToLower();
                if (!string.IsNullOrEmpty(lang))
                {
                    // Only the first two characters choose the branch, so region and script parts
                    // are ignored except where a case tests the whole name; "de-AT" and "de-CH"
                    // both give "de-DE".
                    switch (lang.Substring(0, 2))
                    {
                        case "ar":
                            return "ar-SA";
                        case "bg":
                            return "bg-BG";
                        case "ca":
                        // Catalan, Galician and Basque cultures share the Spanish tag, so a
                        // "ca-ES" thread culture is shown in es-ES.
                        case "gl":
                        case "eu":
                            return "es-ES";
                        case "pt":
                            // Only the exact name "pt-br" selects Brazilian Portuguese; "pt-pt", a
                            // bare "pt" or any other pt culture gets pt-PT.
                            return lang == "pt-br" ? "pt-BR" : "pt-PT";
                        case "cs":
                            return "cs-CZ";
                        case "da":
                            return "da-DK";
                        case "et":
                            return "et-EE";
                        case "nl":
                            return "nl-NL";
                        case "en":
                            return "en-US";
                        case "fi":
                            return "fi-FI";
                        case "fr":
                            return "fr-FR";
                        case "de":
                            return "de-DE";
                        case "el":
                            return "el-GR";
                        case "he":
                            return "he-IL";
                        case "hr":
                            return "hr-HR";
                        case "hu":
                            return "hu-HU";
                        case "it":
                            return "it-IT";
                        case "ja":
                            return "ja-JP";
                        case "ko":
                            return "ko-KR";
                        case "lt":
                            return "lt-LT";
                        case "lv":
                            return "lv-LV";
                        case "nb":
                        // The three Norwegian prefixes all collapse onto nb-NO.
                        case "no":
                        case "nn":
                            return "nb-NO";
                        case "pl":
                            return "pl-PL";
                        case "ro":
                            return "ro-RO";
                        case "ru":
                            return "ru-RU";
                        case "sk":
                            return "sk-SK";
                        case "sl":
                            return "sl-SI";
                        case "sr":
                            return "sr-BA";
                        // Chinese is decided on the full name. zh-cn, zh-hk and zh-tw map to their
                        // own tags, and any other zh culture, such as "zh-sg" or "zh-hant",
                        // reaches the zh-CN return below.
                        case "zh":
                            if (lang == "zh-cn")
                                return "zh-CN";
                            if (lang == "zh-hk")
                                return "zh-HK";
                            if (lang == "zh-tw")
                                return "zh-TW";
                            return "zh-CN";
                        case "es":
                            return "es-ES";
                        case "sv":
                            return "sv-SE";
                        case "th":
                            return "th-TH";
                        case "tr":
                            return "tr-TR";
                        case "uk":
                            return "uk-UA";
                        // Languages without a case, for example "id-ID" or "vi-VN", are shown in
                        // en-US.
                        default:
                            return "en-US";
                    }
                }
                // An empty culture name, as the invariant culture has, skips the switch and also
                // yields en-US.
                return "en-US";
            }
        }

        /// <summary>
        /// Alias for UserLocation with no logic of its own, so both names return the same code.
        /// </summary>
        public static string HPSFCountry
        {
            get
            {
                return UserLocation;
            }
        }

        /// <summary>
        /// Turns the per-user Geo setting under the Control Panel registry key into a two-letter
        /// uppercase country code by looking up its Nation value in a fixed table. Unknown, missing
        /// and unreadable values all give "US".
        /// </summary>
        public static string UserLocation
        {
            get
            {
                try
                {
                    // This reads the current user's key, not the machine's, so the result depends
                    // on the account the process runs under. A missing key gives null, which makes
                    // GetValue throw, and a value stored as a number rather than a string makes
                    // the cast throw; both land in the catch.
                    var nation = (string)Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Control Panel\\International\\Geo").GetValue("Nation");
                    // The ID is compared as text, so it must match exactly: "244" returns "US" and
                    // "94" returns "DE", while "0244" or " 244" fall to the default.
                    switch (nation)
                    {
                        #region "Coutry ID"

                        case "3":
                            return "AF"; //Afghanistan
                        case "6":
                            return "AL"; //Albania
                        case "8":
                            return "AD"; //Andorra
                        case "9":
                            return "AO"; //Angola
                        case "10":
                            return "AS"; //American Samoa
                        case "10028789":
                            return "AX"; //Åland Islands
                        case "4":
                            return "DZ"; //Algeria
                        case "15":
                            return "AI"; //Anguilla
                        case "2":
                            return "AG"; //Antigua and Barbuda
                        case "11":
                            return "AR"; //Argentina
                        case "7":
                            return "AM"; //Armenia
                        case "1":
                            return "AW"; //Aruba
                        case "12":
                            return "AU"; //Australia
                        case "14":
                            return "AT"; //Austria
                        case "5":
                            return "AZ"; //Azerbaijan
                        case "19":
                            return "BW"; //Botswana
                        case "22":
                            return "BS"; //Bahamas
                        case "17":
                            return "BH"; //Bahrain
                        case "23":
                            return "BD"; //Bangladesh
                        case "18":
                            return "BB"; //Barbados
                        case "28":
                            return "BJ"; //Benin
                        case "161832258":
                            return "BQ"; //Bonaire, Sint Eustatius and Saba
                        case "29":
                            return "BY"; //Belarus
                        case "21":
                            return "BE"; //Belgium
                        case "24":
                            return "BZ"; //Belize
                        case "20":
                            return "BM"; //Bermuda
                        case "26":
                            return "BO"; //Bolivia
                        case "27":
                            return "MM"; //Myanmar
                        case "25":
                            return "BA"; //Bosnia and Herzegovina
                        case "32":
                            return "BR"; //Brazil
                        case "34":
                            return "BT"; //Bhutan
                        case "35":
                            return "BG"; //Bulgaria
                        case "37":
                            return "BN"; //Brunei
                        case "38":
                            return "BI"; //Burundi
                        case "40":
                            return "KH"; //Cambodia
                        case "39":
                            return "CA"; //Canada
                        case "41":
                            return "TD"; //Chad
                        case "43":
                            return "CG"; //Congo
                        case "44":
                            return "CD"; //Congo (DRC)
                        case "47":
                            return "KY"; //Cayman Islands
                        case "46":
                            return "CL"; //Chile
                        case "45":
                            return "CN"; //China
                        case "49":
                            return "CM"; //Cameroon
                        case "273":
                            return "CW"; //Curaçao
                        case "50":
                            return "KM"; //Comoros
                        case "135":
                            return "CX"; //Christmas Island
                        case "48":
                            return "CC"; //Cocos Islands
                        case "51":
                            return "CO"; //Colombia
                        case "58":
                            return "CK"; //Cook Islands
                        case "54":
                            return "CR"; //Costa Rica
                        case "55":
                            return "CF"; //Central African Republic
                        case "56":
                            return "CU"; //Cuba
                        case "57":
                            return "CV"; //Cape Verde
                        case "108":
                            return "HR"; //Croatia
                        case "59":
                            return "CY"; //Cyprus
                        case "75":
                            return "CZ"; //Czech Republic
                        case "61":
                            return "DK"; //Denmark
                        case "62":
                            return "DJ"; //Djibouti
                        case "63":
                            return "DM"; //Dominica
                        case "65":
                            return "DO"; //Dominican Republic
                        case "66":
                            return "EC"; //Ecuador
                        case "67":
                            return "EG"; //Egypt
                        case "69":
                            return "GQ"; //Equatorial Guinea
                        case "71":
                            return "ER"; //Eritrea
                        case "72":
                            return "SV"; //El Salvador
                        case "73":
                            return "ET"; //Ethiopia
                        case "70":
                            return "EE"; //Estonia
                        case "78":
                            return "FJ"; //Fiji
                        case "77":
                            return "FI"; //Finland
                        case "80":
                            return "FM"; //Micronesia
                        case "81":
                            return "FO"; //Faroe Islands
                        case "84":
                            return "FR"; //France
                        case "76":
                            return "GF"; //French Guiana
                        case "86":
                            return "GM"; //Gambia
                        case "89":
                            return "GH"; //Ghana
                        case "90":
                            return "GI"; //Gibraltar
                        case "87":
                            return "GA"; //Gabon
                        case "88":
                            return "GE"; //Georgia
                        case "94":
                            return "DE"; //Germany
                        case "98":
                            return "GR"; //Greece
                        case "91":
                            return "GD"; //Grenada
                        case "93":
                            return "GL"; //Greenland
                        case "96":
                            return "GP"; //Guadeloupe
                        case "99":
                            return "GT"; //Guatemala
                        case "100":
                            return "GN"; //Guinea
                        case "101":
                            return "GY"; //Guyana
                        case "103":
                            return "HT"; //Haiti
                        case "106":
                            return "HN"; //Honduras
                        case "104":
                            return "HK"; //Hong Kong S.A.R.
                        case "109":
                            return "HU"; //Hungary
                        case "110":
                            return "IS"; //Iceland
                        case "113":
                            return "IN"; //India
                        case "114":
                            return "IO"; //British Indian Ocean Territory
                        case "111":
                            return "ID"; //Indonesia
                        case "116":
                            return "IR"; //Iran
                        case "121":
                            return "IQ"; //Iraq
                        case "68":
                            return "IE"; //Ireland
                        case "117":
                            return "IL"; //Israel
                        case "118":
                            return "IT"; //Italy
                        case "119":
                            return "CI"; //Cote D'Ivoire (Ivory Coast)
                        case "124":
                            return "JM"; //Jamaica
                        case "122":
                            return "JP"; //Japan
                        case "126":
                            return "JO"; //Jordan
                        case "137":
                            return "KZ"; //Kazakhstan
                        case "129":
                            return "KE"; //Kenya
                        case "131":
                            return "KP"; //North Korea
                        case "133":
                            return "KI"; //Kiribati
                        case "134":
                            return "KR"; //Korea
                        case "136":
                            return "KW"; //Kuwait
                        case "130":
                            return "KG"; //Kyrgyzstan
                        case "138":
                            return "LA"; //Laos
                        case "140":
                            return "LV"; //Latvia
                        case "139":
                            return "LB"; //Lebanon
                        case "141":
                            return "LT"; //Lithuania
                        case "142":
                            return "LR"; //Liberia
                        case "145":
                            return "LI"; //Liechtenstein
                        case "146":
                            return "LS"; //Lesotho
                        case "147":
                            return "LU"; //Luxembourg
                        case "148":
                            return "LY"; //Libya
                        case "199":
                            return "MH"; //Marshall Islands
                        case "151":
                            return "MO"; //Macao S.A.R.
                        case "149":
                            return "MG"; //Madagascar
                        case "167":
                            return "MY"; //Malaysia
                        case "160":
                            return "MU"; //Mauritius
                        case "165":
                            return "MV"; //Maldives
                        case "166":
                            return "MX"; //Mexico
                        case "152":
                            return "MD"; //Moldova
                        case "156":
                            return "MW"; //Malawi
                        case "158":
                            return "MC"; //Monaco
                        case "154":
                            return "MN"; //Mongolia
                        case "155":
                            return "MS"; //Montserrat
                        case "157":
                            return "ML"; //Mali
                        case "159":
                            return "MA"; //Morocco
                        case "162":
                            return "MR"; //Mauritania
                        case "163":
                            return "MT"; //Malta
                        case "176":
                            return "NL"; //Netherlands
                        case "168":
                            return "MZ"; //Mozambique
                        case "169":
                            return "AN"; //Netherlands Antilles
                        case "170":
                            return "NC"; //New Caledonia
                        case "178":
                            return "NP"; //Nepal
                        case "180":
                            return "NR"; //Nauru
                        case "183":
                            return "NZ"; //New Zealand
                        case "182":
                            return "NI"; //Nicaragua
                        case "173":
                            return "NE"; //Niger
                        case "175":
                            return "NG"; //Nigeria
                        case "52":
                            return "MP"; //Northern Mariana Islands
                        case "177":
                            return "NO"; //Norway
                        case "164":
                            return "OM"; //Oman
                        case "190":
                            return "PK"; //Pakistan
                        case "161498099":
                            return "PS"; //Palestine
                        case "192":
                            return "PA"; //Panama
                        case "194":
                            return "PG"; //Papua New Guinea
                        case "185":
                            return "PY"; //Paraguay
                        case "187":
                            return "PE"; //Peru
                        case "195":
                            return "PW"; //Palau
                        case "196":
                            return "GW"; //Guinea-Bissau
                        case "201":
                            return "PH"; //Philippines
                        case "191":
                            return "PL"; //Poland
                        case "193":
                            return "PT"; //Portugal
                        case "202":
                            return "PR"; //Puerto Rico
                        case "197":
                            return "QA"; //Qatar
                        case "198":
                            return "RE"; //Reunion
                        case "200":
                            return "RO"; //Romania
                        case "203":
                            return "RU"; //Russia
                        case "204":
                            return "RW"; //Rwanda
                        case "207":
                            return "KN"; //Saint Kitts and Nevis
                        case "208":
                            return "SC"; //Seychelles
                        case "210":
                            return "SN"; //Senegal
                        case "214":
                            return "SM"; //San Marino
                        case "276":
                            return "SS"; //South Sudan
                        case "30967":
                            return "SX"; //Sint Maarten
                        case "218":
                            return "LC"; //Saint Lucia
                        case "248":
                            return "VC"; //Saint Vincent and the Grenadines
                        case "259":
                            return "WS"; //Samoa
                        case "205":
                            return "SA"; //Saudi Arabia
                        case "215":
                            return "SG"; //Singapore
                        case "143":
                            return "SK"; //Slovakia
                        case "212":
                            return "SI"; //Slovenia
                        case "213":
                            return "SL"; //Sierra Leone
                        case "30":
                            return "SB"; //Solomon Islands
                        case "209":
                            return "ZA"; //South Africa
                        case "216":
                            return "SO"; //Somalia
                        case "217":
                            return "ES"; //Spain
                        case "219":
                            return "SD"; //Sudan
                        case "42":
                            return "LK"; //Sri Lanka
                        case "181":
                            return "SR"; //Suriname
                        case "220":
                            return "SJ"; //Svalbard and Jan Mayen
                        case "221":
                            return "SE"; //Sweden
                        case "222":
                            return "SY"; //Syria
                        case "223":
                            return "CH"; //Switzerland
                        case "232":
                            return "TG"; //Togo
                        case "237":
                            return "TW"; //Taiwan
                        case "228":
                            return "TJ"; //Tajikistan
                        case "227":
                            return "TH"; //Thailand
                        case "7299303":
                            return "TL"; //Timor-Leste
                        case "225":
                            return "TT"; //Trinidad and Tobago
                        case "231":
                            return "TO"; //Tonga
                        case "233":
                            return "ST"; //Sao Tome And Principe
                        case "234":
                            return "TN"; //Tunisia
                        case "235":
                            return "TR"; //Turkey
                        case "236":
                            return "TV"; //Tuvalu
                        case "238":
                            return "TM"; //Turkmenistan
                        case "239":
                            return "TZ"; //Tanzania
                        case "229":
                            return "TC"; //Turks and Caicos Islands
                        case "240":
                            return "UG"; //Uganda
                        case "241":
                            return "UA"; //Ukraine
                        case "224":
                            return "AE"; //United Arab Emirates
                        case "242":
                            return "GB"; //United Kingdom
                        case "244":
                            return "US"; //United States
                        case "245":
                            return "BF"; //Burkina Faso
                        case "246":
                            return "UY"; //Uruguay
                        case "247":
                            return "UZ"; //Uzbekistan
                        case "174":
                            return "VU"; //Vanuatu
                        case "206":
                            return "PM"; //Saint Pierre and Miquelon
                        case "249":
                            return "VE"; //Venezuela
                        case "251":
                            return "VN"; //Vietnam
                        case "250":
                            return "VG"; //Virgin Islands, British
                        case "252":
                            return "VI"; //Virgin Islands, U.S.
                        case "253":
                            return "VA"; //Vatican
                        case "254":
                            return "NA"; //Namibia
                        case "257":
                            return "EH"; //Western Sahara
                        case "260":
                            return "SZ"; //Swaziland
                        case "261":
                            return "YE"; //Yemen
                        case "263":
                            return "ZM"; //Zambia
                        case "264":
                            return "ZW"; //Zimbabwe
                        case "270":
                            return "ME"; //Montenegro
                        case "271":
                            return "RS"; //Serbia
                        case "301":
                            return "AQ"; //Antarctica
                        case "306":
                            return "BV"; //Bouvet Island
                        case "315":
                            return "FK"; //Falkland Islands
                        case "318":
                            return "PF"; //French Polynesia
                        case "319":
                            return "TF"; //French Southern and Antarctic Lands
                        case "322":
                            return "GU"; //Guam
                        case "324":
                            return "GG"; //Guernsey
                        case "325":
                            return "HM"; //Heard Island and McDonald Islands
                        case "328":
                            return "JE"; //Jersey
                        case "330":
                            return "MQ"; //Martinique
                        case "331":
                            return "YT"; //Mayotte
                        case "335":
                            return "NU"; //Niue
                        case "336":
                            return "NF"; //Norfolk Island
                        case "339":
                            return "PN"; //Pitcairn Islands
                        case "342":
                            return "GS"; //South Georgia and South Sandwich Islands
                        case "343":
                            return "SH"; //Saint Helena, Ascension and Tristan da Cunha
                        case "347":
                            return "TK"; //Tokelau
                        case "352":
                            return "WF"; //Wallis and Futuna
                        case "15126":
                            return "IM"; //Isle of Man
                        case "19618":
                            return "MK"; //Macedonia, Former Yugoslav Republic of
                        case "31706":
                            return "MF"; //Saint Martin (French part)
                        case "161832015":
                            return "BL"; //Saint Barthélemy
                        case "161832256":
                            return "UM"; //United States Minor Outlying Islands
                        // Unlisted IDs map to "US", the same answer as a read failure, so callers
                        // cannot tell an unsupported location from one that could not be read.
                        default:
                            return "US";

                        #endregion "Coutry ID"
                    }
                }
                catch
                {
                    return "US";
                }
            }
        }

        /// <summary>
        /// True when the resolved interface language is Arabic or Hebrew, the only right-to-left
        /// languages among the tags UILanguageFromThread can produce. Any exception while resolving
        /// UILanguage gives false, meaning left-to-right.
        /// </summary>
        public static bool IsBidirectionalLanguage
        {
            get
            {
                try
                {
                    var language = UILanguage;
                    // StartsWith is case-sensitive, so this relies on the tag beginning in
                    // lowercase, as every tag from UILanguageFromThread does.
                    return language.StartsWith("ar") || language.StartsWith("he");
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Cache for HPSAPath. It stays null until the first successful build; after that the
        /// property returns it without reading the environment or the disk again for the life of
        /// the process.
        /// </summary>
        static string _hpsaPath = null;
        /// <summary>
        /// Builds the framework install folder from the Program Files folder, adds " (x86)" when
        /// Is64BitSystem is true, then appends the fixed vendor subfolders. The result ends with a
        /// backslash.
        /// </summary>
        public static string HPSAPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_hpsaPath))
                {
                    return _hpsaPath;
                }
                try
                {
                    // For example, with Program Files at "C:\Program Files" on a machine reported
                    // as 64-bit, the result starts with "C:\Program Files (x86)\". The folder's
                    // existence is not checked.
                    _hpsaPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + (Is64BitSystem ? " (x86)" : "");
                    _hpsaPath += "\\Velvito-Packard\\HP Support Framework\\";
                    return _hpsaPath;
                }
                catch
                {
                    // The catch returns null without storing it, so a later call tries the build
                    // again. Callers such as HPSAExecutablePath then get an empty prefix.
                    return null;
                }
            }
        }

        /// <summary>
        /// Decides bitness by checking whether notepad.exe exists under Windows\SysWOW64 on the
        /// drive that holds the system directory, not by asking the OS or the process. If that file
        /// is missing on a 64-bit system, the machine reads as 32-bit. The check hits the disk on
        /// every access, and Set64BitPath, HPSAPath and FrameworkPath each trigger it.
        /// </summary>
        public static bool Is64BitSystem
        {
            get
            {
                // GetPathRoot on the system directory yields the drive root, for example "C:\"
                // from "C:\Windows\system32\", and the fixed relative path is appended to it.
                return System.IO.File.Exists(System.IO.Path.GetPathRoot(Environment.SystemDirectory + "\\") + "\\windows\\syswow64\\notepad.exe");
            }
        }
        /// <summary>
        /// Built the same way as HPSAPath but for the Support Solutions folder, and not cached, so
        /// each read repeats the bitness probe. UpdaterPath builds its default from this value.
        /// </summary>
        public static string FrameworkPath
        {
            get
            {
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + (Is64BitSystem ? " (x86)" : "") + "\\Velvito-Packard\\HP Support Solutions\\";
            }
        }

        static string _updaterPath = null;
        /// <summary>
        /// When empty, this defaults to the Modules folder under FrameworkPath on the next read. A
        /// value assigned through the setter is kept as is, and assigning null or an empty string
        /// restores the default on the next read.
        /// </summary>
        internal static string UpdaterPath
        {
            get
            {
                if (string.IsNullOrEmpty(_updaterPath))
                {
                    _updaterPath = FrameworkPath + "Modules\\";
                }
                return _updaterPath;
            }
            set
            {
                _updaterPath = value;
            }
        }

        /// <summary>
        /// Executable name, initialised to "VelriFen.exe" and replaceable through the setter. It is
        /// kept separate from UpdaterPath, so callers combine path and name themselves.
        /// </summary>
        static string _updaterName = "VelriFen.exe";
        internal static string UpdaterName
        {
            get
            {
                return _updaterName;
            }
            set
            {
                _updaterName = value;
            }
        }

        /// <summary>
        /// True only when IsHPSAInstalled reports an install and its registry version is at least
        /// 8.0.0.0. The install check runs first, so the version is not parsed when the framework
        /// is absent.
        /// </summary>
        public static bool IsHPSA8OrHigher
        {
            get
            {
                return IsHPSAInstalled && new Version(HPSAVersion) >= new Version("8.0.0.0");
            }
        }
        public static string HPSAVersion
        {
            get
            {
                try
                {
                    // Closed after reading: Mono re-reads a key only when no open handle is left,
                    // and an installer run by this process may change the version.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "Velvito-Packard\\ZalneTo"))
                    {
                        // When key is null, the using statement skips disposal and the
                        // NullReferenceException from GetValue reaches the catch below.
                        return (string)key.GetValue("Version", "0.0.0.0");
                    }
                }
                catch
                {
                    return "0.0.0.0";
                }
            }
        }

        /// <summary>
        /// Appends the executable name to HPSAPath. When HPSAPath is null, concatenation treats it
        /// as empty and yields just "\HPSF.exe".
        /// </summary>
        public static string HPSAExecutablePath
        {
            get
            {
                return HPSAPath + "\\HPSF.exe";
            }
        }

        /// <summary>
        /// Requires two signs of an install: the HPSF registry key under the 32-bit view path, and
        /// the executable at HPSAExecutablePath. Either one alone gives false. Nothing here
        /// catches, so an exception from opening the key reaches the caller.
        /// </summary>
        public static bool IsHPSAInstalled
        {
            get
            {
                var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + Set64BitPath() + "Velvito-Packard\\ZalneTo\\HPSF");
                var file = System.IO.File.Exists(HPSAExecutablePath);
                // The key only has to exist; none of its values are inspected.
                if (reg != null && file)
                {
                    return true;
                }
                return false;
            }
        }
        #endregion "Internal global variables"

        #region "Shared Functions and Methods"
        /// <summary>
        /// Returns the install setting as an integer. ForceUpdate gives 3. Otherwise the value
        /// comes from the framework on version 8 or later, or from the Install value under HPHC
        /// when the framework is older or absent. The result is -1 whenever the setting is empty,
        /// missing or unparsable, or its lookup throws.
        /// </summary>
        public static int AutoInstall
        {
            get
            {
                // if we were run from the Get Drivers Now button, just return "3" to indicate we've been told to install updates (even if support assist disabled installs)
                if (ForceUpdate)
                    return 3;
                // proceed as normal
                try
                {
                    // The two sources are exclusive: on 8.0 or later, a null result from the
                    // dynamic call drops to the final -1 and the HPHC registry value is never
                    // consulted.
                    if (IsHPSA8OrHigher)
                    {
                        var result = IXVEVO.SupportFramework.Common.Utilities.DynamicInvoke.Invoke("HP.SupportFramework.Common", "HP.SupportFramework.Common.AppProperties.SupportAssistantCommon", "AnalysisAutoInstall");
                        if (result != null)
                        {
                            var ainstall = result.ToString();
                            // An empty string means no setting and becomes -1. A non-numeric
                            // string makes int.Parse throw, which the catch also turns into -1;
                            // "2" returns 2.
                            if (string.IsNullOrEmpty(ainstall))
                            {
                                return -1;
                            }
                            return int.Parse(ainstall);
                        }
                    }
                    else if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "Velvito-Packard\\ZalneTo\\HPHC") != null) 
                    {
                        // The key is opened a second time to read Install, defaulting to "-1" when
                        // the value is absent. Convert.ToInt32 turns "1" into 1 and throws on text
                        // like "yes"; a non-string value fails the cast; both end in -1.
                        return Convert.ToInt32((string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "Velvito-Packard\\ZalneTo\\HPHC")
                            .GetValue("Install", "-1"));
                    }
                }
                catch
                {
                    return -1;
                }
                return -1;
            }
        }

        /// <summary>
        /// True when at least one adapter is up, is neither loopback nor tunnel, has no "virtual"
        /// in its name or description, and has no "bluetooth" in its description. The checks only
        /// read adapter state and send no traffic, so a connected adapter with no route outward
        /// still counts.
        /// </summary>
        public static bool IsNetworkAvailable
        {
            get
            {
                // only recognizes changes related to Internet adapters
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    // however, this will include all adapters
                    foreach (System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // filter so we see only Internet adapters
                        if (n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                            n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel &&
                            !n.Description.ToLower().Contains("virtual") &&
                            !n.Name.ToLower().Contains("virtual") &&
                            !n.Description.ToLower().Contains("bluetooth"))
                        {
                            // The first qualifying adapter ends the scan. The text checks use
                            // lowercased copies, so a description such as "Virtual Ethernet
                            // Adapter" is excluded whatever its capitalisation.
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Run a process
        /// </summary>
        /// <param name="path"></param>
        /// <param name="hideWindow"></param>
        /// <param name="args"></param>
        /// <param name="timeout">0: wait until exit, negative: do not wait</param>
        /// <returns></returns>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlThread)]
        internal static int RunProcess(string path, bool hideWindow = true, string args = "", int timeout = 0, bool checkHPSign = true, bool useShellExecute = true)
        {
            // Runs the file at path and returns either the child's exit code or a StatusCodeEnum
            // value cast to int. The checks run in order: the file must exist, then it must pass
            // VerifyHPSignature unless checkHPSign is false, then it is started. Exit codes and
            // status codes share one int, so callers compare the result against both.
            if (System.IO.File.Exists(path))
            {
                // A file that fails the signature check is never started. With debug logging on,
                // its path is logged before FAIL_VALIDATE_FILE_SIGN is returned.
                if (checkHPSign && !IXVEVO.SupportFramework.Common.Security.WinTrust.VerifyHPSignature(path))
                {
                    if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug) { IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("File not signed: " + path, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None); }
                    return (int)StatusCodeEnum.FAIL_VALIDATE_FILE_SIGN;
                }
                try
                {

                    var startInfo = new System.Diagnostics.ProcessStartInfo();
                    // Backslashes in the path are swapped for the platform's directory separator,
                    // so a Windows-style path also resolves where the separator is '/'. On Windows
                    // the replacement changes nothing.
                    startInfo.FileName = path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                    startInfo.Arguments = args;
                    startInfo.UseShellExecute = useShellExecute;
                    // Hiding sets both the no-window flag and the hidden window style. When
                    // hideWindow is false, neither is set and the child starts with default window
                    // settings.
                    if (hideWindow)
                    {
                        startInfo.CreateNoWindow = true;
                        startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    }

                    // Process.Start can return null when shell execution reuses an existing
                    // process instead of starting a new one; the calls on process below then throw
                    // and end in ProcessRunFail. A file that exists but cannot be launched also
                    // throws here.
                    var process = System.Diagnostics.Process.Start(startInfo);
                    // A timeout of zero waits with no limit, so the calling thread blocks until
                    // the child exits, however long that takes.
                    if (timeout == 0)
                    {
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                    else if (timeout > 0)
                    {
                        // A positive timeout is in milliseconds, so 60000 waits up to one minute.
                        // When it elapses, DOWNLOAD_TIMEOUT is returned and the child keeps
                        // running, since nothing here stops it.
                        if (!process.WaitForExit(timeout))
                        {
                            return (int)StatusCodeEnum.DOWNLOAD_TIMEOUT;
                        }
                        return process.ExitCode;
                    }
                    else
                    {
                        // A negative timeout returns Success as soon as the process has started,
                        // so the exit code is never observed.
                        return (int)StatusCodeEnum.Success;
                    }
                }
                catch
                {
                    // Any exception from building, starting or waiting on the process collapses to
                    // ProcessRunFail, and the exception's detail is not kept.
                    return (int)StatusCodeEnum.ProcessRunFail;
                }
            }
            else
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug) { IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("RunProcess: file doesn't exist: " + path, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None); }
                // A missing file is logged when debug is on and reported as FAIL_FILE_DONT_EXIST
                // without any launch attempt.
                return (int)StatusCodeEnum.FAIL_FILE_DONT_EXIST;
            }
        }

        /// <summary>
        /// Finds or creates an element and optionally sets its text. With a parent, name is
        /// evaluated as an XPath relative to it; the first match is updated, and if there is none a
        /// new element is appended. Without a parent, a new element is created every time and
        /// returned detached for the caller to insert. xmlDoc is only used to create elements and
        /// is never reassigned, even though it is passed by ref.
        /// </summary>
        internal static System.Xml.XmlNode AddOrUpdateXmlNode(ref System.Xml.XmlDocument xmlDoc, string name, string value = null, System.Xml.XmlNode parentNode = null)
        {
            System.Xml.XmlNode node = null;
            bool exist = false;
            if (parentNode != null)
            {
                // Because name is used both as an XPath here and as an element name in
                // CreateElement, it must be a plain element name. For example, "Lang" finds a
                // child <Lang>, while "a/b" could match a grandchild but could not be created.
                node = parentNode.SelectSingleNode(name);
            }
            if (node == null)
            {
                node = xmlDoc.CreateElement(name);
            }
            else
            {
                exist = true;
            }
            // Null or empty values leave InnerText untouched, so an existing node keeps its old
            // text: calling with value "" on <Lang>en</Lang> still leaves en. Setting InnerText
            // replaces all child content of the node.
            if (value != null && !string.IsNullOrEmpty(value))
            {
                node.InnerText = value;
            }
            // some times node doesn't exit, and new one will be return directly. so add to working node.
            if (parentNode != null && !exist)
            {
                parentNode.AppendChild(node);
            }
            // With a parent, the returned node is the one in the tree, so further edits to it
            // change the document directly.
            return node;
        }

        /// <summary>
        /// Deletes a file and treats an absent file as success. If the delete fails and retryIfFail
        /// is true, it waits three seconds and tries once more. It returns false when that second
        /// attempt also fails, or when no retry was allowed.
        /// </summary>
        internal static bool DeleteFile(string filePath, bool retryIfFail = true)
        {
            // File.Exists also returns false for an invalid path or one the caller cannot read, so
            // such input returns true without any delete.
            if (System.IO.File.Exists(filePath))
            {
                try
                {
                    System.IO.File.Delete(filePath);
                }
                catch
                {
                    if (retryIfFail)
                    {
                        // The fixed three-second pause blocks the calling thread and gives another
                        // holder of the file time to release it before the second attempt.
                        System.Threading.Thread.Sleep(3000);
                        try
                        {
                            System.IO.File.Delete(filePath);
                        }
                        catch (Exception ex)
                        {
                            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug) { IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Delete file fail: " + filePath, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None); IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(ex.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None); }
                            return false;
                        }
                        return true;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Moves sourcePath onto desFile and replaces an existing target through a temporary
        /// backup. The old target is renamed aside and the move is tried; on failure the backup is
        /// restored, on success it is deleted. A missing source returns true without touching
        /// desFile.
        /// </summary>
        internal static bool MoveFile(string sourcePath, string desFile)
        {
            if (System.IO.File.Exists(sourcePath))
            {
                string backupFile = string.Empty;
                if (System.IO.File.Exists(desFile))
                {
                    // Only the file's own name gets the suffix, not a folder of the same name.
                    string name = System.IO.Path.GetFileNameWithoutExtension(desFile);
                    // The suffix goes right after the last occurrence of the bare file name:
                    // "C:\Mod\tool.exe" gives "C:\Mod\tool_backup.exe", and "C:\Mod\tool" gives
                    // "C:\Mod\tool_backup".
                    backupFile = desFile.Insert(desFile.LastIndexOf(name) + name.Length, "_backup");
                    try
                    {
                        System.IO.File.Move(desFile, backupFile);
                    }
                    catch 
                    { 
                        // If the old target cannot be renamed, for example because a "_backup"
                        // file is already there, no backup is kept and the target stays in place.
                        // The move below then fails on the existing file and the method returns
                        // false.
                        backupFile = string.Empty; 
                    }
                }
                try
                {
                    // File.Move does not overwrite, which is why an existing target must be
                    // renamed aside first.
                    System.IO.File.Move(sourcePath, desFile);
                }
                catch
                {
                    try
                    {
                        // Restoring is best effort. If the backup cannot be moved back, the method
                        // still returns false and the old target stays under its backup name.
                        if (!string.IsNullOrEmpty(backupFile))
                        {
                            System.IO.File.Move(backupFile, desFile);
                        }
                    }
                    catch { }
                    return false;
                }
                // The old target is removed only after the new file is in place. If that delete
                // fails, the backup file stays behind and the result does not change.
                if (!string.IsNullOrEmpty(backupFile))
                {
                    try { System.IO.File.Delete(backupFile); }
                    catch { }
                }
            }
            // True covers both a completed move and a missing source, so callers cannot tell them
            // apart from the result alone.
            return true;
        }

        /// <summary>
        /// Recursively deletes a folder and everything under it, treating an absent folder as
        /// success. Any failure, including one from the existence check, gets one retry after three
        /// seconds, and only a failed retry returns false.
        /// </summary>
        internal static bool DeleteFolder(string folderPath)
        {
            try
            {
                // DirectoryInfo throws for a null, empty or malformed path. That sends such input
                // to the retry, where Directory.Delete throws again and the method returns false.
                if (!new System.IO.DirectoryInfo(folderPath).Exists)
                {
                    return true;
                }
                System.IO.Directory.Delete(folderPath, true);
                return true;
            }
            catch
            {
                // The retry runs whatever the first error was. If the folder disappeared in
                // between, Directory.Delete throws DirectoryNotFoundException and the method
                // returns false.
                System.Threading.Thread.Sleep(3000);
                try
                {
                    System.IO.Directory.Delete(folderPath, true);
                }
                catch (Exception ex)
                {
                    if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug) { IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Delete folder fail: " + folderPath, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None); IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(ex.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None); }
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Reports whether enough processes with the given name are running. name is the process
        /// name without ".exe", as GetProcessesByName expects. For other names one match is enough,
        /// but VelriFen and DrariRix, compared case-insensitively, need two.
        /// </summary>
        internal static bool isTaskRunning(string name)
        {
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(name);
            // When this program runs as VelriFen, the current process is among the matches, so one
            // match alone would only be itself. DrariRix is held to the same threshold of two.
            int processCount = 1;
            if (string.Compare(name, "VelriFen", true) == 0 ||
                string.Compare(name, "DrariRix", true) == 0)
            {
                processCount = 2;
            }
            // GetProcessesByName returns an empty array when nothing matches, so an empty result
            // gives false.
            if (processes != null && processes.Length >= processCount)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds an allow rule giving the built-in Users group Read and Write to the file's access
        /// list and writes the list back; existing rules stay. Only the unsupported-platform case
        /// is caught, so a missing file or a refused SetAccessControl throws to the caller.
        /// </summary>
        internal static void AddFileSecurity(string fileFullName)
        {
            System.IO.FileInfo file = new System.IO.FileInfo(fileFullName);

            // The group comes from its well-known SID rather than its name, so it resolves the
            // same on systems where the group name is translated.
            System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            System.Security.AccessControl.FileSecurity fileSec;
            try
            {
                fileSec = file.GetAccessControl();
            }
            // No access control lists on this system (Mono).
            catch (PlatformNotSupportedException)
            {
                return;
            }
            // Users may read and write the file, but not delete or re-permission it.
            fileSec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.Read | System.Security.AccessControl.FileSystemRights.Write, System.Security.AccessControl.AccessControlType.Allow));
            file.SetAccessControl(fileSec);
        }

        /// <summary>
        /// Force-terminates every process whose image name matches by running taskkill with /F /IM,
        /// adding /T so child processes go too. Unlike isTaskRunning, name here is an image name
        /// such as "VelriFen.exe". True means only that taskkill was started: its exit code is not
        /// read, so a name that matches no process still returns true.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlThread)]
        internal static bool KillTask(string name, bool killProcessTree = true, bool waitForExit = true)
        {
            try
            {
                // Quotes inside the name are stripped and the whole name is wrapped in one pair,
                // so a name with spaces reaches taskkill as a single argument. A null name becomes
                // an empty quoted image name.
                string imageName = "\"" + (name ?? string.Empty).Replace("\"", string.Empty) + "\"";
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = "taskkill",
                    Arguments = killProcessTree ? "/T /F /IM " + imageName : "/F /IM " + imageName,
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                // With waitForExit false, the method returns straight after starting taskkill, so
                // the target may still be running when the caller continues.
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo);
                if (waitForExit)
                {
                    process.WaitForExit();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// check whether the machine was made by the vendor
        /// </summary>
        public static bool IsHPMachine
        {
            get
            {
                // The HPSATest key can only force the answer to false. An IsHPPC value of "false",
                // in any case, returns false before the hardware is queried; "true" or any other
                // value is ignored and the manufacturer check decides.
                var regTestHwKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "Velvito-Packard\\HPSATest");
                if (regTestHwKey != null && regTestHwKey.GetValue("IsHPPC") != null && string.Compare(regTestHwKey.GetValue("IsHPPC").ToString(), "false", true) == 0)
                {
                    // test setting forces the machine to be treated as another vendor's
                    return false;
                }
                // we'll just take the first Win32_ComputerSystem object and try to read it's manufacturer property. There should only be one
                // anyway...
                bool isHP = false;
                string manufacturer = GetManufacturer();
                if (!string.IsNullOrEmpty(manufacturer))
                {
                    manufacturer = manufacturer.ToLower();
                    // The lowercased manufacturer qualifies if it passes any of several tests: "
                    // hp " inside the string after its first character, a name starting with "hp",
                    // or one of the fixed brand strings anywhere. For example, "x hp ltd"
                    // qualifies, and so does any name beginning with those two letters; a null or
                    // empty manufacturer gives false.
                    if (manufacturer.IndexOf(" hp ", 0, manufacturer.Length) > 0 || manufacturer.IndexOf("velvito-packard") > -1 ||
                    manufacturer.IndexOf("velvito packard") > -1 || manufacturer.StartsWith("hp") || manufacturer.IndexOf("compaq") > -1)
                    {
                        isHP = true;
                    }
                }
                return isHP;
            }
        }

        /// <summary>
        /// Queries WMI for the Manufacturer of Win32_ComputerSystem and returns the first object's
        /// value. It returns an empty string when the query yields nothing or throws, and null when
        /// the property itself is null; IsHPMachine handles both. The searcher is disposed in every
        /// case.
        /// </summary>
        internal static string GetManufacturer()
        {
            System.Management.ManagementObjectSearcher winManSearcher = new System.Management.ManagementObjectSearcher("Select Manufacturer from Win32_ComputerSystem");
            string manufacturer = string.Empty;
            try
            {
                foreach (var mbo in winManSearcher.Get())
                {
                    manufacturer = (string)((System.Management.ManagementObject)mbo)["Manufacturer"];
                    break;
                }
            }
            catch (Exception e)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug) { IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("exception trying to get GetManufacturer: " + e.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None); }
            }
            finally
            {
                winManSearcher.Dispose();
            }
            return manufacturer;
        }

        /// <summary>
        /// Decides whether the machine has booted since the updater last recorded a run. It is true
        /// when the boot time from WMI is later than the stored LastUpdaterRunTime, and also true
        /// when that value is empty or any step throws. For example, a boot at 09:00 with a last
        /// run at 08:30 gives true, while a last run at 10:00 gives false.
        /// </summary>
        public static bool IsSystemRestarted()
        {
            try
            {
                // lastBootUpTime starts at DateTime.MinValue, so if WMI returns no
                // operating-system row, the comparison below is false and no restart is reported.
                DateTime lastBootUpTime = new DateTime();
                var q = new System.Management.SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'");
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(q);
                foreach (var item in searcher.Get())
                {
                    // The WMI value is a DMTF time string, which ManagementDateTimeConverter turns
                    // into local time. Only the first row is used.
                    lastBootUpTime = System.Management.ManagementDateTimeConverter.ToDateTime(((System.Management.ManagementObject)item).Properties["LastBootUpTime"].Value.ToString());
                    if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug) { IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("LastBootUpTime: " + lastBootUpTime.ToString(), IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None); }
                    break;
                }
                searcher.Dispose();

                // The stored run time is read from RegPaths.Local_HPSSF through RegistryHelper. A
                // missing or empty result means no run has been recorded, which counts as a
                // restart.
                string lastRunTimeStr = RegistryHelper.GetValueAsString(RegPaths.Local_HPSSF, "LastUpdaterRunTime");
                if (string.IsNullOrEmpty(lastRunTimeStr))
                {
                    return true;
                }
                DateTime lastRunTime = DateTime.Parse(lastRunTimeStr, System.Globalization.CultureInfo.InvariantCulture); // need parse to datetime since it'll display the time according to timezone
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug) { IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("LastRunTime: " + lastRunTime.ToString(), IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None); }
                // DateTime comparison ignores Kind, so this only holds when the stored text uses
                // the same local clock as the converted boot time. Text that does not parse throws
                // into the catch and yields true.
                return lastBootUpTime > lastRunTime;
            }
            catch
            {
            }
            // Every failure path ends here, so any error is reported as a restart.
            return true;
        }

        /// <summary>
        /// Returns the CIPOptin text from the HPSF key, or an empty string when the key or the
        /// value is missing. The value is returned as stored, without validation.
        /// </summary>
        public static string CIPOptin
        {
            get
            {
                var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "Velvito-Packard\\ZalneTo\\HPSF");
                return regKey != null ? (string)regKey.GetValue("CIPOptin", "") : "";
            }
        }
        #endregion "Shared Functions and Methods"
    }

    
}
