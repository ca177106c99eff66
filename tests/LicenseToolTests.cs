/*
 * Tests how licenses survive being written to files and turned into keys, and how the license
 * limits, states and result texts are reported. ControlDb.License builds each license, and
 * LicenseTool.CreateLicense writes one or more of them to a temporary file. LicenseSet.Load and
 * LicenseSet.LoadReal then read that file back through a ref parameter. The two loaders differ in
 * what they restore: only LoadReal brings back fields that are held in the key alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MireZo.CommonLib.Enums;
using MireZo.LicenseLib;
using Xunit;

public class LicenseToolTests
{
    [Fact]
    public void CreateLicenseWritesAFileThatLoadAndLoadRealReadBack()
    {
        SPLicense first = ControlDb.License("inst1", InstallationType.Standard, 30);
        // The company is set after the license is built, so the two loaders below can show which
        // of them restores it.
        first.Info.Company = "Acme";
        SPLicense second = ControlDb.License("*", InstallationType.Standard, 30);
        // A fresh GUID name keeps runs apart, and the finally block removes the file again.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".spl");
        try
        {
            // The array overload writes both licenses into one file.
            Assert.Equal(LicenseLibRetVal.Ok, LicenseTool.CreateLicense(null, "", "", new[] { first, second }, file));
            LicenseSet loaded = null;
            LicenseSet.Load(file, ref loaded);
            // Both licenses come back, in the order they were written.
            Assert.Equal(new[] { "inst1", "*" }, Array.ConvertAll(loaded.License, l => l.Info.InstanceName));
            // Company is not written as info; only the key carries it.
            Assert.Equal("", loaded.License[0].Info.Company);
            LicenseSet.LoadReal(file, ref loaded);
            Assert.Equal("Acme", loaded.License[0].Info.Company);

            // Writing to the same file replaces its contents, so only the one license from the
            // list remains.
            LicenseTool.CreateLicense(null, "", "", new List<SPLicense> { second }, file);
            LicenseSet.LoadReal(file, ref loaded);
            Assert.Equal("*", Assert.Single(loaded.License).Info.InstanceName);
            // The single-license overload also yields a set with exactly one entry.
            LicenseTool.CreateLicense(null, "", "", first, file);
            LicenseSet.LoadReal(file, ref loaded);
            Assert.Equal("inst1", Assert.Single(loaded.License).Info.InstanceName);
        }
        finally
        {
            // Runs even when an assertion above fails, so no file is left behind.
            File.Delete(file);
        }
    }

    [Fact]
    public void CheckKeyValidityFailsOnceInfoDiffersFromItsKey()
    {
        SPLicense license = ControlDb.License("inst1", InstallationType.Wan, 30);
        Assert.Equal(LicenseLibRetVal.Ok, license.CheckKeyValidity());
        // Changing the info after the key exists makes the info and the key disagree.
        license.Info.NumberOfDatabases = 500;
        Assert.Equal(LicenseLibRetVal.LicenseKeyInvalid, license.CheckKeyValidity());
    }

    [Fact]
    public void KeyGivesBackTheSameInfoAndDamageIsDetected()
    {
        SPLicense license = ControlDb.License("inst1", InstallationType.Enterprise, 30, LicenseType.Trial);
        string key;
        Assert.Equal(LicenseLibRetVal.Ok, LicenseTool.CreateLicenseKey(null, "", "", license, out key));
        // Building an SPLicense from the key alone decodes the info back out of it.
        LicenseInfo info = new SPLicense(key).Info;
        // Comparing the key-ready strings checks every field that goes into a key, not just one of
        // them.
        Assert.Equal(license.Info.ToKeyReadyString(), info.ToKeyReadyString());
        Assert.Equal(LicenseType.Trial, info.LicenseType);

        // Cutting the last 8 characters off the key makes the constructor throw, and any exception
        // type passes.
        Assert.ThrowsAny<Exception>(() => new SPLicense(key.Substring(0, key.Length - 8)));
        // Parsing text that is not a license returns a result code instead of throwing.
        Assert.Equal(LicenseLibRetVal.LicenseKeyDamaged, new LicenseInfo().FromKeyReadyString("not a license"));
    }

    [Fact]
    public void LimitsAndStateFollowTheLicense()
    {
        Assert.Equal(8, LicenseTool.GetMaxInstancesAllowed(InstallationType.Standard));
        Assert.Equal(4, LicenseTool.GetMaxInstancesAllowed(InstallationType.Wan));
        // An unknown installation type allows no instances at all.
        Assert.Equal(0, LicenseTool.GetMaxInstancesAllowed(InstallationType.Unknown));

        // Built with 0 as the last argument, the license still allows 50 databases and the default
        // feature list.
        SPLicense license = ControlDb.License("inst1", InstallationType.Standard, 0);
        Assert.Equal(50, LicenseTool.GetMaxDatabasesAllowed(license));
        Assert.Equal(ConstLit.DEF_FEATURES_LIST, LicenseTool.getFeatureList(license));
        // Active through the whole expiry day, expired the day after; no license is expired.
        Assert.Equal(InstanceLicenseStatus.Active, LicenseTool.GetLicenseState(license));
        // One second before midnight today is the end of yesterday, so this expiry has already
        // passed.
        license.Info.ExpirationDate = DateTime.Today.AddSeconds(-1);
        Assert.Equal(InstanceLicenseStatus.Expired, LicenseTool.GetLicenseState(license));
        Assert.Equal(InstanceLicenseStatus.Expired, LicenseTool.GetLicenseState(null));
    }

    [Fact]
    public void ResultCodesHaveTexts()
    {
        Assert.Equal("Maximum Allowed Instances Exceeded", LicenseTool.LicenseLibRetValueToString(LicenseLibRetVal.MaximumAllowedInstancesExceeded));
        // A code with no name is rendered as its number.
        Assert.Equal("99", LicenseTool.LicenseLibRetValueToString((LicenseLibRetVal)99));
        Assert.Equal("Operation succeeded.", ResultTranslator.GetReturnValueDescription(LicenseLibRetVal.Ok));
        // A code without a description gets this fallback text, which names the code.
        Assert.Equal("Return value:LicenseKeyMissing, description is missing", ResultTranslator.GetReturnValueDescription(LicenseLibRetVal.LicenseKeyMissing));
    }
}
