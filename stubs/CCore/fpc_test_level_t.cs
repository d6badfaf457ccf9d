// Stand-in for the maker's production test library enums (ProdTestLibNet.Enums).
namespace ProdTestLibNet.Enums
{
    public enum fpc_test_level_t
    {
        FPC_TEST_LEVEL_PRODUCTION,
        FPC_TEST_LEVEL_ENGINEERING,
    }
}
