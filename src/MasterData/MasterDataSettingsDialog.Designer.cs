namespace QUADATO.Harness.StdProviders.MasterData
{
}
