/*
 * Reads a bundle definition XML file in the constructor and turns it into public collections: the
 * minimum OS version, architecture names, blocked extension Ids, custom Burn variables, selectable
 * features and installation modes. Each Parse method fills one collection from one child element
 * of UWDBundleDefinition. Optional elements that are absent leave their collections empty. A
 * missing MinSupportedOsVersion, SelectableFeatureDefinitions or InstallationModes element, or a
 * missing required attribute, stops construction with an exception. Feature names are looked up
 * through the WxlLocalization singleton, so that singleton must already be configured.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UWDBootstrapper_Common.Localization;

namespace UWDBootstrapper_Common
{
    /// <summary>
    /// One feature read from a SelectableFeatureDef element. Files holds relative paths built from
    /// its File children, and the HashSet stores a repeated path only once.
    /// </summary>
    public class SelectableFeatureDef
    {
        public string Id;
        public string Name;
        public string SourcePath;
        public bool IsExtension;

        public HashSet<string> Files;
    }

    /// <summary>
    /// A Name/Value pair read from a Variable element. Localization goes through Boolean.Parse, so
    /// it accepts only true or false, in any letter case.
    /// </summary>
    public class CustomBurnVariable
    {
        public string Name;
        public string Value;
        public bool Localization;
    }

    public class UWDBundleDefinition
    {
        string m_resourcesPath;

        public UWDBundleDefinition(string bundleDefXmlFile, string resourcesPath)
        {
            m_resourcesPath = resourcesPath;
            // The collections are created before any parser runs, so a missing optional element
            // leaves an empty collection rather than null.
            SelectableFeatures = new Dictionary<string, SelectableFeatureDef>();
            InstallationModes = new Dictionary<string, Dictionary<string, string>>();
            CustomBurnVariables = new List<CustomBurnVariable>();
            BlockExtensions = new List<string>();
            SupportedArchitectures = new List<string>();

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(bundleDefXmlFile);

            // The order matters: ParseSelectableFeatures must run before ParseInstallationModes,
            // because GetFeatures rejects any feature Id that is not already in
            // SelectableFeatures.
            ParseMinSupportedOS(xmlDoc);
            ParseSupportedArchitectures(xmlDoc);
            ParseBlockExtensions(xmlDoc);
            ParseCustomBurnVariables(xmlDoc);
            ParseSelectableFeatures(xmlDoc);
            ParseInstallationModes(xmlDoc);
        }

        private void ParseSupportedArchitectures(XmlDocument xmlDoc)
        {
            // The // axis finds the element under a UWDBundleDefinition node anywhere in the
            // document. If the element is absent, the list stays empty.
            var archs = xmlDoc.SelectSingleNode("//UWDBundleDefinition/SupportedArchitectures");

            if (archs != null)
            {
                var archNodes = archs.SelectNodes("Arch");
                if (archNodes != null)
                {
                    foreach (XmlNode arch in archNodes)
                    {
                        this.SupportedArchitectures.Add(arch.InnerText);
                    }
                }
            }
        }

        private void ParseBlockExtensions(XmlDocument xmlDoc)
        {
            var blockExtensions = xmlDoc.SelectSingleNode("//UWDBundleDefinition/BlockExtensions");

            if (blockExtensions != null)
            {
                var extensionIdNodes = blockExtensions.SelectNodes("ExtensionId");
                if (extensionIdNodes != null)
                {
                    foreach (XmlNode node in extensionIdNodes)
                    {
                        // Text is added as it is, so repeated Ids appear more than once.
                        this.BlockExtensions.Add(node.InnerText);
                    }
                }
            }
        }

        private void ParseMinSupportedOS(XmlDocument xmlDoc)
        {
            // This element is required. If it is absent, ArgumentNullException is thrown, and text
            // that System.Version cannot parse throws too. The text needs at least major and minor
            // parts: "10.0.17763" parses, while "10" fails.
            var minSupportedOsVersionXml = xmlDoc.SelectSingleNode("//UWDBundleDefinition/MinSupportedOsVersion");
            if (minSupportedOsVersionXml == null)
            {
                throw new System.ArgumentNullException("minSupportedOsVersionXml");
            }

            System.Version version;
            if (System.Version.TryParse(minSupportedOsVersionXml.InnerText, out version))
            {
                MinSupportedOsVersion = version;
            }
            else
            {
                throw new System.Exception("Illegal MinSupportedOsVersion: " + minSupportedOsVersionXml.InnerText);
            }
        }

        public System.Version MinSupportedOsVersion { get; set; }

        public List<string> SupportedArchitectures { get; set; }

        public Dictionary<string, SelectableFeatureDef> SelectableFeatures { get; set; }

        public Dictionary<string, Dictionary<string, string>> InstallationModes { get; set; }

        public List<CustomBurnVariable> CustomBurnVariables { get; set; }

        public List<string> BlockExtensions { get; set; }

        private void ParseSelectableFeatures(XmlDocument xmlDoc)
        {
            XmlNode nodeSelectableFeatures = xmlDoc.SelectSingleNode("//UWDBundleDefinition/SelectableFeatureDefinitions");
            // This element, and the Id, Name, SourcePath and Extension attributes of every
            // feature, must be present, because they are read without null checks.
            XmlNodeList nodeFeatureDefs = nodeSelectableFeatures.SelectNodes("SelectableFeatureDef");

            foreach (XmlNode nodeFeatureDef in nodeFeatureDefs)
            {
                SelectableFeatureDef sfdef = new SelectableFeatureDef();
                sfdef.Id = nodeFeatureDef.Attributes["Id"].InnerText;
                // The Name attribute holds a localization string Id, resolved in the current
                // WxlLocalization locale. An Id that has no string there gives a null Name.
                sfdef.Name = WxlLocalization.Instance.GetString(nodeFeatureDef.Attributes["Name"].InnerText);
                sfdef.SourcePath = nodeFeatureDef.Attributes["SourcePath"].InnerText;
                sfdef.IsExtension = System.Boolean.Parse(nodeFeatureDef.Attributes["Extension"].InnerText);

                sfdef.Files = new HashSet<string>();
                var files = nodeFeatureDef.SelectNodes("File");
                foreach (XmlNode file in files)
                {
                    var path = file.Attributes["SourcePath"].InnerText;
                    // Paths become relative to the layout. With a File SourcePath of "bin\a.dll",
                    // an extension gives "Extensions\bin\a.dll", while a component whose
                    // SourcePath is "src\Comp1" gives "Components\Comp1\bin\a.dll", keeping only
                    // the last segment of the feature path.
                    if (sfdef.IsExtension)
                    {
                        path = Path.Combine("Extensions", path);
                    }
                    else
                    {
                        path = Path.Combine("Components", Path.GetFileName(sfdef.SourcePath), path);
                    }
                    sfdef.Files.Add(path);
                }

                // Two features with the same Id make Dictionary.Add throw ArgumentException.
                SelectableFeatures.Add(sfdef.Id, sfdef);
            }
        }

        private void ParseCustomBurnVariables(XmlDocument xmlDoc)
        {
            XmlNode nodeCustomBurnVariables = xmlDoc.SelectSingleNode("//UWDBundleDefinition/CustomBurnVariables");
            if (nodeCustomBurnVariables != null)
            {
                var variableNodes = nodeCustomBurnVariables.SelectNodes("Variable");
                foreach (XmlNode node in variableNodes)
                {
                    var burnVariable = new CustomBurnVariable();
                    burnVariable.Name = node.Attributes["Name"].InnerText;
                    burnVariable.Value = node.Attributes["Value"].InnerText;
                    burnVariable.Localization = System.Boolean.Parse(node.Attributes["Localization"].InnerText);
                    CustomBurnVariables.Add(burnVariable);
                }
            }
        }

        /// <summary>
        /// Maps the Id of every SelectableFeature child of node to arch, which is null for a mode
        /// without Arch children. One features dictionary is shared by all Arch nodes of a mode, so
        /// the same Id under two Arch elements makes Add throw. The count check then also counts
        /// earlier Arch nodes, and it throws only when nothing has been collected yet.
        /// </summary>
        private void GetFeatures(Dictionary<string, string> features, XmlNode node, string arch)
        {
            var featureNodes = node.SelectNodes("SelectableFeature");
            foreach (XmlNode featureNode in featureNodes)
            {
                // Add selectable feature to map
                string fId = featureNode.Attributes["Id"].InnerText;
                if (!SelectableFeatures.ContainsKey(fId))
                {
                    throw new System.Exception("SelectableFeatures doesn't contain the feature \"" + fId + "\"");
                }

                features.Add(fId, arch);
            }

            if (features.Count == 0)
            {
                throw new System.Exception(string.Format("There are no features in \"{0}\"", node));
            }
        }

        private void ParseInstallationModes(XmlDocument xmlDoc)
        {
            XmlNode installationModesNode = xmlDoc.SelectSingleNode("//UWDBundleDefinition/InstallationModes");
            XmlNodeList nodes = installationModesNode.SelectNodes("InstallationMode");


            foreach (XmlNode node in nodes)
            {
                string modeId = node.Attributes["Name"].InnerText;
                var features = new Dictionary<string, string>();

                // Two layouts are accepted. SelectableFeature children can sit directly under
                // InstallationMode, which gives a null architecture. Or Arch children can each
                // name the architecture for the features beneath them.
                var archs = node.SelectNodes("Arch");
                if (archs.Count == 0)
                {
                    GetFeatures(features, node, null);
                }
                else
                {
                    features = new Dictionary<string, string>();
                    foreach (XmlNode archNode in archs)
                    {
                        string archName = archNode.Attributes["Name"].InnerText;
                        GetFeatures(features, archNode, archName);
                    }
                }

                // A repeated mode Name throws from Dictionary.Add.
                InstallationModes.Add(modeId, features);
            }
        }
    }
}
