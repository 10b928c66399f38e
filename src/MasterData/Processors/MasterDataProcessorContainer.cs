using QUADATO.Harness.Core.Library;
using System.Data;

namespace QUADATO.Harness.StdProviders.MasterData.Processors
{
    /// <summary>
    /// Class MasterDataProcessorContainer.
    /// </summary>
    public class MasterDataProcessorContainer
      
    {
        /// <summary>
        /// Gets or sets the part processor.
        /// </summary>
        /// <value>The part processor.</value>
        public MasterDataPartProcessor PartProcessor { get; set; }
        /// <summary>
        /// Gets or sets the accessory processor.
        /// </summary>
        /// <value>The accessory processor.</value>
        public MasterDataAccessoryProcessor AccessoryProcessor { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="MasterDataProcessorContainer"/> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="transaction">The transaction.</param>
        /// <param name="masterDataProvider">The master data provider.</param>
        public MasterDataProcessorContainer(Connection connection, IDbTransaction transaction, MasterDataProvider masterDataProvider)
        {
            // Only the part processor receives the transaction; the accessory processor is built
            // without one, so the two do not share a transaction through this container.
            PartProcessor = new MasterDataPartProcessor(connection,masterDataProvider,transaction);
            AccessoryProcessor = new MasterDataAccessoryProcessor(connection,masterDataProvider);
        }

    }

  }
