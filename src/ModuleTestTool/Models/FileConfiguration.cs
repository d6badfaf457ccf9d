using System.Xml.Serialization;
using Logger;
using Shared.Service;

namespace ModuleTestTool.Models
{
    /// <summary>
    /// A class for handling the file for which products the test-station has been set up for
    /// </summary>
    public class FileConfiguration
    {
        /// <summary>
        /// Updates the product the station has been set up as.
        /// </summary>
        /// <param name="product">The product that has been set up as.</param>
        public void UpdateStationSetup(FpcCCore.fpc_product_type_t product)
        {
            // Stored as the enum's description text, not its name, so loading must look the
            // product up by that same text.
            ModuleTestTool.Properties.Settings.Default.LastTestedProduct = Shared.Helpers.EnumHelperStatic.GetEnumDescription(product);
            // Save persists the setting to the user settings file; Reload then rereads it from
            // disk.
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
        }

        /// <summary>
        /// Loads the test-station configuration.
        /// </summary>
        public Data.StationSetup LoadStationSetup(TestsModule.Data.SupportedFpcProducts supportedFpcProducts)
        {
            // Whatever string was last saved is passed unchecked to the product lookup.
            string lastProduct = ModuleTestTool.Properties.Settings.Default.LastTestedProduct;
            
            return new Data.StationSetup(supportedFpcProducts.GetProductConfiguration(lastProduct));
        }
    }

}
