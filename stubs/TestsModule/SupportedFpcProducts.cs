// Stand-in for the maker's tests module (TestsModule): the catalogue of products, one
// configuration per fpc_product_type_t value.
using System;
using System.Collections.Generic;
using System.Linq;
using FpcCCore;
using Shared.Helpers;
using TestsModule.Data.Interface;
using TestsModule.Interface;

namespace TestsModule.Interface
{
    public interface IFpcProductConfiguration
    {
        fpc_product_type_t Product { get; }
        string Description { get; }
        string GetProductName();
    }
}

namespace TestsModule.Data.Interface
{
    public interface ISupportedFpcProducts
    {
        IEnumerable<IFpcProductConfiguration> ProductConfigurations { get; }
        IFpcProductConfiguration GetProductConfiguration(string description);
    }
}

namespace TestsModule.Data
{
    public class FpcProductConfiguration : IFpcProductConfiguration
    {
        public FpcProductConfiguration(fpc_product_type_t product)
        {
            Product = product;
            Description = EnumHelperStatic.GetEnumDescription(product);
        }

        public fpc_product_type_t Product { get; }
        public string Description { get; }

        /// <summary>
        /// The description's first word.
        /// </summary>
        public string GetProductName()
        {
            return Description.Split(' ')[0];
        }
    }

    public class SupportedFpcProducts : ISupportedFpcProducts
    {
        private readonly List<IFpcProductConfiguration> _productConfigurations =
            Enum.GetValues(typeof(fpc_product_type_t)).Cast<fpc_product_type_t>()
                .Select(product => (IFpcProductConfiguration)new FpcProductConfiguration(product)).ToList();

        public IEnumerable<IFpcProductConfiguration> ProductConfigurations => _productConfigurations;

        /// <summary>
        /// The configuration whose description is the given text, or null.
        /// </summary>
        public IFpcProductConfiguration GetProductConfiguration(string description)
        {
            return _productConfigurations.FirstOrDefault(configuration => configuration.Description == description);
        }
    }
}
