/*
 * Turns result codes into sentence-style descriptions through a lazily built shared lookup table,
 * with a generic fallback. GetReturnValueDescription gets the single instance through the locked
 * property, then tries the table. Only codes 0 to 5 have entries; every other code gets
 * "description is missing" text.
 */
namespace MireZo.LicenseLib {
    using System.Collections.Generic;
    using log4net;
    using System;

    public class ResultTranslator {
        /// <summary>
        /// This class writes the table only in its constructor; afterwards it only reads it.
        /// </summary>
        protected Dictionary<LicenseLibRetVal, string> stringValues;
        public ResultTranslator() {
            stringValues = new Dictionary<LicenseLibRetVal, string>();
            stringValues.Add(LicenseLibRetVal.Ok, "Operation succeeded.");
            stringValues.Add(LicenseLibRetVal.LicenseKeyDamaged, "License Key is Damaged.");
            stringValues.Add(LicenseLibRetVal.LicenseKeyInvalid, "License Key is Invalid.");
            stringValues.Add(LicenseLibRetVal.InitLicenseMngrFailed, "License Manager Initialization Failed.");
            stringValues.Add(LicenseLibRetVal.InstallationTypeMismatch, "There is a mismatch betweem actual installation and installation type provided with a key.");
            stringValues.Add(LicenseLibRetVal.GetInstanceNameFromDbFailed, "Get Instance Name From Db Failed.");
        }

        private static ResultTranslator _ResultTranslatorInstance = null;
        private static Object _singletonLocker = new Object();
        /// <summary>
        /// Double-checked creation: the outer null test skips the lock once the instance exists.
        /// The inner test under _singletonLocker stops two threads that both saw null from each
        /// building an instance.
        /// </summary>
        public static ResultTranslator ResultTranslatorInstance {
            get {
                if (_ResultTranslatorInstance == null) {
                    lock (_singletonLocker) {
                        if (_ResultTranslatorInstance == null) {
                            _ResultTranslatorInstance = new ResultTranslator();
                        }
                    }
                }
                return _ResultTranslatorInstance;
            }
        }

        public static string GetReturnValueDescription(LicenseLibRetVal retVal) {
            String retValStr = string.Empty;
            ResultTranslator translator = ResultTranslatorInstance;
            try {
                // On a miss, TryGetValue sets retValStr to null and the fallback replaces it. For
                // example, InstanceAlreadyExists yields "Return value:InstanceAlreadyExists,
                // description is missing".
                if (!translator.stringValues.TryGetValue(retVal, out retValStr)) {
                    retValStr = string.Format("Return value:{0}, description is missing", retVal.ToString());
                }
            } catch (Exception) {
                retValStr = string.Format("Return value:{0}, description is missing", retVal.ToString());
            }

            return retValStr;
        }


    }
}
