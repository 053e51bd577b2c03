/*
 * Rhino plug-in entry point: on load it checks the license, prepares native SQLite loading, then
 * registers a dockable panel with an embedded icon. PreloadNativeSqlite finds e_sqlite3.dll beside
 * the plug-in assembly and sets up several routes to it: a loader search directory, DllImport
 * resolvers on SQLitePCLRaw assemblies loaded before or after, ResolvingUnmanagedDll hooks, and an
 * explicit preload. It then initialises and freezes the SQLitePCLRaw provider and self-tests
 * SqliteConnection. Trace output appears only when NSCANT_TRACE is "1"; Warn always writes. A
 * one-shot Idle handler checks the license again once Rhino is idle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Windows.Forms;
using EvvoVo.Core;
using EvvoVo.Data;
using EvvoVo.Licensing;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace CyroNia
{
    public class CyroNiaPlugin : PlugIn
    {
        /// <summary>
        /// Set by ControlLicense during OnLoad and read by OnLicenseIdle to decide whether to
        /// recheck.
        /// </summary>
        internal static string licenseType;

        /// <summary>
        /// Cache filled by LoadPanelIcon; it stays null after a failed load, so the next call tries
        /// again.
        /// </summary>
        private static System.Drawing.Icon _panelIcon;

        // ── native dependency-dir bootstrap (.NET 5+ loader API) ──────────
        // e_sqlite3.dll is a dependency of Microsoft.Data.Sqlite. AddDllDirectory
        // registers the plugin folder with the loader so the eventual
        // LoadLibraryEx(e_sqlite3.dll) finds it.
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr AddDllDirectory(string lpPathName);

        public CyroNiaPlugin()
        {
            Instance = this;

            // The handler is attached in the constructor, so it runs on the first idle after
            // loading and then detaches itself.
            RhinoApp.Idle += OnLicenseIdle;
        }

        public static CyroNiaPlugin Instance { get; private set; }

        private static void PreloadNativeSqlite()
        {
            // Probe the plugin folder and its runtimes/<rid>/native subfolders for e_sqlite3.dll.
            string native = null;
            try
            {
                // If the assembly has no location, the directory is empty, probing is skipped, and
                // native stays null.
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(dir))
                {
                    // The candidates are checked in order: the plug-in folder, then
                    // runtimes/win-<arch>/native for the current process architecture (X64 gives
                    // "win-x64"), then win-x64. Array.Find takes the first file that exists.
                    var candidates = new[]
                    {
                        Path.Combine(dir, "e_sqlite3.dll"),
                        Path.Combine(dir, "runtimes", "win-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                            "native", "e_sqlite3.dll"),
                        Path.Combine(dir, "runtimes", "win-x64", "native", "e_sqlite3.dll"),
                    };
                    native = Array.Find(candidates, File.Exists);
                }
            }
            catch { }
            Trace($"loader v5 — plugin dir probe: {(native ?? "(e_sqlite3.dll NOT FOUND)")}");

            // (a) Add the native dir to the loader's search directories.
            if (native != null)
            {
                try
                {
                    // AddDllDirectory reports failure by returning zero rather than by throwing,
                    // so both outcomes are traced.
                    var dirOk = AddDllDirectory(Path.GetDirectoryName(native));
                    Trace($"AddDllDirectory → {(dirOk == IntPtr.Zero ? "FAILED" : "ok")}");
                }
                catch (Exception ex) { Warn($"AddDllDirectory failed: {ex.Message}"); }
            }

            // (b) Attach a DllImport resolver the moment any SQLitePCLRaw
            //     assembly is loaded.
            try
            {
                // Covers SQLitePCLRaw assemblies loaded after this point; step (f) below covers
                // those already loaded.
                AppDomain.CurrentDomain.AssemblyLoad += (s, args) =>
                {
                    var a = args.LoadedAssembly;
                    var n = a.GetName().Name ?? "";
                    if (!n.StartsWith("SQLitePCLRaw")) return;
                    try
                    {
                        // Returning IntPtr.Zero hands the import back to the runtime's default
                        // probing. SetDllImportResolver throws if the assembly already has a
                        // resolver, which the empty catch absorbs.
                        NativeLibrary.SetDllImportResolver(a, (name, asmRef, _) =>
                            (name == "e_sqlite3" && native != null) ? NativeLibrary.Load(native) : IntPtr.Zero);
                        Trace($"late resolver set on {n} ({a.Location})");
                    }
                    catch { /* already has one or is not this assembly's to bind */ }
                };
            }
            catch (Exception ex) { Warn($"AssemblyLoad hook failed: {ex.Message}"); }

            // (c) Try an up-front native preload.
            if (native != null)
            {
                // Loading the library up front means later lookups of the same file can find a
                // module already in the process.
                try { NativeLibrary.Load(native); Trace($"e_sqlite3 preloaded from {native}"); }
                catch (Exception ex) { Warn($"e_sqlite3 preload failed: {ex.Message}"); }
            }
            else
                Warn("e_sqlite3.dll not found near plugin — SQLite will fail.");

            // (d) Hook AssemblyLoadContext.Default.ResolvingUnmanagedDll so
            //     any unbound native import falls back to our explicit native path.
            IntPtr ResolveImpl(Assembly _, string nativeName)
                => nativeName.StartsWith("e_sqlite3") && native != null
                    ? NativeLibrary.Load(native)
                    : IntPtr.Zero;
            try
            {
                // Unlike the resolvers, this match uses StartsWith, so a request for
                // "e_sqlite3.dll" is also redirected.
                AssemblyLoadContext.Default.ResolvingUnmanagedDll += ResolveImpl;

                // (e) Also hook the plugin's OWN AssemblyLoadContext when it is
                //     not the default one.
                var pluginAlc = AssemblyLoadContext.GetLoadContext(typeof(CyroNiaPlugin).Assembly);
                // A plug-in loaded into its own load context raises unmanaged-resolution events
                // there, so it needs the same hook.
                if (pluginAlc != null && pluginAlc != AssemblyLoadContext.Default)
                {
                    pluginAlc.ResolvingUnmanagedDll += ResolveImpl;
                    Trace($"plugin runs in isolated ALC '{pluginAlc.Name}' — hook added there too.");
                }
            }
            catch (Exception ex) { Warn($"ALC hook setup failed: {ex.Message}"); }

            // (f) Also hook every SQLitePCLRaw-like assembly we can find right
            //     now, since by the time we get here it may already be loaded.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The name check is the same prefix test as the AssemblyLoad handler, applied to
                // assemblies loaded before that handler existed.
                var n = a.GetName().Name ?? "";
                if (!n.StartsWith("SQLitePCLRaw")) continue;
                try
                {
                    NativeLibrary.SetDllImportResolver(a, (name, asmRef, _) =>
                        (name == "e_sqlite3" && native != null) ? NativeLibrary.Load(native) : IntPtr.Zero);
                    Trace($"resolver set on {n} ({a.Location ?? "?"})");
                }
                catch (Exception ex) { Trace($"resolver on {n} failed: {ex.Message}"); }
            }

            // (g) Force a DllImport resolver on the assembly that declares
            //     the e_sqlite3 provider.
            try
            {
                // If step (b) or (f) already set a resolver on this assembly, SetDllImportResolver
                // throws and the catch only traces it.
                var importAssembly = typeof(SQLitePCL.SQLite3Provider_e_sqlite3).Assembly;
                NativeLibrary.SetDllImportResolver(importAssembly,
                    (libName, asmRef, searchPath) =>
                        libName == "e_sqlite3" && native != null && File.Exists(native)
                            ? NativeLibrary.Load(native) : IntPtr.Zero);
                Trace($"SQLite import resolver set → {native ?? "(unknown)"}");
            }
            catch (Exception ex) { Trace($"SQLite resolver setup failed: {ex.Message}"); }

            // Initialize the provider explicitly and freeze it.
            try
            {
                // Init registers the bundled provider, and FreezeProvider(true) keeps later
                // provider registrations from replacing it.
                SQLitePCL.Batteries_V2.Init();
                SQLitePCL.raw.FreezeProvider(true);
                Trace($"SQLitePCLRaw provider initialized + frozen ({typeof(SQLitePCL.raw).Assembly.Location})");
            }
            catch (Exception ex) { Warn($"SQLitePCLRaw init failed: {ex}"); }

            // (h) Verify SqliteConnection can be constructed → surface the
            //     full inner chain and the loaded sqlite assemblies/modules on failure.
            try
            {
                var conn = typeof(Microsoft.Data.Sqlite.SqliteConnection);
                // Running the static constructor now makes a native load failure show up at
                // plug-in load rather than at first use.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(conn.TypeHandle);
                Trace($"SqliteConnection OK — using {conn.Assembly.Location}");
            }
            catch (Exception ex)
            {
                Warn($"SqliteConnection self-test FAILED: {ex}");
                // Each inner exception is printed, because the outer one tends to be only a
                // wrapper around the real load error.
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    RhinoApp.WriteLine($"   ↳ {inner.GetType().Name}: {inner.Message}");
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var n = a.GetName();
                    if ((n.Name ?? "").IndexOf("sqlite", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string alc = "?";
                        try { alc = AssemblyLoadContext.GetLoadContext(a)?.Name ?? "(unnamed)"; } catch { }
                        RhinoApp.WriteLine($"   [asm] {n.Name} v{n.Version}  ALC={alc}  {a.Location}");
                    }
                }
                try
                {
                    // Lists loaded native modules whose names contain "sqlite"; reading Modules
                    // can throw, so failures are ignored.
                    foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                        if (m.ModuleName.IndexOf("sqlite", StringComparison.OrdinalIgnoreCase) >= 0)
                            RhinoApp.WriteLine($"   [native] {m.FileName}");
                }
                catch { }
            }
        }

        private static System.Drawing.Icon LoadPanelIcon()
        {
            // Later calls return the cached icon without reading resources again.
            if (_panelIcon != null) return _panelIcon;

            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var names = asm.GetManifestResourceNames();
                Trace($"embedded resources: {(names.Length == 0 ? "(none)" : string.Join(", ", names))}");

                // Prefer PanelIcon.ico, then any .ico, then any .png.
                var found = Array.Find(names, n => n.EndsWith("PanelIcon.ico", StringComparison.OrdinalIgnoreCase))
                         ?? Array.Find(names, n => n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                         ?? Array.Find(names, n => n.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
                // The lookup tries PanelIcon.ico first, then any .ico, then any .png; if none
                // match, there is no icon and the panel is registered with null.
                if (found == null) { Trace("no icon resource embedded."); return null; }

                using var stream = asm.GetManifestResourceStream(found);
                if (stream == null) return null;
                // An .ico stream becomes an Icon directly; a .png is decoded to a bitmap and
                // turned into an icon handle.
                if (found.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                    _panelIcon = new System.Drawing.Icon(stream);
                else
                    using (var bmp = new System.Drawing.Bitmap(stream))
                        _panelIcon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
                Trace($"panel icon loaded from {found}");
            }
            catch (Exception ex) { Warn($"icon load failed: {ex.Message}"); _panelIcon = null; }
            return _panelIcon;
        }

        // Verbose tracing — gate raw tracing behind NSCANT_TRACE so a clean
        // machine doesn't flood its Command History with plugin chatter.
        internal static readonly bool Verbose =
            Environment.GetEnvironmentVariable("NSCANT_TRACE") == "1";

        private static void Trace(string msg)
        {
            // Trace writes nothing unless Verbose is set, while Warn below always writes.
            if (Verbose) RhinoApp.WriteLine($"[Scantling] {msg}");
        }

        private static void Warn(string msg)
        {
            RhinoApp.WriteLine($"[Scantling] {msg}");
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // The license is checked before any SQLite setup or panel registration, so a failed
            // check returns with nothing registered.
            var result = ControlLicense("PCLicense");
            if (result != LoadReturnCode.Success)
            {
                errorMessage = "EvvoVo license validation failed.";
                return result;
            }

            PreloadNativeSqlite();

            // Register dockable panel.
            Panels.RegisterPanel(this, typeof(ScantlingPanel), "EvvoVo", LoadPanelIcon());

            return LoadReturnCode.Success;
        }

        /// <summary>
        /// "CloudLicense" gives ErrorNoDialog, and a failed "PCLicense" check gives
        /// ErrorShowDialog. A passed check makes sure a per-user folder exists under
        /// LocalApplicationData; any other type succeeds without checks.
        /// </summary>
        private LoadReturnCode ControlLicense(string licType)
        {
            licenseType = licType;
            if (licType == "CloudLicense")
                return LoadReturnCode.ErrorNoDialog;
            if (licType == "PCLicense")
            {
                if (!CheckLicense()) return LoadReturnCode.ErrorShowDialog;
                else
                {
                    var plugInPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoVo");
                    if (!Directory.Exists(plugInPath))
                        Directory.CreateDirectory(plugInPath);
                    return LoadReturnCode.Success;
                }
            }
            return LoadReturnCode.Success;
        }

        private static bool CheckLicense()
        {
            return LicenseController.ControlLicense();
        }

        /// <summary>
        /// Both properties pass through to LicenseController; licText is what OnLicenseIdle checks
        /// for activity.
        /// </summary>
        internal static string remainingDays => LicenseController.remainingDays;
        internal static string licText => LicenseController.licText;

        private void OnLicenseIdle(object sender, EventArgs e)
        {
            // Only the "PCLicense" type is checked again here.
            if (licenseType == "PCLicense")
            {
                if (!LicenseController.LicenseIsActive(licText))
                {
                    // This loop has no exit, so the message box is shown again each time it is
                    // closed.
                    while (true)
                    {
                        MessageBox.Show("License is deactivated! Please close Rhino and delete plugin files from below paths!\n\nC:\\Program Files\\Common Files\\McNeel\\Rhinoceros\\8.0\\Plug-ins\r\n\r\nC:\\Users\\YOUR_USERNAME\\AppData\\Roaming\\McNeel\\Rhinoceros\\8.0\\Plug-ins", "EvvoVo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            // After a passed or skipped check the handler removes itself, so the check runs on one
            // idle event only.
            RhinoApp.Idle -= OnLicenseIdle;
        }
    }
}
