/*
 * Holds the fixed folder, marker-file and separator constants for licensing, plus a plain SKU key
 * record.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicensePaths
    {
        public const string cRoot       = "/user/Data/ThirdParty/SOLNOTEC";
        /// <summary>
        /// These three paths are built from cRoot at compile time, so changing cRoot moves them
        /// too.
        /// </summary>
        public const string cExtensions = cRoot + "/extensions";
        public const string cForce      = cRoot + "/force";
        public const string cDebug      = cRoot + "/debug";
        public const string cDevelopment = "SOLNOTEC.Development.flag";
        public const string cSiteSku    = "SOLNOTEC.SOLNOTEC.Site";
        public const string cAll        = "ALL";
        /// <summary>
        /// FillIns uses this separator and the extensions path as literals, so change them
        /// together.
        /// </summary>
        public const char   cSep        = '~';

        public const string cBadKey     = "INVALID";
    }

    public struct SkuKey
    {
        public string sku;
        public string key;
        public string id;
        public string version;
        public bool isEntry;

    }

}
