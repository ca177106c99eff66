/*
 * Exercises LicenseMngr and LicenseTool against the real control database. Each test first calls
 * ControlDb.Reset to empty the tables and set the installation type, then stores instances and
 * licenses and checks the return codes, the out values and the rows written. ControlDb.License
 * counts expiry in days from today, so a negative count gives a license that has already expired.
 */
using System;
using System.Collections.Generic;
using MireZo.CommonLib.Enums;
using MireZo.LicenseLib;
using Xunit;

[Collection("ControlDb")]
public class LicenseMngrTests
{
    /// <summary>
    /// The InstanceHealth numbers that the code under test writes and reads for an active and an
    /// expired instance.
    /// </summary>
    const int Active = 190, Expired = 669;

    [Fact]
    public void UpdateLicenseStoresOneRowPerInstanceAndActivatesIt()
    {
        ControlDb.Reset("Standard");
        ControlDb.AddInstance("inst1");
        ControlDb.AddInstance("inst2");
        string errExplanation;

        // A license naming inst1 activates only inst1; inst2 keeps the 0 that AddInstance stored.
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.UpdateLicense(null, ControlDb.License("inst1", InstallationType.Standard, 30), out errExplanation));
        Assert.Equal(Active, ControlDb.Health("inst1"));
        Assert.Equal(0, ControlDb.Health("inst2"));

