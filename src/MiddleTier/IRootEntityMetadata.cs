/*
 * Metadata for a root entity type: its parameter metadata, persistence manager type, server name,
 * main data table, base entity, dataset save order and bulk error reporting flag.
 */
using System;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    public interface IRootEntityMetadata : IContainedEntityMetadata
    {
        IParameterMetadata Parameter { get; }
        Type PersistenceManagerType { get; }
        string BOServerName { get; }
        string MainDataTable { get; }
        IBaseEntityMetadata BaseEntity { get; }
        string[] DataSetSaveOrder { get; }
        bool BulkErrorReporting { get; }
    }
}
