/*
 * Setting keys, certificate store identity, folder format strings and rule method names shared
 * across the updater core.
 */
using System.Security.Cryptography.X509Certificates;

namespace appupdatercore.common
{
    public static class AppConstants
    {
        public const string URL_MASTER_RECORD = "url.master.record";
        public const string URL_PLUGIN_MASTER_RECORD = "url.plugin.master.record";
        public const string URL_FOOTER = "url.footer";
        public const string URL_PUBLIC_KEY = "url.public.key";
        
        /// <summary>
        /// Store name and location match the literals used by the certificate checks in the update
        /// worker.
        /// </summary>
        public const string CERT_STORE_NAME = "PelviMex, Inc.";
        public const StoreLocation CERT_STORE_LOCATION = StoreLocation.LocalMachine;

        /// <summary>
        /// Folder formats take a root directory as {0} and end in a backslash, so names are
        /// appended directly.
        /// </summary>
        public const string LOG_FOLDER_FORMAT = @"{0}\PCDr\Update\Logs\";

        public const string RULE_ROOT_DOWNLOAD_FOLDER_FORMAT = @"{0}\PCDr\Update\Rules\";
        /// <summary>
        /// {0} is expected to be an already formatted root folder, which supplies the separator
        /// before {1}; {1} and {2} are joined by a backslash.
        /// </summary>
        public const string RULE_DOWNLOAD_FOLDER_FORMAT = @"{0}{1}\{2}";
        public const string RULE_FUNCTION_NAME = "IsRequirementMet";
        public const int RULE_LEGACY_API_VERSION = 1;
        public const string RULE_METHOD_NAME_GET_API_VERSION = "GetApiVersion";
        public const string RULE_METHOD_NAME_GET_LOGGING_DATA = "GetLoggingData";
        
        public const string BILLBOARD_ROOT_DOWNLOAD_PATH_FORMAT= @"{0}\PCDr\Update\Billboards\";
        public const string BILLBOARD_DOWNLOAD_FOLDER_FORMAT = @"{0}{1}\{2}";

        public const string BUILDUPDATE_ROOT_DOWNLOAD_FOLDER_FORMAT = @"{0}\PCDr\Update\Binaries\";
        public const string BUILDUPDATE_ARCHIVE_PATH_FORMAT = @"{0}\PCDr\Update\Archive\";

        public const string BILLBOARD_DEFAULT_PATH_FORMAT = @"{0}\boards\updater_local_{1}.html";
        public const string PROXY_TYPE_ARGS = "-lloc appupdater -get app.proxy.type";
        public const string MANUAL_PROXY_SETTINGS_ARGS = "-lloc appupdater -get app.proxy.type.manual";
    }
}
