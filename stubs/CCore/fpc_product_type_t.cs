// Stand-in for the maker's C core enums (FpcCCore): the product catalogue. The sensor products
// carry invented names; a description's first word is the product name that the sequence files
// (SequencerFiles/<NAME>_<sequence>.xml) start with.
using System.ComponentModel;

namespace FpcCCore
{
    public enum fpc_product_type_t
    {
        [Description("Module Test Tool")]
        FPC_PRODUCT_MODULE_TEST_TOOL,
        [Description("KESTREL sensor module")]
        FPC_PRODUCT_KESTREL,
        [Description("OSPREY sensor module")]
        FPC_PRODUCT_OSPREY,
    }
}
