/*
 * Helpers that the license tests use on the control database named in the shipped settings. Scalar
 * runs one statement with positional parameters on a connection of its own, and the other helpers
 * build on it. Reset empties the Licenses, Instances and GlobalParams tables, AddInstance and
 * Health write and read an instance's row, and License builds a keyed SPLicense that Install
 * stores through LicenseMngr.UpdateLicense.
 */
using System;
using MireZo.CommonLib;
using MireZo.CommonLib.Enums;
using MireZo.LicenseLib;
using MySql.Data.MySqlClient;
using Xunit;

/// <summary>
/// Tests in this collection never run in parallel, since each one resets the same tables.
/// </summary>
[CollectionDefinition("ControlDb", DisableParallelization = true)]
public class ControlDbCollection { }

/// <summary>
/// The control database of the shipped settings, as the license tests set it up and read it.
/// </summary>
static class ControlDb
{
    public static object Scalar(string sql, params object[] values)
    {
        var configuration = new Configuration();
        Common.ReadAppConfiguration(null, ref configuration, true);
        using (var connection = new MySqlConnection(configuration.MySqlConnectionString))
        using (var cmd = connection.CreateCommand())
        {
            connection.Open();
            cmd.CommandText = sql;
            // The values bind as ?p0, ?p1 and so on, in order, so the SQL must use those names.
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("?p" + i, values[i]);
            return cmd.ExecuteScalar();
        }
    }

    /// <summary>
    /// Empties the tables and sets the installation's parameters; null leaves a row out.
    /// </summary>
    public static void Reset(string installationType, string trialPeriod = null)
    {
        Scalar("DELETE FROM Licenses; DELETE FROM Instances; DELETE FROM GlobalParams");
        if (installationType != null)
            Scalar("INSERT INTO GlobalParams VALUES ('InstallationType', ?p0)", installationType);
        if (trialPeriod != null)
            Scalar("INSERT INTO GlobalParams VALUES ('TrialPeriod', ?p0)", trialPeriod);
    }

    public static int AddInstance(string name, int health = 0)
    {
        // Both statements run as one batch on one connection, so LAST_INSERT_ID gives the id just
        // assigned to the new row.
        return Convert.ToInt32(Scalar("INSERT INTO Instances (InstanceName, InstanceHealth) VALUES (?p0, ?p1); SELECT LAST_INSERT_ID()", name, health));
    }

    public static int Health(string name)
    {
        return Convert.ToInt32(Scalar("SELECT InstanceHealth FROM Instances WHERE InstanceName = ?p0", name));
    }

    public static SPLicense License(string instanceName, InstallationType installationType, int daysLeft, LicenseType licenseType = LicenseType.None)
    {
        var license = new SPLicense();
        license.Info.InstanceName = instanceName;
        license.Info.InstallationType = installationType;
        license.Info.LicenseType = licenseType;
        // Midnight today plus daysLeft, so 0 expires today and -1 expired yesterday.
        license.Info.ExpirationDate = DateTime.Today.AddDays(daysLeft);
        string key;
        LicenseTool.CreateLicenseKey(null, string.Empty, string.Empty, license, out key);
        return license;
    }

    public static void Install(params SPLicense[] licenses)
    {
        string errExplanation;
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.UpdateLicense(null, licenses, out errExplanation));
    }
}
