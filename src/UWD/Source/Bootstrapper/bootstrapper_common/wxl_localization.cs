/*
 * Resolves localized strings for the bootstrapper from WiX .wxl files. WxlLocalization is a lazily
 * created singleton. Its LoadConfiguration reads the WxlLocalization element of the bundle
 * definition, loads the default locale, registers the other locales to be loaded lazily, and picks
 * a locale from the current UI culture. Each WxlLocale owns a WxlStringTable, filled from its main
 * file and then from queued extension files; a later file replaces a string unless an earlier one
 * marked it not overridable. GetString expands Variables entries before the lookup, and the
 * current language decides right-to-left layout for forms and message boxes.
 */
using CommonUtils.OsDebugLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace UWDBootstrapper_Common.Localization
{
    /// <summary>
    /// One locale: its id, its main .wxl path, and a queue of extension files that LoadTable merges
    /// into StringTable.
    /// </summary>
    public class WxlLocale
    {
        private Queue<string> Extensions;

        public string LocaleId { get; private set; }
        public string FilePath { get; private set; }
        public bool IsLoaded { get; private set; }
        public WxlStringTable StringTable { get; private set; }

        public WxlLocale(string localeId, string wxlFile)
        {
            LocaleId = localeId;
            FilePath = wxlFile;
            IsLoaded = false;
            StringTable = new WxlStringTable(localeId);
            Extensions = new Queue<string>();
        }

        public void InitErrorMessageMap()
        {
        }

        /// <summary>
        /// The main file is loaded first, then extensions in the order Extend queued them.
        /// AddString replaces existing overridable Ids, so an extension's value wins unless the
        /// main file set Overridable to false for that Id. The queue is drained, so a second call
        /// rereads only the main file.
        /// </summary>
        public void LoadTable()
        {
            // load string and override mapping from top-priority file (default or modified)
            StringTable.LoadXmlFile(FilePath);

            // load missing string and override mapping from extension localization definition file
            while (Extensions.Count != 0)
            {
                string extFile = Extensions.Dequeue();
                StringTable.LoadXmlFile(extFile);
            }

            // IsLoaded is set even when LoadXmlFile logged and swallowed a read or parse error, so
            // later lookups do not retry that file.
            IsLoaded = true;
        }

        /// <summary>
        /// The table is loaded on the first lookup. An Id that is absent from every loaded file
        /// returns null.
        /// </summary>
        public string GetString(string sId)
        {
            if (!IsLoaded)
            {
                LoadTable();
            }
            return StringTable.GetString(sId);
        }

        /// <summary>
        /// This takes effect only if it is called before LoadTable. After the table is loaded,
        /// GetString no longer calls LoadTable, so a file queued later is read only by an explicit
        /// LoadTable call.
        /// </summary>
        public void Extend(string wxlFileExtended)
        {
            Extensions.Enqueue(wxlFileExtended);
        }
    }

    public class WxlLocalization
    {
        /// <summary>
        /// Lazy&lt;T&gt;, with its default thread-safety mode, builds the single instance on first
        /// access to Instance. The constructor has no access modifier and is therefore private, so
        /// Instance is the only way to get an object.
        /// </summary>
        private static readonly Lazy<WxlLocalization> m_lazyInstance =
            new Lazy<WxlLocalization>(() => new WxlLocalization());

        public static WxlLocalization Instance
        {
            get { return m_lazyInstance.Value; }
        }

        /// <summary>
        /// The keys are lowercase: full tags such as "de-de", two-letter language prefixes, and the
        /// zh-tw/zh-hk aliases. Several keys can point to the same WxlLocale.
        /// </summary>
        private Dictionary<string, WxlLocale> m_locales;
        private WxlLocale m_currentLocale;
        /// <summary>
        /// Holds the culture name as it was requested. After a prefix match this differs from the
        /// id of the matched locale.
        /// </summary>
        private string m_currentLcid;
        private WxlLocale m_defaultLocale;
        private string m_defaultLcid;
        private Dictionary<string, string> m_TLAMap;

        /// <summary>
        /// Maps an alias key to a string Id, or to another alias, which GetString resolves in place
        /// of the key.
        /// </summary>
        public Dictionary<string, string> Variables
        {
            get;
            set;
        }

        WxlLocalization()
        {
            Variables = new Dictionary<string, string>();
            m_locales = new Dictionary<string, WxlLocale>();
            m_currentLocale = null;
            m_currentLcid = null;
            m_defaultLocale = null;
            m_defaultLcid = null;

            InitializeTLAMap();
        }

        private void InitializeTLAMap()
        {
            m_TLAMap = new Dictionary<string, string>();
            m_TLAMap.Add("ar", "ARA");
            m_TLAMap.Add("zh-hans", "CHS");
            m_TLAMap.Add("zh-cn", "CHS");
            m_TLAMap.Add("zh-hk", "CHT");
            m_TLAMap.Add("zh-tw", "CHT");
            m_TLAMap.Add("zh-hant", "CHT");
            m_TLAMap.Add("cs", "CSY");
            m_TLAMap.Add("da", "DAN");
            m_TLAMap.Add("de", "DEU");
            m_TLAMap.Add("el", "ELL");
            m_TLAMap.Add("en", "ENU");
            m_TLAMap.Add("es", "ESN");
            m_TLAMap.Add("fi", "FIN");
            m_TLAMap.Add("fr", "FRA");
            m_TLAMap.Add("he", "HEB");
            m_TLAMap.Add("hu", "HUN");
            m_TLAMap.Add("it", "ITA");
            m_TLAMap.Add("ja", "JPN");
            m_TLAMap.Add("ko", "KOR");
            m_TLAMap.Add("nl", "NLD");
            m_TLAMap.Add("nb", "NOR");
            m_TLAMap.Add("pl", "PLK");
            m_TLAMap.Add("pt-br", "PTB");
            m_TLAMap.Add("pt", "PTG");
            m_TLAMap.Add("pt-pt", "PTG");
            m_TLAMap.Add("ru", "RUS");
            m_TLAMap.Add("sv", "SVE");
            m_TLAMap.Add("th", "THA");
            m_TLAMap.Add("tr", "TRK");
        }

        /// <summary>
        /// This must run before lookups. It throws ApplicationException when the default .wxl file,
        /// a declared extended file, or a Locale file does not exist; locales added before the
        /// throw stay registered. A second call throws from Dictionary.Add, because the key of the
        /// default locale is already present.
        /// </summary>
        public void LoadConfiguration(string bundleDefinitionXml, string resourcesPath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(bundleDefinitionXml);

            // Unlike the // queries in the bundle parser, this absolute path requires
            // UWDBundleDefinition to be the root element.
            XmlNode nodeLocalization = xmlDoc.SelectSingleNode("/UWDBundleDefinition/WxlLocalization");
            if(nodeLocalization == null)
            {
                throw new System.ArgumentNullException("wxlLocalizationNode");
            }

            m_defaultLcid = nodeLocalization.Attributes["defaultLangId"].Value;

            var defaultWxlFile = nodeLocalization.Attributes["defaultWxlFile"].Value;
            string defaultExtendedWxlFile = null;

            XmlNode nodeDefaultExtend = nodeLocalization.Attributes["defaultExtendedWxlFile"];
            // Path.Combine returns the second argument unchanged when it is rooted, so absolute
            // file names in the XML ignore resourcesPath.
            defaultWxlFile = Path.Combine(resourcesPath, defaultWxlFile);

            if (nodeDefaultExtend != null)
            {
                defaultExtendedWxlFile = nodeDefaultExtend.Value;
                defaultExtendedWxlFile = Path.Combine(resourcesPath, defaultExtendedWxlFile);
            }

            if (File.Exists(defaultWxlFile))
            {
                m_defaultLocale = new WxlLocale(m_defaultLcid, defaultWxlFile);
                if (!string.IsNullOrEmpty(defaultExtendedWxlFile))
                {
                    if (File.Exists(defaultExtendedWxlFile))
                    {
                        m_defaultLocale.Extend(defaultExtendedWxlFile);
                    }
                    else
                    {
                        throw new System.ApplicationException("Invalid Default Extended Localization Specification");
                    }
                }
                // Only the default locale is loaded at this point. The others load when the Locale
                // setter first selects them. The default is registered under its full lowercase id
                // only, not under its two-letter prefix, so a listed Locale of the same language
                // can claim that prefix.
                m_defaultLocale.LoadTable();
                m_locales.Add(m_defaultLcid.ToLower(), m_defaultLocale);
            }
            else
            {
                throw new System.ApplicationException("Invalid Default Localization Specification");
            }

            // The default is made current before UpdateLocale. If the UI culture name equals the
            // default id exactly, the setter changes nothing.
            m_currentLcid = m_defaultLcid;
            m_currentLocale = m_defaultLocale;

            // Parse localized wxl modules  //
            foreach (XmlNode locale in nodeLocalization.ChildNodes)
            {

                // Child nodes other than Locale elements, such as comments, are ignored. The name
                // comparison is case-insensitive.
                if (string.Compare(locale.Name, "Locale", true) == 0)
                {
                    string lcId = locale.Attributes["Id"].Value;
                    string wxlFile = locale.Attributes["WxlFile"].Value;
                    string wxlFileExtended = null;
                    XmlNode ext = locale.Attributes["ExtendedWxlFile"];
                    wxlFile = Path.Combine(resourcesPath, wxlFile);

                    if (ext != null)
                    {
                        wxlFileExtended = ext.Value;
                        wxlFileExtended = Path.Combine(resourcesPath, wxlFileExtended);
                    }

                    if (File.Exists(wxlFile))
                    {
                        WxlLocale newLocale = new WxlLocale(lcId, wxlFile);

                        if (!string.IsNullOrEmpty(wxlFileExtended))
                        {
                            if (File.Exists(wxlFileExtended))
                            {
                                newLocale.Extend(wxlFileExtended);
                            }
                            else
                            {
                                throw new System.ApplicationException("Invalid Extended Localization Specification");
                            }
                        }

                        // A Locale that repeats the default id, or the id of another Locale,
                        // throws ArgumentException here.
                        m_locales.Add(lcId.ToLower(), newLocale);

                        // this sub-lang of zh-cht is always resolved to zh-cht
                        if (string.Compare(lcId.ToLower(), "zh-hant") == 0)
                        {
                            // Add throws if an earlier Locale already registered zh-tw or zh-hk.
                            m_locales.Add("zh-tw", newLocale);
                            m_locales.Add("zh-hk", newLocale);
                        }

                        // The first Locale listed for a language claims its two-letter key. With
                        // pt-BR listed before pt-PT, the keys pt-br, pt and pt-pt are created, so
                        // an unlisted tag such as pt-AO later resolves to pt-BR. An id shorter
                        // than two characters throws from Substring.
                        string lcId_lang = lcId.Substring(0, 2);

                        // dictionary must not have duplicated key
                        if (!m_locales.ContainsKey(lcId_lang))
                        {
                            m_locales.Add(lcId_lang, newLocale);
                        }
                    }
                    else
                    {
                        throw new System.ApplicationException("Invalid Localization Specification");
                    }
                }

            }

            UpdateLocale();
        }

        public void UpdateLocale()
        {
            // Culture names take forms such as "de-DE". The setter lowercases them before the
            // lookup.
            string culture = CultureInfo.CurrentUICulture.Name;

            // Locale setter has logic to resolve locale string to supporeted locale
            Locale = culture;
        }

        public string Locale
        {
            get { return m_currentLcid; }
            set
            {
                // Nothing happens when a locale is current and value equals m_currentLcid exactly
                // (case-sensitive). Otherwise the setter tries the full lowercase tag, then its
                // first two characters, then the default. With locales de-DE and fr-FR, "de-AT"
                // misses "de-at" and hits "de": Locale then returns "de-AT", while LocaleId
                // returns "de-DE". A value of "ja-JP" falls back, and Locale returns the default
                // id. A value shorter than two characters that misses the full match throws from
                // Substring.
                if (m_currentLocale == null || string.Compare(m_currentLcid, value) != 0)
                {
                    string lcTag = value.ToLower();

                    if (m_locales.ContainsKey(lcTag))
                    {
                        // full match
                        m_currentLcid = value;
                        m_currentLocale = m_locales[lcTag];
                    }
                    else if (m_locales.ContainsKey(lcTag.Substring(0, 2)))
                    {
                        // look for primary lang
                        m_currentLcid = value;
                        m_currentLocale = m_locales[lcTag.Substring(0, 2)];
                    }
                    else
                    {
                        // fail back to default locale
                        m_currentLcid = m_defaultLcid;
                        m_currentLocale = m_defaultLocale;
                    }

                    // The first time a non-default locale is chosen it arrives here unloaded.
                    // Later selections reuse its loaded table.
                    if (!m_currentLocale.IsLoaded)
                    {
                        m_currentLocale.LoadTable();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Locale, this returns the id of the matched WxlLocale, as declared in the bundle
        /// definition.
        /// </summary>
        public string LocaleId
        {
            get
            {
                if (m_currentLocale != null)
                {
                    return m_currentLocale.LocaleId;
                }
                else
                {
                    return m_defaultLocale.LocaleId;
                }
            }
        }

        public FlowDirection FlowDirection
        {
            get
            {
                // This reads the language prefix of m_currentLcid. After a full or prefix match
                // that is the requested tag; after a fallback it is the default id. So "ar-SA"
                // with no Arabic locale ends up left-to-right. Only "ar" and "he", compared
                // case-sensitively, give right-to-left.
                string primLang = m_currentLcid.Substring(0, 2);
                if (string.Compare(primLang, "ar") == 0 ||
                    string.Compare(primLang, "he") == 0
                    )
                {
                    return FlowDirection.RightToLeft;
                }
                else
                {
                    return FlowDirection.LeftToRight;
                }
            }
        }

        public MessageBoxOptions MessageBoxFlow
        {
            get
            {
                string primLang = m_currentLcid.Substring(0, 2);

                if (string.Compare(primLang, "ar") == 0 ||
                    string.Compare(primLang, "he") == 0
                    )
                {
                    // Right-to-left text needs both flags, so the message box text is aligned
                    // right and also read right to left.
                    return MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
                }
                else
                {
                    // by default we should assume a string localized with LTR language 
                    return MessageBoxOptions.DefaultDesktopOnly;
                }
            }
        }

        public string GetString(string sId)
        {
            // This function will handle two kinds of string IDs:
            //    - Literal type of string ID that can be used to look into the loc file for the corresponding string
            //    - Non-Literal type of string that is a simple key and whose value they're a string instead of an id
            if (!string.IsNullOrEmpty(sId) && Variables.Keys.Contains(sId))
            {
                // This is the case when you try to supply strings that are not literal strings from localization
                // but directly a string value.
                return GetString(Variables[sId]);
            }
            else
            {
                // A null m_currentLocale is handled by picking a locale from the UI culture and
                // retrying once outside the try. A second NullReferenceException therefore reaches
                // the caller.
                try
                {
                    return m_currentLocale.GetString(sId);
                }
                catch (System.NullReferenceException)
                {
                    // Possible that the current locale has been updated to null if this
                    // was called before we finished trying to load locale from select locale page.  Attempt to set locale now.
                    this.UpdateLocale();
                }
                // Only call the method again if the first attempt was trying to catch get string before locale was properly set.
                return m_currentLocale.GetString(sId);
            }
        }
    }

    /// <summary>
    /// A map from Id to string for one culture, plus per-Id override flags. An Id without a flag
    /// counts as overridable.
    /// </summary>
    public class WxlStringTable
    {
        private Dictionary<string, string> m_localStrings;
        private Dictionary<string, bool> m_overridable;

        public string Culture { get; private set; }
        public string Codepage { get; private set; }

        public WxlStringTable(string sCulture = "", string sCodepage = "")
        {
            Culture = sCulture;
            Codepage = sCodepage;
            m_localStrings = new Dictionary<string, string>();
            m_overridable = new Dictionary<string, bool>();
        }

        /// <summary>
        /// An unknown Id returns null rather than throwing. A null sId throws ArgumentNullException
        /// from ContainsKey.
        /// </summary>
        public string GetString(string sId)
        {
            if (m_localStrings.ContainsKey(sId))
            {
                return m_localStrings[sId];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts a new Id, or replaces an existing one only when IsOverridable allows it. A
        /// protected Id keeps its first value without any error.
        /// </summary>
        public void SetString(string sId, string sValue)
        {
            if(m_localStrings.ContainsKey(sId) && IsOverridable(sId))
            {
                m_localStrings[sId] = sValue;
            }
            else if (!m_localStrings.ContainsKey(sId))
            {
                m_localStrings.Add(sId, sValue);
            }
        }

        /// <summary>
        /// Follows the same rule as SetString. LoadXml uses this method.
        /// </summary>
        public void AddString(string sId, string sValue)
        {
            if (m_localStrings.ContainsKey(sId) && IsOverridable(sId))
            {
                m_localStrings[sId] = sValue;
            }
            else if (!m_localStrings.ContainsKey(sId))
            {
                m_localStrings.Add(sId, sValue);
            }
        }

        /// <summary>
        /// The last call wins. The flag guards the stored value against later AddString and
        /// SetString calls, but not against this method.
        /// </summary>
        public void SetOverrideState(string sId, bool overridable)
        {
            if (m_overridable.ContainsKey(sId))
            {
                m_overridable[sId] = overridable;
            }
            else
            {
                m_overridable.Add(sId, overridable);
            }
        }

        public bool IsOverridable(string sId)
        {
            bool overridable = true;
            if (m_overridable.ContainsKey(sId))
            {
                overridable = m_overridable[sId];
            }
            return overridable;
        }

        /// <summary>
        /// Only top-level WixLocalization elements are read, and their name is compared
        /// case-insensitively. The Culture attribute name is matched case-sensitively and CodePage
        /// is not. Both values overwrite the ones given to the constructor.
        /// </summary>
        public void LoadXml(string xmlStr)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlStr);

            foreach (XmlNode nodeLocalization in xmlDoc.ChildNodes)
            {
                if (string.Compare(nodeLocalization.Name, "WixLocalization", true) == 0)
                {
                    foreach (XmlAttribute nodeAttr in nodeLocalization.Attributes)
                    {
                        if (string.Compare(nodeAttr.Name, "Culture") == 0)
                        {
                            Culture = nodeAttr.Value;
                        }
                        else if (string.Compare(nodeAttr.Name, "CodePage", true) == 0)
                        {
                            Codepage = nodeAttr.Value;
                        }
                    }

                    foreach (XmlNode nodeString in nodeLocalization.ChildNodes)
                    {
                        if (string.Compare(nodeString.Name, "String", true) == 0)
                        {
                            // Every String element needs an Id attribute. Without one, the
                            // exception stops the rest of this load, and strings already added
                            // stay in the table.
                            string sId = nodeString.Attributes["Id"].Value;
                            string val = nodeString.InnerText;
                            // Each ampersand becomes an underscore, so "Save &As" is stored as
                            // "Save _As".
                            val = val.Replace('&', '_');

                            // override: later added item overrides, unless the earlier one is not overridable
                            AddString(sId, val);

                            // The flag is recorded after AddString. It guards this value against
                            // later files, but it cannot stop this string from replacing an
                            // earlier overridable one. true/yes/1 and false/no/0 are recognized in
                            // any case; any other value leaves overridable true.
                            XmlNode nodeOverride = nodeString.Attributes["Overridable"];
                            if (nodeOverride != null)
                            {
                                var overridable = true;
                                var overridableValue = nodeOverride.Value;
                                if (string.Compare(overridableValue, "true", true) == 0 ||
                                    string.Compare(overridableValue, "yes", true) == 0 ||
                                    string.Compare(overridableValue, "1", true) == 0)
                                {
                                    overridable = true;
                                }
                                else if (string.Compare(overridableValue, "false", true) == 0 ||
                                          string.Compare(overridableValue, "no", true) == 0 ||
                                          string.Compare(overridableValue, "0", true) == 0)
                                {
                                    overridable = false;
                                }

                                SetOverrideState(sId, overridable);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any exception while reading or parsing, such as a missing file or malformed XML, is
        /// logged at Error level and not rethrown. The caller carries on with whatever strings were
        /// added before the failure, and the reader is disposed in finally on both paths.
        /// </summary>
        public void LoadXmlFile(string Path)
        {
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(Path);
                this.LoadXml(sr.ReadToEnd());
                sr.Close();
            }
            catch (Exception exc)
            {
                Logger.Instance.Log(LogLevel.Error, exc.Message);
            }
            finally
            {
                if (sr != null)
                {
                    sr.Dispose();
                }
            }
            return;
        }
    }
}
