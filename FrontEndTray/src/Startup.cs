using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace FrontEnd.Tray;

public static class Startup
{
    // Runs when the module is loaded, before any other code in this process.
    //
    // When the process is not started for uninstalling, look for staged
    // upgrades of a newer version and remember the newest one. Missing
    // assemblies are then resolved from that upgrade directory first, and
    // from the install's own `applib` directory otherwise.
    [ModuleInitializer]
    public static void Init()
    {
        string? upgradeDir = null;

        try
        {
            // When uninstalling, upgrade discovery and cleanup are skipped, so assemblies resolve
            // only from applib.
            var isUninstall = Environment
                .GetCommandLineArgs()
                .Any(a => string.Compare(a, "uninstall", ignoreCase: true) == 0);

            if (!isUninstall)
            {
                var upgradesRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Config.CompanyShort, Config.ProductNameShort, "upgrades");

                if (Directory.Exists(upgradesRoot))
                {
                    // A malformed ProductVersion throws here; the catch below leaves upgradeDir
                    // null.
                    var baseVersion = new Version(Config.ProductVersion);
                    // Names that don't parse as a version, such as "tmp", are dropped.
                    var allCandidates = Directory
                        .EnumerateDirectories(upgradesRoot)
                        .Select(dir => { try { return Version.TryParse(Path.GetFileName(dir), out var v) ? (Dir: dir, V: v) : default; } catch { return default; } })
                        .Where(d => d.Dir is not null && d.V is not null)
                        .ToList();

                    // Remove leftovers of upgrades to this or an older version; only a
                    // strictly newer staged upgrade is used below.
                    foreach (var leftover in allCandidates.Where(d => d.V <= baseVersion))
                        try { Directory.Delete(leftover.Dir!, true); } catch { }

                    // With base 2.0 and 1.9, 2.0, 2.1, 2.3 staged, 2.3 is picked; with none newer,
                    // the default tuple yields null.
                    upgradeDir = allCandidates
                        .Where(d => d.V! > baseVersion)
                        .OrderByDescending(d => d.V)
                        .FirstOrDefault().Dir;
                }
            }
        }
        catch
        {
            // Never let upgrade discovery/cleanup break startup.
        }

        // Resolve missing assemblies from the upgrade directory if one was found,
        // otherwise from the install's own `applib` directory.
        AssemblyLoadContext.Default.Resolving += (context, assemblyName) =>
        {
            // The handler runs only after default probing fails; any exception becomes a null
            // result.
            try
            {
                string? path = null;

                if (!string.IsNullOrEmpty(upgradeDir))
                {
                    var upgraded = Path.Combine(upgradeDir, assemblyName.Name + ".dll");
                    if (File.Exists(upgraded))
                        path = upgraded;
                }

                // Falls back to applib when the upgrade directory lacks this assembly.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    path = Path.Combine(AppContext.BaseDirectory, "applib", assemblyName.Name + ".dll");

                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return context.LoadFromAssemblyPath(path);
            }
            catch
            {
            }

            // Null lets the runtime raise its original load failure.
            return null;
        };
    }
}
