/*
 * Loads device view-model factories as MEF plugins once, into a single shared instance, and picks
 * one for a given device model by matching the plugin's export metadata. Three families of lookup
 * (DAS, NAS, WDTV) each pair a private matcher with a Create method and a Try wrapper. The first
 * factory whose metadata matches is used. The Create methods wrap any failure in a
 * KeyNotFoundException, and the Try methods turn every failure or missing match into false with a
 * null view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.IO;
using ObsaVio.DevicePlugin;

namespace ObsaVio.DeviceDiscoveryModel
{
    public class PluginManager
    {
        #region Private Properties

        /// <summary>
        /// Set once by the static constructor. Every public static method reads its factory list
        /// through this instance.
        /// </summary>
        private static readonly PluginManager Instance;

        /// <summary>
        /// Filled by ComposeParts with every export under this contract name, each with its
        /// metadata dictionary. Lazy defers creating a factory until its Value is first read. If
        /// composition fails, the array stays null, and each lookup then throws inside its try
        /// block, which the Create methods report as KeyNotFoundException.
        /// </summary>
        [ImportMany("DeviceViewModelFactory", typeof(IDeviceViewModelFactory), AllowRecomposition = false)]
        private Lazy<IDeviceViewModelFactory, IDictionary<string, object>>[] DeviceViewModelFactories { get; set; }

        private CompositionContainer _container;

        #endregion Private Properties

        #region CTOR

        /// <summary>
        /// Runs before the first static member is used, so plugin discovery happens once per
        /// process.
        /// </summary>
        static PluginManager()
        {
            Instance = new PluginManager();
        }

        private PluginManager()
        {
            Compose();
        }

        #endregion CTOR

        #region Private Methods

        /// <summary>
        /// Initialize MEF
        /// </summary>
        private bool Compose()
        {
            AggregateCatalog catalog = new AggregateCatalog();
            Assembly assembly;
            string dir;

            // Plugins are first looked for in a Devices folder beside this assembly.
            // DirectoryCatalog throws DirectoryNotFoundException when that folder is absent.
            try
            {
                assembly = Assembly.GetAssembly(this.GetType());
                dir = Path.Combine(Path.GetDirectoryName(assembly.Location), "Devices");
                catalog.Catalogs.Add(new DirectoryCatalog(dir));
            }
            catch (DirectoryNotFoundException)
            {
                // The fallback folder sits under the 32-bit Program Files location, which is
                // ProgramFilesX86 on a 64-bit OS. If this folder is also missing, the exception
                // escapes Compose and the static constructor.
                dir = Path.Combine(System.Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles), @"ObsaVio\WD App Manager\Plugins\WD Sync\App\Devices");
                catalog.Catalogs.Add(new DirectoryCatalog(dir));
            }

            // Also adds this assembly, so exports defined in it are found alongside the folder
            // plugins.
            catalog.Catalogs.Add(new AssemblyCatalog(Assembly.GetExecutingAssembly()));

            _container = new CompositionContainer(catalog);
            try
            {
                // Fills the import property above. Type-load failures only print each loader
                // message to the console, and execution then reaches return true. A
                // CompositionException returns false instead.
                _container.ComposeParts(this);
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                foreach (Exception exSub in ex.LoaderExceptions)
                {
                    System.Console.WriteLine(exSub.Message.ToString());
                }
            }
            catch (CompositionException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches only when both the VID and PID metadata entries are present and equal the given
        /// strings. Equals is called on the stored metadata object, so a value stored as a type
        /// other than string does not match.
        /// </summary>
        private static bool IsKnownDAS(Lazy<IDeviceViewModelFactory, IDictionary<string, object>> factory, string vendorID, string productID)
        {
            return factory.Metadata != null &&
                    factory.Metadata.Count > 0 &&
                    factory.Metadata.ContainsKey("VID") &&
                    factory.Metadata["VID"].Equals(vendorID) &&
                    factory.Metadata.ContainsKey("PID") &&
                    factory.Metadata["PID"].Equals(productID);
        }

        #endregion Private Methods
        #region Public Static Methods

        public static IDeviceViewModel CreateDasDeviceViewModel(IDeviceModel model, string vendorID, string productID)
        {
            try
            {
                // FirstOrDefault takes the first matching plugin in catalog order. Reading
                // factory.Value creates the factory instance on first use.
                var factory = Instance.DeviceViewModelFactories.FirstOrDefault(x => IsKnownDAS(x, vendorID, productID));
                return (factory != null) && (factory.Value != null) ? factory.Value.CreateDeviceViewModel(model) : null;
            }
            catch (Exception ex)
            {
                // Any failure, including an exception thrown by the plugin's own
                // CreateDeviceViewModel, is rethrown as KeyNotFoundException. The message carries
                // both IDs and the original message, but not the original exception.
                throw new KeyNotFoundException(string.Format("Vendor ID: {0} and Product ID: {1} Exception: {2}", vendorID, productID, ex.Message));
            }
        }

        /// <summary>
        /// Returns true only when a view model was actually built. A missing match and a thrown
        /// exception both leave viewmodel null and return false.
        /// </summary>
        public static bool TryCreateDasDeviceViewModel(IDeviceModel model, string vendorID, string productID, out IDeviceViewModel viewmodel)
        {
            viewmodel = null;
            try
            {
                viewmodel = CreateDasDeviceViewModel(model, vendorID, productID);
                return (viewmodel != null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Through operator precedence, the first three checks are joined with the UDN match, and
        /// OrionModelNumber is an alternative match. So a factory matches when its UDN or its
        /// OrionModelNumber metadata equals productID. The vendor ID plays no part in NAS matching.
        /// </summary>
        private static bool IsKnownNAS(Lazy<IDeviceViewModelFactory, IDictionary<string, object>> factory, string productID)
        {
            return factory.Metadata != null &&
                    factory.Metadata.Count > 0 &&
                    factory.Metadata.ContainsKey("UDN") && factory.Metadata["UDN"].Equals(productID) ||
                    (factory.Metadata.ContainsKey("OrionModelNumber") && factory.Metadata["OrionModelNumber"].Equals(productID));
        }

        public static IDeviceViewModel CreateNasDeviceViewModel(IDeviceModel model, string vendorID, string productID)
        {
            try
            {
                var factory = Instance.DeviceViewModelFactories.FirstOrDefault(x => IsKnownNAS(x, productID));
                if (factory != null && factory.Value != null)
                {
                    // This changes the caller's model before the view model is built. ModelName
                    // becomes the plugin's Type metadata.
                    if (model is INASDeviceModel && factory.Metadata.ContainsKey("Type"))
                    {
                        ((INASDeviceModel)model).ModelName = factory.Metadata["Type"].ToString();
                    }
                    // Only the concrete NASDeviceModel has a settable ProductID here. It is
                    // replaced by the plugin's UDN, so a model matched through OrionModelNumber
                    // ends up carrying the UDN value.
                    if (model is NASDeviceModel && factory.Metadata.ContainsKey("UDN"))
                    {
                        ((NASDeviceModel)model).ProductID = factory.Metadata["UDN"].ToString();
                    }
                    return factory.Value.CreateDeviceViewModel(model);
                }
                else
                {
                    return null;
                }                
            }
            catch (Exception ex)
            {
                throw new KeyNotFoundException(string.Format("Vendor ID: {0} and Product ID: {1} Exception: {2}", vendorID, productID, ex.Message));
            }
        }

        /// <summary>
        /// Wraps CreateNasDeviceViewModel and also swallows its exceptions. Note that the model may
        /// already have been modified before a failure.
        /// </summary>
        public static bool TryCreateNasDeviceViewModel(IDeviceModel model, string vendorID, string productID, out IDeviceViewModel viewmodel)
        {
            viewmodel = null;
            try
            {
                viewmodel = CreateNasDeviceViewModel(model, vendorID, productID);
                return (viewmodel != null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches a plugin's ModelName metadata against a string. CreateWDTVDeviceViewModel passes
        /// the model's DeviceName, which WDTVDeviceModel fills from the discovered ModelName.
        /// </summary>
        private static bool IsKnownWDTV(Lazy<IDeviceViewModelFactory, IDictionary<string, object>> factory, string modelName)
        {
            return factory.Metadata != null &&
                    factory.Metadata.Count > 0 &&
                    factory.Metadata.ContainsKey("ModelName") &&
                    factory.Metadata["ModelName"].Equals(modelName);
        }

        public static IDeviceViewModel CreateWDTVDeviceViewModel(IDeviceModel model)
        {
            try
            {
                // No vendor or product ID is involved, so the device name alone picks the factory.
                var factory = Instance.DeviceViewModelFactories.FirstOrDefault(x => IsKnownWDTV(x, model.DeviceName));
                return (factory != null) && (factory.Value != null) ? factory.Value.CreateDeviceViewModel(model) : null;
            }
            catch (Exception ex)
            {
                throw new KeyNotFoundException(string.Format("Model Name: {0} Exception: {1}", model.DeviceName, ex.Message));
            }
        }

        /// <summary>
        /// Returns false with a null view model when no plugin matches or creation throws.
        /// </summary>
        public static bool TryCreateWDTVDeviceViewModel(IDeviceModel model, out IDeviceViewModel viewmodel)
        {
            viewmodel = null;
            try
            {
                viewmodel = CreateWDTVDeviceViewModel(model);
                return (viewmodel != null);
            }
            catch
            {
                return false;
            }
        }

        #endregion Public Static Methods
    }
}
