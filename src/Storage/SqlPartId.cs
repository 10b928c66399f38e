/*
 * An integer part id that reports itself valid for every value, including -1 and negative
 * temporary ids.
 */
namespace QUADATO.Harness.StdProviders.Storage
{
	public class SqlPartId : PartId<int>
	{
		public SqlPartId(int id)
		{
			Id = id;
		}

		public override int Id { get; set; }
		public override bool IsValid()
		{
			return true;
		}
	}
}
