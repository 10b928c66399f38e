using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Serialization;
using QUADATO.Harness.Core.Serialization.Managers;

namespace QUADATO.Harness.StdProviders
{
	/// <summary>
	/// Adapts a FlexContainer to the parts cache provider; content is stored uncompressed.
	/// </summary>
	public class FlexContainerProvider : ProjectLibPartsCacheProviderBase
	{
		public FlexContainerProvider(FlexContainer container)
		{
			_storage = new FlexContainerStorage(container) { Compressed = false };
		}

		protected override void StoreFromFlexIO(string flexpath, GUIDVer gv)
		{
			var c = ((FlexContainerStorage)_storage).Container;
			var basename = QUADATO.Harness.IO.FlexIOBase.GetFileName(flexpath);
			// The source is healed into a new container entry, and the entry is released only
			// after the reader is closed.
			using (var hsx = FileManager.OpenRead(flexpath, false))
			{
				var gf = c.CreateContent(basename, FlexContainer.LoadType.Write);
				FileManager.HealFile(hsx, gf);
				hsx.Close(true);
			}
			c.ReleaseContent(basename);
		}
	}
}
