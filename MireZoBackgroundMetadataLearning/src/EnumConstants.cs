/*
 * Enumerations for database object kinds, database states, update modes, server versions and
 * trigger actions, several with explicit numeric values.
 */
using System;

namespace MireZo.Background.MetadataLearningLib
{
    public enum RiType
    {
        ForeingKey = 1,
        Trigger = 2,
        View = 3
    }

    public enum SqlDbState
    {
        Online = 0,
        Restoring = 1,
        Recovering = 2,
        RecoveryPending = 3,
        Suspect = 4,
        Emergency = 5,
        Offline = 6
    }
	
    public enum UpdateMode
    {
        All, Modified, Partial
    }

    public enum SqlServerVersion
    {
        SqlServer2010 = 11,
        SqlServer2008 = 10,
        SqlServer2005 = 9,
        SqlServer2000 = 8,
        NotCompatible = 99
    }

    /// <summary>
    /// Each member is a separate bit, so one value can hold several actions; for example
    /// AfterInsert | AfterUpdate is 8 + 16 = 24.
    /// </summary>
    [Flags]
    public enum TriggerAction
    {
        InsteadOfInsert = 1,
        InsteadOfUpdate = 2,
        InsteadOfDelete = 4,
        AfterInsert = 8,
        AfterUpdate = 16,
        AfterDelete = 32
    }

   
}
