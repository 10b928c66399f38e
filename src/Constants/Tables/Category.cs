/*
 * Describes the category table, named "category" after the catalog's prefix. Its id, path and type
 * column keys are each bound to the prefixed table name.
 */
using System;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class Category : Table
    {
        public Category(string prefix) : base(prefix, "category")
        {
            Id = new TableColumnKey(TableName, "id");
            Path = new TableColumnKey(TableName, "path");
            Type = new TableColumnKey(TableName, "type");
        }

        public TableColumnKey Id { get; }
        public TableColumnKey Path { get; }
        public TableColumnKey Type { get; }
    }
}
