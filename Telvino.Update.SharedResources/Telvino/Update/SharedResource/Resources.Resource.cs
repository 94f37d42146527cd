/*
 * Exposes named configuration strings as static read-only properties in two structs, each
 * forwarding a fixed key to Resource.GetVariable whenever it is read. Nothing is cached here, so
 * every read performs a new lookup. The structs have no instance fields, so an instance carries no
 * data.
 */
namespace Telvino.Update.SharedResource 
{
    using Telvino.Update.SharedResources;

    /// <summary>
    /// Each property name here is passed unchanged as the lookup key. Renaming a property does not
    /// change what it reads, but editing its string does.
    /// </summary>
    public struct ActivationRecources
    {
        public static string ActivationFileEncryptionKey { get => Resource.GetVariable("ActivationFileEncryptionKey"); }
        public static string ActivationFileName { get => Resource.GetVariable("ActivationFileName"); }
        public static string AzureAPIBaseURL { get => Resource.GetVariable("AzureAPIBaseURL"); }
        public static string CanNotReadActivationFileTryRequestUserDetailsLog { get => Resource.GetVariable("CanNotReadActivationFileTryRequestUserDetailsLog"); }
        public static string CanNotWriteActivationFileLog { get => Resource.GetVariable("CanNotWriteActivationFileLog"); }
        public static string GetCompanyFunctionKey { get => Resource.GetVariable("GetCompanyFunctionKey"); }
        public static string GetContactsFunctionKey { get => Resource.GetVariable("GetContactsFunctionKey"); }
        public static string GetRegionsFunctionKey { get => Resource.GetVariable("GetRegionsFunctionKey"); }
        public static string GetChannelsFunctionKey { get => Resource.GetVariable("GetChannelsFunctionKey"); }
        public static string GetCountriesFunctionKey { get => Resource.GetVariable("GetCountriesFunctionKey"); }
        public static string GetRolesFunctionKey { get => Resource.GetVariable("GetRolesFunctionKey"); }
        public static string GetUserFunctionKey { get => Resource.GetVariable("GetUserFunctionKey"); }
        public static string UnableRequestUserDetailsLog { get => Resource.GetVariable("UnableRequestUserDetailsLog"); }
        public static string PostGetAQuoteFunctionKey { get => Resource.GetVariable("PostGetAQuoteFunctionKey"); }
    }

    /// <summary>
    /// Unlike ActivationRecources, these keys carry an "ExtensibleStorage" prefix that the property
    /// names omit, so SchemaName reads the key "ExtensibleStorageSchemaName".
    /// </summary>
    public struct ExtensibleStorage
    {
        public static string SchemaName { get => Resource.GetVariable("ExtensibleStorageSchemaName"); }
        public static string VendorId { get => Resource.GetVariable("ExtensibleStorageVendorId"); }
        public static string TradeDataFieldName { get => Resource.GetVariable("ExtensibleStorageTradeDataFieldName"); }
        public static string TradeSizeFieldName { get => Resource.GetVariable("ExtensibleStorageTradeSizeFieldName"); }
        /// <summary>
        /// The value comes back as a string, and any conversion to a Guid is left to the caller.
        /// </summary>
        public static string SchemaGuid { get => Resource.GetVariable("ExtensibleStorageSchemaGuid"); }
    }
}
