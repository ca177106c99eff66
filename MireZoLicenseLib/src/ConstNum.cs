/*
 * Numeric constants: instance limits per license type, a zero database limit, and two
 * InstanceHealth codes that fit the {0} slot of the health SQL templates.
 */
namespace MireZo.LicenseLib
{
	public class ConstNum
	{
        public static readonly int MAXINSTANCES_AVAILABLE_UNKNOWN      = 0;
        public static readonly int MAXINSTANCES_AVAILABLE_STANDARD     = 8;
        public static readonly int MAXINSTANCES_AVAILABLE_ENTERPRISE   = 8;
        public static readonly int MAXINSTANCES_AVAILABLE_WAN          = 4;

        public static readonly int MAXDATABASES_ALLOWED_NONE           = 0;

		public static readonly int INSTANCEHEALTH_ACTIVE 		    = 190;
        public static readonly int INSTANCEHEALTH_EXPIRED            = 669;
    }
}
