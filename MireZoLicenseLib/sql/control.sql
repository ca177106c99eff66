-- Control database of the license library. The GlobalParams rows TrialPeriod (days) and
-- InstallationType (Standard, Enterprise or Wan) belong to each installation and are not set here.
CREATE DATABASE IF NOT EXISTS control;
USE control;

CREATE TABLE IF NOT EXISTS Instances (
    InstanceID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    InstanceName VARCHAR(128) NOT NULL,
    InstanceHealth INT
);

CREATE TABLE IF NOT EXISTS Licenses (
    LicenseID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    InstanceName VARCHAR(128) NOT NULL,
    LicenseType INT NOT NULL,
    ExpirationDate DATETIME NOT NULL,
    NumberOfDatabases INT NOT NULL,
    KeyVal TEXT NOT NULL,
    FeaturesList TEXT
);

CREATE TABLE IF NOT EXISTS GlobalParams (
    ParamName VARCHAR(64) NOT NULL PRIMARY KEY,
    ParamValue VARCHAR(255)
);
