using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Serialization;
using QUADATO.Harness.Core.Serialization.FlexStream;
using QUADATO.Harness.Core.Serialization.Interfaces;
using QUADATO.Harness.Core.Serialization.Managers;

namespace QUADATO.Harness.StdProviders
{
	[IoCRegister(LifeDefinition.ByCall, typeof(IMemoryLibraryProvider))]
	public class MemoryLibraryProvider : FlexContainerProvider, IMemoryLibraryProvider
	{
		/// <summary>
		/// Each instance gets its own in-memory file as container backing.
		/// </summary>
		public MemoryLibraryProvider()
			: base(new FlexContainer(FileManager.OpenUpdateMemFile()))
		{
		}

		/// <summary>
		/// Removes every item from the container.
		/// </summary>
		public void Clear()
		{
			var container = ((FlexContainerStorage)_storage).Container;
			// The item list is copied with ToArray first because RemoveContent changes the
			// collection being enumerated.
			container.Items.ToArray().ForEach(id => { container.RemoveContent(id); });
		}
	}
}
