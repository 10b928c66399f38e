/*
 * Base for specialized master-data processors. It keeps the shared processor container and
 * connection, and gives subclasses part loading through the part processor, transactions on that
 * connection and new query assistants bound to the same container and connection.
 */
using System.Data;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.LibEntities;
#pragma warning disable 1591 // undocumented XML

namespace QUADATO.Harness.StdProviders.MasterData.Processors
{
#pragma warning disable 1591 // undocumented XML
/// Base abstract class for specialized processors.
internal abstract class MasterDataSpecializedProcessor
{
	protected readonly MasterDataProcessorContainer _processors;
	private readonly Connection _connection;

	protected MasterDataSpecializedProcessor(MasterDataProcessorContainer processors, Connection connection)
	{
		this._processors = processors;
		_connection = connection;
	}
	
	protected GenericPart GetPart(SqlData row, CategoryType? catType = null)
	{
		return _processors.PartProcessor.GetPartFromMasterData(row, catType);
	}

	protected IDbTransaction BeginTransaction()
	{
		// Every transaction from this helper runs at Serializable isolation on the shared
		// connection.
		return SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable);
	}

	protected MasterDataQueryAssistant GetAssistant()
	{
		// Each call builds a new assistant, with a new expression decomposer.
		return new MasterDataQueryAssistant(_processors, _connection);
	}
}
}
