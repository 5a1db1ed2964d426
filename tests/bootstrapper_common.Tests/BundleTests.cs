/*
 * Tests how a bundle definition and its wxl localization files are read from a data folder next to
 * the test binaries. One shared fixture sets the UI culture, configures the localization singleton
 * and parses the bundle once for every test in the "Bundle" collection. Tests that depend on a
 * locale set it themselves first, because the singleton's Locale is shared and changed by other
 * tests. Failure cases parse edited copies of bundle.xml written to temp files, and logged errors
 * are counted by capturing Trace output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using UWDBootstrapper_Common.Localization;
using Xunit;

namespace UWDBootstrapper_Common.Tests
{
    // WxlLocalization is a process-wide singleton: it is configured once, here, as a bootstrapper does.
    public class BundleFixture
    {
        public static readonly string Data =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        public static readonly string BundleXml = Path.Combine(Data, "bundle.xml");

        public string InitialLocale { get; private set; }
        public UWDBundleDefinition Bundle { get; private set; }

        public BundleFixture()
        {
            // The culture must be set before LoadConfiguration, because loading picks the initial
            // locale from the UI culture.
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            WxlLocalization.Instance.LoadConfiguration(BundleXml, Data);
            // Captured right away, since later tests reassign Locale on the shared singleton.
            InitialLocale = WxlLocalization.Instance.Locale;
            Bundle = new UWDBundleDefinition(BundleXml, Data);
        }
    }

    /// <summary>
    /// xUnit creates the fixture once for this collection and runs its tests one after another, so
    /// tests that change the singleton's locale don't race each other.
    /// </summary>
    [CollectionDefinition("Bundle")]
    public class BundleCollection : ICollectionFixture<BundleFixture>
    {
    }

    [Collection("Bundle")]
    public class BundleTests
    {
        private readonly BundleFixture m_fixture;
        private readonly WxlLocalization m_loc = WxlLocalization.Instance;

        public BundleTests(BundleFixture fixture)
        {
            m_fixture = fixture;
        }

        private static string WriteTemp(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The Contains check makes sure the edit really happens; otherwise Replace would leave the
        /// file unchanged and a Throws test would fail for the wrong reason.
        /// </summary>
        private static string WriteChangedBundle(string oldText, string newText)
        {
            string xml = File.ReadAllText(BundleFixture.BundleXml);
            Assert.Contains(oldText, xml);
            return WriteTemp(xml.Replace(oldText, newText));
        }

        private static UWDBundleDefinition ParseChanged(string oldText, string newText)
        {
            return new UWDBundleDefinition(WriteChangedBundle(oldText, newText), BundleFixture.Data);
        }

        /// <summary>
        /// The listener is added to the process-wide Trace listeners, so anything Logger writes
        /// lands in the string; the finally block detaches it even when the action throws.
        /// </summary>
        private static string CaptureTrace(Action action)
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            return log.ToString();
        }

        [Fact]
        public void ReadsRequirementsAndVariables()
        {
            var bundle = m_fixture.Bundle;
            Assert.Equal(new Version(10, 0, 17763), bundle.MinSupportedOsVersion);
            Assert.Equal(new[] { "x64", "arm64" }, bundle.SupportedArchitectures);
            Assert.Equal(new[] { "Old.Tools" }, bundle.BlockExtensions);
            var variable = Assert.Single(bundle.CustomBurnVariables);
            Assert.Equal("WelcomeText", variable.Name);
            Assert.Equal("Welcome", variable.Value);
            Assert.True(variable.Localization);
        }

        [Fact]
        public void ReadsSelectableFeaturesWithNamesInCurrentLocale()
        {
            var core = m_fixture.Bundle.SelectableFeatures["Core"];
            Assert.Equal("Kern", core.Name);
            Assert.Equal("Components/Core", core.SourcePath);
            Assert.False(core.IsExtension);
            Assert.Equal(new[] { Path.Combine("Components", "Core", "core.dll") }, core.Files);

            var designer = m_fixture.Bundle.SelectableFeatures["Designer"];
            Assert.True(designer.IsExtension);
            Assert.Equal(new[] { Path.Combine("Extensions", "designer.vsix") }, designer.Files);
        }

        [Fact]
        public void ReadsInstallationModesWithArchitectures()
        {
            var modes = m_fixture.Bundle.InstallationModes;
            // Full maps each feature to an architecture, while Core in Minimal has none, so its
            // value is null.
            Assert.Equal(new Dictionary<string, string> { { "Core", "x64" }, { "Designer", "arm64" } }, modes["Full"]);
            Assert.Equal(new Dictionary<string, string> { { "Core", null } }, modes["Minimal"]);
        }

        [Fact]
        public void InstallationModeWithUndefinedOrNoFeaturesThrows()
        {
            // The first edit references an undefined feature; the second deletes the Core
            // reference that comes directly before a closing tag starting with "</I", which leaves
            // a mode with no features.
            Assert.Throws<Exception>(() => ParseChanged("<SelectableFeature Id=\"Designer\" />", "<SelectableFeature Id=\"Nope\" />"));
            Assert.Throws<Exception>(() => ParseChanged("<SelectableFeature Id=\"Core\" />\n    </I", "</I"));
        }

        [Fact]
        public void MinSupportedOsVersionMissingOrIllegalThrows()
        {
            // Assert.Throws needs the exact type, so a missing element is pinned to
            // ArgumentNullException and unparsable text to a plain Exception.
            Assert.Throws<ArgumentNullException>(() => ParseChanged("<MinSupportedOsVersion>10.0.17763</MinSupportedOsVersion>", ""));
            Assert.Throws<Exception>(() => ParseChanged("10.0.17763", "ten"));
        }

        [Fact]
        public void LoadConfigurationRegistersLocalesAndPicksUiCulture()
        {
            // Set from de-DE in the fixture; the later lines show that zh-TW and zh-HK both
            // resolve to the zh-Hant table, and that "ar" resolves to ar-sa.
            Assert.Equal("de-DE", m_fixture.InitialLocale);
            m_loc.Locale = "de-de";
            Assert.Equal("Zusatz", m_loc.GetString("Extra"));
            m_loc.Locale = "en-us";
            Assert.Equal("Designer and tools", m_loc.GetString("DesignerName"));
            m_loc.Locale = "zh-TW";
            Assert.Equal("zh-Hant", m_loc.LocaleId);
            m_loc.Locale = "zh-HK";
            Assert.Equal("zh-Hant", m_loc.LocaleId);
            m_loc.Locale = "ar";
            Assert.Equal("ar-sa", m_loc.LocaleId);
        }

        [Fact]
        public void LoadConfigurationWithoutLocalizationOrDefaultFileThrows()
        {
            // A bundle with no localization section gives ArgumentNullException; a default wxl
            // file that does not exist gives ApplicationException.
            Assert.Throws<ArgumentNullException>(() => m_loc.LoadConfiguration(WriteTemp("<UWDBundleDefinition />"), BundleFixture.Data));
            Assert.Throws<ApplicationException>(() => m_loc.LoadConfiguration(
                WriteChangedBundle("\"en-us.wxl\"", "\"missing.wxl\""), BundleFixture.Data));
        }

        [Fact]
        public void LocaleSetterTakesFullMatchThenLanguageThenDefault()
        {
            // An exact match keeps both names; zh-SG keeps its own Locale but borrows the zh-Hans
            // table through its language; fr-FR matches nothing, so both fall back to en-us.
            m_loc.Locale = "zh-Hant";
            Assert.Equal("zh-Hant", m_loc.Locale);
            Assert.Equal("zh-Hant", m_loc.LocaleId);
            m_loc.Locale = "zh-SG";
            Assert.Equal("zh-SG", m_loc.Locale);
            Assert.Equal("zh-Hans", m_loc.LocaleId);
            m_loc.Locale = "fr-FR";
            Assert.Equal("en-us", m_loc.Locale);
            Assert.Equal("en-us", m_loc.LocaleId);
        }

        [Fact]
        public void GetStringLooksUpVariablesInCurrentLocale()
        {
            m_loc.Locale = "de-de";
            // GetString goes through the variable: "WelcomeText" maps to the id "Welcome", which
            // the de-de table turns into "Willkommen"; an id that is neither a variable nor a
            // string gives null.
            m_loc.Variables["WelcomeText"] = "Welcome";
            Assert.Equal("Willkommen", m_loc.GetString("WelcomeText"));
            Assert.Null(m_loc.GetString("Unknown"));
        }

        [Fact]
        public void FlowIsRightToLeftForArabicAndHebrew()
        {
            foreach (string locale in new[] { "ar-SA", "he-IL" })
            {
                m_loc.Locale = locale;
                Assert.Equal(FlowDirection.RightToLeft, m_loc.FlowDirection);
                // Right-to-left locales need both RightAlign and RtlReading for message boxes;
                // left-to-right ones get DefaultDesktopOnly.
                Assert.Equal(MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading, m_loc.MessageBoxFlow);
            }
            m_loc.Locale = "de-de";
            Assert.Equal(FlowDirection.LeftToRight, m_loc.FlowDirection);
            Assert.Equal(MessageBoxOptions.DefaultDesktopOnly, m_loc.MessageBoxFlow);
        }

        [Fact]
        public void StringTableReadsCultureCodepageAndOverrides()
        {
            var table = new WxlStringTable();
            // The second load has no Culture or Codepage, so the values from the first load remain
            // while its string A replaces the earlier one. The later load shows that an ampersand
            // in a string comes back as an underscore: "R&D" gives "R_D".
            table.LoadXml("<WixLocalization Culture='fr-fr' Codepage='1252'><String Id='A'>R&amp;D</String></WixLocalization>");
            table.LoadXml("<WixLocalization><String Id='A'>Recherche</String></WixLocalization>");
            Assert.Equal("fr-fr", table.Culture);
            Assert.Equal("1252", table.Codepage);
            Assert.Equal("Recherche", table.GetString("A"));
            table.LoadXml("<WixLocalization><String Id='B'>R&amp;D</String></WixLocalization>");
            Assert.Equal("R_D", table.GetString("B"));
        }

        [Fact]
        public void LocaleLoadsExtensionsOnFirstUseAndKeepsNonOverridableStrings()
        {
            // Creating a locale and calling Extend only registers files; nothing is read until the
            // first GetString, which sets IsLoaded.
            var locale = new WxlLocale("en-us", Path.Combine(BundleFixture.Data, "en-us.wxl"));
            locale.Extend(Path.Combine(BundleFixture.Data, "en-us.ext.wxl"));
            Assert.False(locale.IsLoaded);
            string log = CaptureTrace(() => Assert.Equal("Designer and tools", locale.GetString("DesignerName")));
            Assert.True(locale.IsLoaded);
            // "Product" keeps the base file's value even after the extension file is loaded, and
            // the empty log shows that neither file reported an error.
            Assert.Equal("UWD", locale.GetString("Product"));
            Assert.Equal("", log);
        }

        [Fact]
        public void UnreadableWxlFilesAreLoggedAndLoadingGoesOn()
        {
            var table = new WxlStringTable();
            string log = CaptureTrace(() =>
            {
                // The missing file and the non-XML file each log one "Error: " entry, which is how
                // Logger's category prefix appears in Trace output. Two entries split the log into
                // three parts, hence 2. Loading still continues with de-de.wxl.
                table.LoadXmlFile(Path.Combine(BundleFixture.Data, "missing.wxl"));
                table.LoadXmlFile(WriteTemp("not xml"));
                table.LoadXmlFile(Path.Combine(BundleFixture.Data, "de-de.wxl"));
            });
            Assert.Equal(2, log.Split(new[] { "Error: " }, StringSplitOptions.None).Length - 1);
            Assert.Equal("Willkommen", table.GetString("Welcome"));
        }
    }
}
