/*
 * Takes a license from creation to the control database. It builds an SPLicense from the
 * arguments, writes it to a license file in the temp folder, loads it back as a LicenseSet and
 * installs it with UpdateLicense. It then prints what each LicenseMngr query and
 * GetMaxDatabasesAllowed report for the instance, passing null for every log.
 */
using System;
using System.IO;
using MireZo.CommonLib.Enums;
using MireZo.LicenseLib;
using MySql.Data.MySqlClient;

namespace Examples
{
    static class LicenseExample
    {
        // license instanceName installationType expirationDate
        public static void Run(string[] args)
        {
            SPLicense license = new SPLicense();
            license.Info.InstanceName = args[1];
            // ignoreCase is true, so "wan" and "Wan" both give InstallationType.Wan; a name
            // outside the enum throws.
            license.Info.InstallationType = (InstallationType)Enum.Parse(typeof(InstallationType), args[2], true);
            license.Info.ExpirationDate = DateTime.Parse(args[3]);
            string file = Path.Combine(Path.GetTempPath(), args[1] + "." + ConstLit.DEF_LICENSE_FILEEXT);
            LicenseTool.CreateLicense(null, string.Empty, string.Empty, license, file);
            Console.WriteLine("license file: " + file);

            LicenseSet licenseSet = null;
            LicenseSet.LoadReal(file, ref licenseSet);
            string errExplanation;
            Show("UpdateLicense", LicenseMngr.UpdateLicense(null, licenseSet.licenses, out errExplanation), errExplanation);

            bool permitted;
            Show("CanAddInstance", LicenseMngr.CanAddInstance(null, args[1], out permitted), "permitted: " + permitted);
            InstanceLicenseStatus status;
            Show("InstanceStatus", LicenseMngr.InstanceStatus(null, args[1], out status), status.ToString());
            // The cast picks the connection overload. A null connection makes QueryValue open its
            // own from the settings file, and rethrow false turns a failure into 0.
            int instanceId = MireZo.LicenseLib.Utils.MySqlMireZo.GetInstanceIdFromDB(null, (MySqlConnection)null, args[1], false);
            Show("InstanceStatusReal", LicenseMngr.InstanceStatusReal(null, instanceId, out status), status.ToString());
            DateTime expirationDate;
            Show("InstanceExpirationDateReal", LicenseMngr.InstanceExpirationDateReal(null, args[1], out expirationDate), expirationDate.ToShortDateString());
            Console.WriteLine("GetMaxDatabasesAllowed: {0}", LicenseTool.GetMaxDatabasesAllowed(null, args[1]));
        }

        private static void Show(string call, LicenseLibRetVal result, string detail)
        {
            Console.WriteLine("{0}: {1} ({2})", call, LicenseTool.LicenseLibRetValueToString(result), detail);
        }
    }
}
