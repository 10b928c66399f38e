namespace QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys
{
    /// <summary>
    /// Keys for additional meta data in a part to assigning a master data provider mappings.
    /// </summary>
    public enum MetaKey
    {
        /// <summary>
        /// Keys naming the kinds of extra part meta data that master data mappings can be assigned
        /// to.
        /// </summary>
        FreeProperties,
        FunctionTemplates,
        InfoSchema,
        Options,
        PartNames
    }
}
