// Stand-in for src/MasterData/MasterDataProvider.cs (left out of the build) so that the Hpd tables' "is MasterDataProvider" test compiles; drop it when MasterData comes in.
namespace QUADATO.Harness.StdProviders.MasterData
{
    public class MasterDataProvider { }
}