        SPLicense again = ControlDb.License("inst1", InstallationType.Standard, 60);
        again.Info.NumberOfDatabases = 7;
        // Info was changed after License made the key, so InfoToKey rebuilds it; the stored 7
        // below shows that the new value reached the row.
        again.InfoToKey();
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.UpdateLicense(null, new List<SPLicense> { again }, out errExplanation));
        // MySQL returns COUNT(*) as a 64-bit integer, hence 1L; installing inst1 again replaced
        // its row instead of adding a second one.
        Assert.Equal(1L, ControlDb.Scalar("SELECT COUNT(*) FROM Licenses WHERE InstanceName = 'inst1'"));
        Assert.Equal(7, ControlDb.Scalar("SELECT NumberOfDatabases FROM Licenses WHERE InstanceName = 'inst1'"));

        // The '*' license covers every instance, so inst2 turns active without a license of its
        // own, and the table holds two rows: inst1's and '*'.
        ControlDb.Install(ControlDb.License("*", InstallationType.Standard, 30));
        Assert.Equal(Active, ControlDb.Health("inst2"));
        Assert.Equal(2L, ControlDb.Scalar("SELECT COUNT(*) FROM Licenses"));
    }

    [Fact]
    public void UpdateLicenseRefusesAnotherInstallationTypeAndASecondTrial()
    {
        ControlDb.Reset("Wan");
        string errExplanation;
        // The installation type in GlobalParams is Wan, so a Standard license is refused.
        Assert.Equal(LicenseLibRetVal.InstallationTypeMismatch, LicenseMngr.UpdateLicense(null, ControlDb.License("inst1", InstallationType.Standard, 30), out errExplanation));

        ControlDb.Install(ControlDb.License("inst1", InstallationType.Wan, 30, LicenseType.Trial));
        // Only one trial may be installed, even for another instance; the count of 1 shows the
        // refused license left no row.
        Assert.Equal(LicenseLibRetVal.TrialLicenseAlreadyInstalled, LicenseMngr.UpdateLicense(null, ControlDb.License("inst2", InstallationType.Wan, 30, LicenseType.Trial), out errExplanation));
        Assert.Equal(1L, ControlDb.Scalar("SELECT COUNT(*) FROM Licenses"));
    }

    [Fact]
    public void GetLicenseTakesTheInstancesOwnThenTheAllInstancesOne()
    {
        ControlDb.Reset("Standard");
        Assert.Null(LicenseMngr.GetLicense(null, "inst1"));
        ControlDb.Install(ControlDb.License("inst1", InstallationType.Standard, 10), ControlDb.License("*", InstallationType.Standard, 20));

        // inst1 gets its own license ahead of the '*' one; inst2 has none of its own and falls
        // back to '*'.
        Assert.Equal("inst1", LicenseMngr.GetLicense(null, "inst1").Info.InstanceName);
        Assert.Equal("*", LicenseMngr.GetLicense(null, "inst2").Info.InstanceName);
        List<SPLicense> licenses;
        string errExplanation;
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.GetAllLicenses(null, out licenses, out errExplanation));
        Assert.Equal(2, licenses.Count);
    }

    [Fact]
    public void ABadStoredKeyStopsReading()
    {
        ControlDb.Reset("Standard");
        ControlDb.Install(ControlDb.License("inst1", InstallationType.Standard, 10));
        // Written straight into the table rather than through UpdateLicense, so the row's KeyVal
        // cannot be decrypted.
        ControlDb.Scalar("INSERT INTO Licenses (InstanceName, LicenseType, ExpirationDate, NumberOfDatabases, KeyVal) VALUES ('inst2', 1, NOW(), 5, 'not a key')");

        List<SPLicense> licenses;
        string errExplanation;
        // The bad row makes GetAllLicenses return GetLicenseFailedException, yet licenses still
        // holds inst1's license, while GetLicense on the bad row throws instead of returning a
        // code.
        Assert.Equal(LicenseLibRetVal.GetLicenseFailedException, LicenseMngr.GetAllLicenses(null, out licenses, out errExplanation));
        Assert.Equal("inst1", Assert.Single(licenses).Info.InstanceName);
        Assert.ThrowsAny<Exception>(() => LicenseMngr.GetLicense(null, "inst2"));
    }

    [Fact]
    public void InstanceStatusReadsTheStoredHealth()
    {
        ControlDb.Reset("Standard");
        int active = ControlDb.AddInstance("inst1", Active);
        int expired = ControlDb.AddInstance("inst2", Expired);
        // Health 5 is neither value of Active or Expired; the asserts below show it reads as
        // Expired, while an id with no row gives Unknown.
        int other = ControlDb.AddInstance("inst3", 5);
        InstanceLicenseStatus status;

        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.InstanceStatus(null, active, out status));
        Assert.Equal(InstanceLicenseStatus.Active, status);
        LicenseMngr.InstanceStatus(null, expired, out status);
        Assert.Equal(InstanceLicenseStatus.Expired, status);
        LicenseMngr.InstanceStatus(null, other, out status);
        Assert.Equal(InstanceLicenseStatus.Expired, status);
        LicenseMngr.InstanceStatus(null, other + 100, out status);
        Assert.Equal(InstanceLicenseStatus.Unknown, status);

        // By name, whether the shared connection is closed or not made yet.
        LicenseMngr.InstanceStatus(null, "inst1", out status);
        Assert.Equal(InstanceLicenseStatus.Active, status);
        LicenseMngr.m_mySqlConnection.Dispose();
        LicenseMngr.m_mySqlConnection = null;
        // Ok here shows that the name overload opens a connection again when the shared one is
        // null.
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.InstanceStatus(null, "inst2", out status));
        Assert.Equal(InstanceLicenseStatus.Expired, status);
    }

    [Fact]
    public void InstanceStatusRealFollowsTheLicensesExpiry()
    {
        ControlDb.Reset("Standard");
        int current = ControlDb.AddInstance("inst1");
        int old = ControlDb.AddInstance("inst2");
        // Expiries three days ahead and three days back, so InstanceStatusReal judges by the
        // license's expiry: Active for inst1 and Expired for inst2.
        ControlDb.Install(ControlDb.License("inst1", InstallationType.Standard, 3), ControlDb.License("inst2", InstallationType.Standard, -3));
        InstanceLicenseStatus status;

        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.InstanceStatusReal(null, current, out status));
        Assert.Equal(InstanceLicenseStatus.Active, status);
        LicenseMngr.InstanceStatusReal(null, old, out status);
        Assert.Equal(InstanceLicenseStatus.Expired, status);
        // An id 100 past the last one has no row, so the name lookup fails and the call returns
        // GetInstanceNameFromDbFailed.
        Assert.Equal(LicenseLibRetVal.GetInstanceNameFromDbFailed, LicenseMngr.InstanceStatusReal(null, old + 100, out status));

        DateTime expirationDate;
        LicenseMngr.InstanceExpirationDateReal(null, "inst1", out expirationDate);
        Assert.Equal(DateTime.Today.AddDays(3), expirationDate);
        // inst3 has neither a license of its own nor a '*' license, and the date returned is
        // yesterday's; only the date part is compared.
        LicenseMngr.InstanceExpirationDateReal(null, "inst3", out expirationDate);
        Assert.Equal(DateTime.Today.AddDays(-1), expirationDate.Date);
    }

    [Fact]
    public void UpdateInstanceHealthWritesActiveOrExpired()
    {
        ControlDb.Reset("Standard");
        ControlDb.AddInstance("inst1");
        ControlDb.AddInstance("inst2", Active);
        SPLicense current = ControlDb.License("inst1", InstallationType.Standard, 3);
        SPLicense old = ControlDb.License("inst2", InstallationType.Standard, -3);
        string errExplanation;

        // The license overloads write Active, whatever the expiry.
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.UpdateInstanceHealth(null, new List<SPLicense> { current }, out errExplanation));
        Assert.Equal(Active, ControlDb.Health("inst1"));
        // An instance that does not exist still gives Ok, with the message carried in
        // errExplanation instead.
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.UpdateInstanceHealth(null, ControlDb.License("inst9", InstallationType.Standard, 3), out errExplanation));
        Assert.Equal("No instance found", errExplanation);

        ControlDb.Install(old);
        // Health is zeroed after each Install so that the asserts see only what
        // UpdateInstanceHealth writes by name.
        ControlDb.Scalar("UPDATE Instances SET InstanceHealth = 0");
        // The name overload reads the stored license; inst2's expired three days ago, so it writes
        // Expired.
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.UpdateInstanceHealth(null, "inst2", out errExplanation));
        Assert.Equal(Expired, ControlDb.Health("inst2"));
        ControlDb.Install(current);
        ControlDb.Scalar("UPDATE Instances SET InstanceHealth = 0");
        InstanceLicenseStatus status;
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.UpdateInstanceHealth(null, "inst1", out status, out errExplanation));
        Assert.Equal(InstanceLicenseStatus.Active, status);
        Assert.Equal(Active, ControlDb.Health("inst1"));
    }

    [Fact]
    public void CanAddInstanceInstallsTheTrialIntoAnEmptyTable()
    {
        ControlDb.Reset("Enterprise", "14");
        bool permitted;
        // With no license stored, CanAddInstance installs a trial '*' license that runs
        // TrialPeriod days, here 14, and permits the instance.
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.CanAddInstance(null, "inst1", out permitted));
        Assert.True(permitted);
        SPLicense trial = LicenseMngr.GetLicense(null, "inst1");
        Assert.Equal(new object[] { "*", LicenseType.Trial, DateTime.Today.AddDays(14) }, new object[] { trial.Info.InstanceName, trial.Info.LicenseType, trial.Info.ExpirationDate.Date });

        // The trial is made for Enterprise, so another installation gets none.
        ControlDb.Reset("Standard", "14");
        Assert.Equal(LicenseLibRetVal.LicenseKeyMissing, LicenseMngr.CanAddInstance(null, "inst1", out permitted));
        Assert.False(permitted);
    }

    [Fact]
    public void CanAddInstanceRefusals()
    {
        bool permitted;
        ControlDb.Reset(null);
        // A missing InstallationType row, and then a name outside the enum, both give
        // InstallationTypeUnknown.
        Assert.Equal(LicenseLibRetVal.InstallationTypeUnknown, LicenseMngr.CanAddInstance(null, "inst1", out permitted));
        ControlDb.Reset("Standalone");
        Assert.Equal(LicenseLibRetVal.InstallationTypeUnknown, LicenseMngr.CanAddInstance(null, "inst1", out permitted));

        ControlDb.Reset("Wan");
        // The '*' license expired yesterday and inst2's expires today; a license still counts on
        // its last day, as the Ok for inst2 shows.
        ControlDb.Install(ControlDb.License("*", InstallationType.Wan, -1), ControlDb.License("inst2", InstallationType.Wan, 0));
        ControlDb.AddInstance("inst1");
        Assert.Equal(LicenseLibRetVal.InstanceAlreadyExists, LicenseMngr.CanAddInstance(null, "inst1", out permitted));
        Assert.Equal(LicenseLibRetVal.Ok, LicenseMngr.CanAddInstance(null, "inst2", out permitted));
        Assert.True(permitted);
        // Only the expired all-instances license would cover inst3.
        Assert.Equal(LicenseLibRetVal.LicenseKeyMissing, LicenseMngr.CanAddInstance(null, "inst3", out permitted));
        Assert.False(permitted);

        ControlDb.AddInstance("inst4");
        ControlDb.AddInstance("inst5");
        ControlDb.AddInstance("inst6");
        // With inst1, inst4, inst5 and inst6 stored, inst2 is now refused on the instance count,
        // although it was permitted when only inst1 existed.
        Assert.Equal(LicenseLibRetVal.MaximumAllowedInstancesExceeded, LicenseMngr.CanAddInstance(null, "inst2", out permitted));
        Assert.False(permitted);
    }

    [Fact]
    public void GetMaxDatabasesAllowedCountsOnlyAnActiveLicense()
    {
        ControlDb.Reset("Standard");
        ControlDb.Install(ControlDb.License("inst1", InstallationType.Standard, 0), ControlDb.License("inst2", InstallationType.Standard, -1));
        // A license expiring today still gives 50 databases, and one that expired yesterday gives
        // 0.
        Assert.Equal(50, LicenseTool.GetMaxDatabasesAllowed(null, "inst1"));
        Assert.Equal(0, LicenseTool.GetMaxDatabasesAllowed(null, "inst2"));
    }
}
