/*
 * Holds the last tested product configuration, set once through the constructor and read-only
 * afterwards.
 */
using TestsModule.Interface;

namespace ModuleTestTool.Data
{
    public class StationSetup
    {
        public IFpcProductConfiguration LastTestedProduct { get; }

        public StationSetup(IFpcProductConfiguration lastTestedProduct)
        {
            LastTestedProduct = lastTestedProduct;
        }
    }
}
