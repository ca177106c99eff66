/*
 * Holds the library's shared string constants: defaults for features, logging and license files,
 * and the SQL texts run against the control schema. Most SQL strings are templates with {0} or {1}
 * slots. SQL_INSERT_UPDATE_LICENSE instead uses named ?-prefixed parameters, and the SQL_*_PARAM
 * constants spell those names out, so the two must stay in step.
 */
namespace MireZo.LicenseLib
{
    public class ConstLit
    {
        /// <summary>
        /// Default feature list, assigned by LicenseInfo's parameterless constructor; it is one
        /// string whose items are single-quoted and comma-separated.
        /// </summary>
        public static readonly string DEF_FEATURES_LIST             = "'SharePoint 07','SharePoint 10'";
        public static readonly string DEF_LOGGER_NAME 	            = "LicenseLib";
        public static readonly string DEF_LOG_FILENAME	            = "logLicenseLib.log";
        public static readonly string DEF_LOG_APPENDERNAME	        = "LogLicenseLib";
        public static readonly string DEF_LICENSE_FILEEXT           = "spl";
        /// <summary>
        /// File-dialog filter made of description|pattern pairs; the first pattern matches
        /// DEF_LICENSE_FILEEXT.
        /// </summary>
        public static readonly string DEF_LICENSEFILE_FILTER        = "MireZo license files (*.spl)|*.spl|All files (*.*)|*.*";
        public static readonly string DEF_LICENSE_ALLINSTANCESNAME  = "*";

        public static readonly string SQL_SELECT_INSTANCE_HEALTH    = "SELECT InstanceHealth FROM control.Instances WHERE InstanceID = {0} LIMIT 1";
        /// <summary>
        /// Here {0} sits inside single quotes, so the value placed there becomes a string literal,
        /// while the health query above takes an unquoted numeric id.
        /// </summary>
        public static readonly string SQL_SELECT_INSTANCE_KEY       = "SELECT control.Licenses.KeyVal FROM control.Licenses WHERE InstanceName = '{0}' LIMIT 1";

        /// <summary>
        /// The count is aliased InstanceCount to match SQL_FIELD_INSTANCECOUNT, so a reader can
        /// fetch it by that name; the trial count below has no alias.
        /// </summary>
        public static readonly string SQL_SELECT_INSTANCE_COUNT     = "SELECT count(*) InstanceCount FROM control.instances WHERE InstanceName = '{0}'";
        public static readonly string SQL_SELECT_INSTANCE_COUNT_TOTAL= "SELECT count(*) InstanceCount FROM control.instances";
        public static readonly string SQL_SELECT_INSTANCE_KEYS      = "SELECT control.licenses.KeyVal FROM control.licenses";
        public static readonly string SQL_SELECT_COUNT_TRIAL_LICENSE= "SELECT COUNT(*) FROM control.Licenses WHERE LicenseType = {0}";

        /// <summary>
        /// MySQL-style upsert: it inserts a row, and if that hits an existing key it overwrites
        /// every column except LicenseID with the same parameters.
        /// </summary>
        public static readonly string SQL_INSERT_UPDATE_LICENSE = @"
INSERT INTO control.licenses (LicenseID, InstanceName, LicenseType, ExpirationDate, NumberOfDatabases, KeyVal, FeaturesList)
    VALUES (?LicenseIDParam, ?InstanceNameParam, ?LicenseTypeParam, ?ExpirationDateParam, ?NumberOfDatabasesParam, ?KeyParam, ?FeaturesList)
ON DUPLICATE KEY UPDATE 
    InstanceName = ?InstanceNameParam,
    LicenseType = ?LicenseTypeParam,
    ExpirationDate = ?ExpirationDateParam,
    NumberOfDatabases = ?NumberOfDatabasesParam,
    KeyVal = ?KeyParam,
    FeaturesList = ?FeaturesList
    ;
		";

        /// <summary>
        /// These are const rather than static readonly, so they are compile-time constants; each
        /// must match a placeholder in SQL_INSERT_UPDATE_LICENSE exactly, including the leading ?.
        /// </summary>
        public const string SQL_INSTANCENAMEPARAM_PARAM         = "?InstanceNameParam";
        public const string SQL_LICENSETYPEPARAM_PARAM          = "?LicenseTypeParam";
        public const string SQL_EXPIRATIONDATEPARAM_PARAM       = "?ExpirationDateParam";
        public const string SQL_NUMBEROFDATABASESPARAM_PARAM    = "?NumberOfDatabasesParam";
        public const string SQL_KEYPARAM_PARAM                  = "?KeyParam";
        public const string SQL_FEATURELIST_PARAM               = "?FeaturesList";
        public const string SQL_LICENSEIDPARAM_PARAM            = "?LicenseIDParam";

        /// <summary>
        /// With no WHERE clause this writes one health value to every instance row; the next
        /// template limits the change to one InstanceID.
        /// </summary>
        public static readonly string SQL_UPDATEALLINSTANCESHEALTH = 
            "UPDATE control.Instances SET InstanceHealth = {0};";
        public static readonly string SQL_UPDATEINSTANCESHEALTH = @"
UPDATE control.Instances 
   SET InstanceHealth = {0}
 WHERE InstanceID = {1};
		";
        /// <summary>
        /// Result column names; they match the column and alias names used in the SELECT templates
        /// above.
        /// </summary>
        public static readonly string SQL_FIELD_INSTANCEHEALTH		= "InstanceHealth";
        public static readonly string SQL_FIELD_LICENSEKEY 		    = "KeyVal";
        public static readonly string SQL_FIELD_INSTANCECOUNT		= "InstanceCount";
    }
}
