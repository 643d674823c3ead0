using System;
using System.IO;

namespace nsNimbusAlarmSource {

    /// <summary>
    /// Reads NimbusAlarmSource.ini beside the executable the way Windows reads a private profile
    /// file: sections and keys are case-insensitive, values are trimmed, ';' starts a comment line.
    /// </summary>
    public class PrivateProfile
    {
        static string IniFileName = Path.Combine(Path.GetDirectoryName(typeof(PrivateProfile).Assembly.Location), "NimbusAlarmSource.ini");

        public static string GetIniFileString(string sSection, string sKey, string sDefault)
        {
            if (!File.Exists(IniFileName))
            {
                return sDefault;
            }
            bool bInSection = false;
            foreach (string sRawLine in File.ReadAllLines(IniFileName))
            {
                string sLine = sRawLine.Trim();
                int iEquals = sLine.IndexOf('=');
                if (sLine.StartsWith("[") && sLine.EndsWith("]"))
                {
                    bInSection = string.Equals(sLine.Substring(1, sLine.Length - 2).Trim(), sSection, StringComparison.OrdinalIgnoreCase);
                }
                else if (bInSection && !sLine.StartsWith(";") && iEquals > 0 && string.Equals(sLine.Substring(0, iEquals).Trim(), sKey, StringComparison.OrdinalIgnoreCase))
                {
                    return sLine.Substring(iEquals + 1).Trim();
                }
            }
            return sDefault;
        }

        public static int GetIniFileInt(string sSection, string sKey, int iDefault)
        {
            int iValue;
            if (int.TryParse(GetIniFileString(sSection, sKey, ""), out iValue))
            {
                return iValue;
            }
            return iDefault;
        }

        /// <summary>
        /// The iIndex-th part of sText split at cSeparator, or "" where there is none.
        /// </summary>
        public static string Item(string sText, int iIndex, char cSeparator)
        {
            string[] Parts = sText.Split(cSeparator);
            if (iIndex < Parts.Length)
            {
                return Parts[iIndex];
            }
            return "";
        }
    }
}
