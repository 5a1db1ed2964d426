/*
 * Prints what a bundle definition and its resources folder contain, read the way the bootstrapper
 * reads them: locale, minimum OS version, architectures, blocked extensions, custom variables,
 * features and installation modes. The optional culture is applied before localization is loaded,
 * and the bundle is parsed after that, so the chosen locale and the feature names follow that
 * culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using UWDBootstrapper_Common;
using UWDBootstrapper_Common.Localization;

namespace BundleInfo
{
    // Reads a bundle definition the way the bootstrapper does and prints what it found.
    // Usage: BundleInfo <bundle definition> <resources folder> [culture]
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: BundleInfo <bundle definition> <resources folder> [culture]");
                return 1;
            }
            if (args.Length > 2)
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(args[2]);
            }

            var loc = WxlLocalization.Instance;
            loc.LoadConfiguration(args[0], args[1]);
            var bundle = new UWDBundleDefinition(args[0], args[1]);

            Console.WriteLine("Locale: {0} ({1}), {2}", loc.Locale, loc.LocaleId, loc.FlowDirection);
            Console.WriteLine("Minimum OS: {0}", bundle.MinSupportedOsVersion);
            Console.WriteLine("Architectures: {0}", string.Join(", ", bundle.SupportedArchitectures));
            Console.WriteLine("Blocked extensions: {0}", string.Join(", ", bundle.BlockExtensions));
            foreach (var variable in bundle.CustomBurnVariables)
            {
                // Variables flagged for localization have their value looked up as a string id in
                // the current locale; an id with no string yields null, which prints as nothing.
                Console.WriteLine("Variable {0} = {1}", variable.Name,
                    variable.Localization ? loc.GetString(variable.Value) : variable.Value);
            }
            foreach (var feature in bundle.SelectableFeatures.Values)
            {
                Console.WriteLine("Feature {0}: {1}{2}, files: {3}", feature.Id, feature.Name,
                    feature.IsExtension ? " (extension)" : "", string.Join(", ", feature.Files));
            }
            foreach (var mode in bundle.InstallationModes)
            {
                // A feature with no architecture is printed by id alone: a mode mapping Core to
                // x64 and Designer to null prints "Core (x64), Designer".
                Console.WriteLine("Mode {0}: {1}", mode.Key,
                    string.Join(", ", mode.Value.Select(f => f.Value == null ? f.Key : f.Key + " (" + f.Value + ")")));
            }
            return 0;
        }
    }
}
